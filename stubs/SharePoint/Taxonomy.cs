// Stand-in for SharePoint's managed metadata client (Microsoft.SharePoint.Client.Taxonomy): the
// term sets of the site in Store.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    /// <summary>
    /// A session always yields one term store, backed by the site's term sets, and terms expose
    /// only their Id.
    /// </summary>
    public class TaxonomySession : ClientObject
    {
        TaxonomySession(ClientContext context) : base(context) { }

        public static TaxonomySession GetTaxonomySession(ClientContext context)
        {
            return new TaxonomySession(context);
        }

        public TermStore GetDefaultSiteCollectionTermStore()
        {
            return new TermStore(Context);
        }
    }

    public class TermStore : ClientObject
    {
        internal TermStore(ClientContext context) : base(context) { }

        public TermSet GetTermSet(Guid termSetId)
        {
            Context.Read(site => Store.TermSet(site, termSetId));
            return new TermSet(Context, termSetId);
        }
    }

    public class TermSet : ClientObject
    {
        readonly Guid id;

        internal TermSet(ClientContext context, Guid id) : base(context)
        {
            this.id = id;
        }

        public ClientObjectCollection<Term> GetTerms(LabelMatchInformation testLabelMatchInformation)
        {
            // Only TermLabel is read, compared whole and ignoring case; TrimUnavailable is ignored
            // here, unlike SharePoint, which honours it.
            return new ClientObjectCollection<Term>(Context, Context.Read(site => Store.TermSet(site, id).Elements("term")
                .Where(t => Store.Same((string)t.Attribute("label"), testLabelMatchInformation.TermLabel))
                .Select(t => new Term(Context, (Guid)t.Attribute("id"))).ToList()));
        }
    }

    public class Term : ClientObject
    {
        internal Term(ClientContext context, Guid id) : base(context)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }

    public class LabelMatchInformation : ClientObject
    {
        public LabelMatchInformation(ClientContext context) : base(context) { }

        public string TermLabel { get; set; }
        public bool TrimUnavailable { get; set; }
    }

    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
        public string TermGuid { get; set; }
        public int WssId { get; set; }
    }

    /// <summary>
    /// Takes its term set and whether it allows several values from the field's SchemaXml.
    /// </summary>
    public class TaxonomyField : Field
    {
        internal TaxonomyField(ClientObject field) : base(field.Context, ((Field)field).Schema) { }

        public Guid TermSetId
        {
            get { return new Guid(Schema.Descendants("Property").Where(p => (string)p.Element("Name") == "TermSetId").Select(p => (string)p.Element("Value")).First()); }
        }

        public bool AllowMultipleValues
        {
            get { return TypeAsString == "TaxonomyFieldTypeMulti"; }
        }

        public void SetFieldValueByValue(ListItem item, TaxonomyFieldValue taxValue)
        {
            item[InternalName] = taxValue;
        }
    }
}
