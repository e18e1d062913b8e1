// Stand-in for SharePoint: the site behind the client object model. The folder named by the
// environment variable SHAREPOINT_STANDIN holds site.xml, which a person writes (site URL, lists
// with their fields and content types, users, term sets) and which this class keeps up to date
// with what the client wrote (items, folders, files, their state, terms added). The bytes of each
// file lie at its server-relative path under that folder. Every call reads the folder anew, so
// another process sees a change at its next call.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Keeps the site in site.xml. Read loads the file anew for each call under one lock. Change
    /// loads it, runs the edit, saves to a .new file and swaps that in with File.Replace, so an
    /// edit that throws leaves the file untouched. The item and file helpers find items by URL,
    /// ignoring case, within the list whose root folder holds that URL.
    /// </summary>
    internal static class Store
    {
        static readonly object Gate = new object();

        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN") ?? string.Empty; }
        }

        static string DefinitionFile
        {
            get { return Path.Combine(Folder, "site.xml"); }
        }

        internal static T Read<T>(Func<XElement, T> read)
        {
            lock (Gate) return read(XElement.Load(DefinitionFile));
        }

        internal static T Change<T>(Func<XElement, T> change)
        {
            lock (Gate)
            {
                XElement site = XElement.Load(DefinitionFile);
                T result = change(site);
                site.Save(DefinitionFile + ".new");
                System.IO.File.Replace(DefinitionFile + ".new", DefinitionFile, null);
                return result;
            }
        }

        /// <summary>
        /// A context whose URL lies outside the site fails as an unreachable server does.
        /// </summary>
        internal static void Reach(string webUrl)
        {
            string siteUrl = System.IO.File.Exists(DefinitionFile) ? Read(site => (string)site.Attribute("url")).TrimEnd('/') : null;
            string url = (webUrl ?? string.Empty).TrimEnd('/');
            if (siteUrl == null || !(Same(url, siteUrl) || url.StartsWith(siteUrl + "/", StringComparison.OrdinalIgnoreCase)))
                throw new WebException("Unable to connect to the remote server " + webUrl, WebExceptionStatus.ConnectFailure);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static string SitePath(XElement site)
        {
            return new Uri((string)site.Attribute("url")).AbsolutePath.TrimEnd('/');
        }

        #region Lists, folders and items
        internal static XElement List(XElement site, string title)
        {
            XElement list = site.Elements("list").FirstOrDefault(l => Same((string)l.Attribute("title"), title));
            if (list == null)
                throw new ServerException(string.Format("List '{0}' does not exist at site with URL '{1}'.", title, (string)site.Attribute("url")));
            return list;
        }

        internal static string Url(XElement item)
        {
            return (string)item.Attribute("folder") + "/" + (string)item.Attribute("name");
        }

        /// <summary>
        /// The list whose root folder holds the URL, or null.
        /// </summary>
        static XElement ListOf(XElement site, string url)
        {
            return site.Elements("list").FirstOrDefault(l => Same(url, (string)l.Attribute("url")) || url.StartsWith((string)l.Attribute("url") + "/", StringComparison.OrdinalIgnoreCase));
        }

        internal static XElement FindItem(XElement site, string url, string type)
        {
            XElement list = ListOf(site, url);
            return list == null ? null : list.Elements("item").FirstOrDefault(i => (string)i.Attribute("type") == type && Same(Url(i), url));
        }

        internal static XElement Item(XElement site, string listTitle, int id)
        {
            XElement item = List(site, listTitle).Elements("item").FirstOrDefault(i => (int)i.Attribute("id") == id);
            if (item == null)
                throw new ServerException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>
        /// The folder's URL as the site spells it: a list's root folder or a folder item.
        /// </summary>
        internal static string FolderUrl(XElement site, string url)
        {
            url = (url ?? string.Empty).TrimEnd('/');
            XElement list = ListOf(site, url);
            if (list != null && Same(url, (string)list.Attribute("url")))
                return (string)list.Attribute("url");
            XElement folder = FindItem(site, url, "Folder");
            if (folder == null)
                throw new ServerException(string.Format("File Not Found. {0}", url));
            return Url(folder);
        }

        internal static XElement File(XElement site, string url)
        {
            XElement file = FindItem(site, url, "File");
            if (file == null)
                throw new ServerException(string.Format("File Not Found. {0}", url));
            return file;
        }

        internal static XElement NewItem(XElement site, string folderUrl, string type, string name, string user)
        {
            string folder = FolderUrl(site, folderUrl);
            XElement list = ListOf(site, folder);
            if (type != "Item" && list.Elements("item").Any(i => Same(Url(i), folder + "/" + name)))
                throw new ServerException(string.Format("A file or folder with the name {0}/{1} already exists.", folder, name));
            int id = list.Elements("item").Select(i => (int)i.Attribute("id")).DefaultIfEmpty(0).Max() + 1;
            XElement item = new XElement("item", new XAttribute("id", id), new XAttribute("type", type), new XAttribute("folder", folder), new XAttribute("name", name ?? id + "_.000"));
            list.Add(item);
            SetValue(item, "Author", user);
            SetValue(item, "Editor", user);
            // Created and Modified take local time, written without an offset, whereas SharePoint
            // returns these dates to the client in UTC.
            SetValue(item, "Created", DateTime.Now);
            SetValue(item, "Modified", DateTime.Now);
            return item;
        }

        internal static XElement AddFile(XElement site, string url, byte[] content, bool overwrite, string user)
        {
            int slash = url.LastIndexOf('/');
            XElement file = FindItem(site, url, "File");
            if (file != null && !overwrite)
                throw new ServerException(string.Format("A file with the name {0} already exists.", url));
            // Overwriting an existing file sets only Editor here and leaves Modified as it was,
            // whereas SharePoint also updates Modified.
            if (file == null)
                file = NewItem(site, url.Substring(0, Math.Max(slash, 0)), "File", url.Substring(slash + 1), user);
            else
                SetValue(file, "Editor", user);
            string path = Path.Combine(Folder, Url(file).TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, content);
            return file;
        }

        internal static void SetValue(XElement item, string name, object value)
        {
            XElement element = item.Elements("v").FirstOrDefault(v => (string)v.Attribute("n") == name);
            if (element == null)
                item.Add(element = new XElement("v", new XAttribute("n", name)));
            element.Value = Text(value);
        }

        static string Text(object value)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            if (value is FieldLookupValue)
                return ((FieldLookupValue)value).LookupId.ToString(CultureInfo.InvariantCulture);
            if (value is TaxonomyFieldValue)
                return ((TaxonomyFieldValue)value).Label + "|" + ((TaxonomyFieldValue)value).TermGuid;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        #endregion

        #region Term store
        internal static XElement TermSet(XElement site, Guid id)
        {
            XElement termset = site.Elements("termset").FirstOrDefault(t => (Guid)t.Attribute("id") == id);
            if (termset == null)
                throw new ServerException(string.Format("Term set {0} does not exist.", id));
            return termset;
        }
        #endregion
    }
}
