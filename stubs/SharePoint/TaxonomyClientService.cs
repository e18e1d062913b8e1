// Stand-in for SharePoint's taxonomy web service (<web>/_vti_bin/taxonomyclientservice.asmx):
// answers the SOAP calls GetTermSets and AddTerms over HTTP on the site URL's host and port, from
// the term sets of the site in Store.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    /// <summary>
    /// Listens on the site's whole host and port and answers one request at a time on a background
    /// thread until Dispose closes the listener. Other paths and methods get a SOAP fault with
    /// status 500.
    /// </summary>
    public class TaxonomyClientService : IDisposable
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ns = "http://schemas.microsoft.com/sharepoint/taxonomy/soap/";
        readonly HttpListener listener = new HttpListener();

        public TaxonomyClientService()
        {
            Uri site = new Uri(Store.Read(s => (string)s.Attribute("url")));
            listener.Prefixes.Add(site.GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext call;
                try
                {
                    call = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(call);
            }
        }

        void Answer(HttpListenerContext call)
        {
            XElement answer;
            try
            {
                if (!call.Request.Url.AbsolutePath.EndsWith("/_vti_bin/taxonomyclientservice.asmx", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("No service at " + call.Request.Url.AbsolutePath);
                XElement request = XElement.Load(call.Request.InputStream).Element(Soap + "Body").Elements().First();
                string method = request.Name.LocalName;
                answer = new XElement(Ns + (method + "Response"));
                // Only termSetIds is read, so lcid and the client's timestamps are ignored and
                // every named set is returned whole. The server timestamp is simply the current
                // time in ticks.
                if (method == "GetTermSets")
                    answer.Add(new XElement(Ns + "GetTermSetsResult", GetTermSets((string)request.Element(Ns + "termSetIds"))),
                               new XElement(Ns + "serverTermSetTimeStampXml", WrapXml(DateTime.UtcNow.Ticks.ToString())));
                else if (method == "AddTerms")
                    answer.Add(new XElement(Ns + "AddTermsResult", AddTerms((Guid)request.Element(Ns + "termSetId"), (string)request.Element(Ns + "newTerms"))));
                else
                    throw new InvalidOperationException("Unknown method " + method);
            }
            catch (Exception ex)
            {
                call.Response.StatusCode = 500;
                answer = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
            }
            byte[] body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", answer)).ToString(SaveOptions.DisableFormatting));
            call.Response.ContentType = "text/xml; charset=utf-8";
            call.Response.OutputStream.Write(body, 0, body.Length);
            call.Response.Close();
        }

        static string WrapXml(string value)
        {
            return string.Format("<is><i>{0}</i></is>", value);
        }

        static XElement TermXml(XElement term)
        {
            // A term carries only its id and one label, so the parent that AddTerms records is
            // never sent back.
            return new XElement("T", new XAttribute("a9", (string)term.Attribute("id")), new XElement("LS", new XElement("TL", new XAttribute("a32", (string)term.Attribute("label")))));
        }

        static string GetTermSets(string termSetIds)
        {
            return Store.Read(site => new XElement("Container", new XElement("TermStore",
                XElement.Parse(termSetIds).Elements("i").Select(id => new XElement("TS", new XAttribute("a9", id.Value),
                    Store.TermSet(site, new Guid(id.Value)).Elements("term").Select(TermXml))))).ToString());
        }

        /// <summary>
        /// Adds each newTerm under its parentTermId (Guid.Empty: top level) and returns the terms
        /// added.
        /// </summary>
        static string AddTerms(Guid termSetId, string newTerms)
        {
            return Store.Change(site =>
            {
                XElement termset = Store.TermSet(site, termSetId);
                XElement added = new XElement("TermStore");
                foreach (XElement newTerm in XElement.Parse(newTerms).Elements("newTerm"))
                {
                    XElement term = new XElement("term", new XAttribute("id", Guid.NewGuid()), new XAttribute("label", (string)newTerm.Attribute("label")));
                    if ((Guid)newTerm.Attribute("parentTermId") != Guid.Empty)
                        term.SetAttributeValue("parent", (string)newTerm.Attribute("parentTermId"));
                    termset.Add(term);
                    added.Add(TermXml(term));
                }
                return new XElement("Container", added).ToString();
            });
        }
    }
}
