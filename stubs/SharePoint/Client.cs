// Stand-in for SharePoint's client object model (Microsoft.SharePoint.Client): the members that
// the project calls, each doing its work at once on the site in Store. Errors come where the
// server gives them: at the call, or at ExecuteQuery for a URL outside the site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode { Default, FormsAuthentication, Anonymous }
    public enum FileSystemObjectType { File, Folder }
    public enum TemplateFileType { StandardPage, WikiPage }
    public enum CheckinType { MinorCheckIn, MajorCheckIn, OverwriteCheckIn }
    public enum CheckOutType { Online, Offline, None }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class FormsAuthenticationLoginInfo
    {
        /// <summary>
        /// The password is dropped and only the login name is kept. The real
        /// FormsAuthenticationLoginInfo also keeps the password and uses it to sign in.
        /// </summary>
        public FormsAuthenticationLoginInfo(string loginName, string password)
        {
            LoginName = loginName;
        }

        public string LoginName { get; private set; }
    }

    /// <summary>
    /// No sign-in service is behind it: the cookie names the user.
    /// </summary>
    public class SharePointOnlineCredentials : ICredentials
    {
        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
        }

        public string UserName { get; private set; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return null;
        }

        public string GetAuthenticationCookie(Uri url)
        {
            return "SPOIDCRL=" + Uri.EscapeDataString(UserName);
        }
    }

    public class ClientContext : IDisposable
    {
        public ClientContext(string webUrl)
        {
            Url = webUrl;
        }

        public string Url { get; private set; }
        public ICredentials Credentials { get; set; }
        public ClientAuthenticationMode AuthenticationMode { get; set; }
        public FormsAuthenticationLoginInfo FormsAuthenticationLoginInfo { get; set; }
        public int RequestTimeout { get; set; }
        public bool HasPendingRequest { get; private set; }

        public Site Site
        {
            get { return new Site(this); }
        }

        public Web Web
        {
            get { return new Web(this); }
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            // Load only marks a pending request and ignores the retrievals, and properties are
            // read straight from Store. In SharePoint, Load queues the retrieval, and reading a
            // property that was not loaded and fetched by ExecuteQuery throws. Code that skips
            // Load therefore works only here.
            HasPendingRequest = true;
        }

        public void ExecuteQuery()
        {
            HasPendingRequest = false;
            Store.Reach(Url);
        }

        public T CastTo<T>(ClientObject obj) where T : ClientObject
        {
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { obj }, null);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The user that the credentials name, recorded as Author and Editor.
        /// </summary>
        internal string UserName
        {
            get
            {
                NetworkCredential network = Credentials as NetworkCredential;
                if (AuthenticationMode == ClientAuthenticationMode.FormsAuthentication && FormsAuthenticationLoginInfo != null)
                    return FormsAuthenticationLoginInfo.LoginName;
                if (Credentials is SharePointOnlineCredentials)
                    return ((SharePointOnlineCredentials)Credentials).UserName;
                if (network != null && !string.IsNullOrEmpty(network.UserName))
                    return string.IsNullOrEmpty(network.Domain) ? network.UserName : network.Domain + "\\" + network.UserName;
                return Environment.UserName;
            }
        }

        internal T Read<T>(Func<XElement, T> read)
        {
            Store.Reach(Url);
            return Store.Read(read);
        }

        internal T Change<T>(Func<XElement, T> change)
        {
            Store.Reach(Url);
            return Store.Change(change);
        }
    }

    public class ClientObject
    {
        internal ClientObject(ClientContext context)
        {
            Context = context;
        }

        internal ClientContext Context { get; private set; }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        readonly List<T> items;

        internal ClientObjectCollection(ClientContext context, IEnumerable<T> items) : base(context)
        {
            this.items = items.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context) : base(context) { }

        public Web RootWeb
        {
            get { return new Web(Context); }
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context) : base(context) { }

        public string ServerRelativeUrl
        {
            // A slash is appended to the site path. SharePoint's Web.ServerRelativeUrl has no
            // trailing slash except for the root web, "/".
            get { return Context.Read(site => Store.SitePath(site) + "/"); }
        }

        public ListCollection Lists
        {
            get { return new ListCollection(Context); }
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Context, Context.Read(site => Store.FolderUrl(site, serverRelativeUrl)));
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, Context.Read(site => Store.Url(Store.File(site, serverRelativeUrl))));
        }

        public User EnsureUser(string logonName)
        {
            XElement user = Context.Read(site => site.Elements("user").FirstOrDefault(u => Store.Same((string)u.Attribute("login"), logonName)));
            if (user == null)
                throw new ServerException(string.Format("The specified user {0} could not be found.", logonName));
            return new User(Context, (int)user.Attribute("id"));
        }
    }

    public class User : ClientObject
    {
        internal User(ClientContext context, int id) : base(context)
        {
            Id = id;
        }

        public int Id { get; private set; }
    }

    public class ListCollection : ClientObject
    {
        internal ListCollection(ClientContext context) : base(context) { }

        public List GetByTitle(string title)
        {
            return new List(Context, Context.Read(site => (string)Store.List(site, title).Attribute("title")));
        }
    }

    public class List : ClientObject
    {
        readonly string title;

        internal List(ClientContext context, string title) : base(context)
        {
            this.title = title;
        }

        XElement Element
        {
            get { return Context.Read(site => Store.List(site, title)); }
        }

        public FieldCollection Fields
        {
            get { return new FieldCollection(Context, title); }
        }

        public Folder RootFolder
        {
            get { return new Folder(Context, (string)Element.Attribute("url")); }
        }

        public bool EnableMinorVersions
        {
            get { return (bool?)Element.Attribute("minorversions") ?? false; }
        }

        public bool EnableModeration
        {
            get { return (bool?)Element.Attribute("moderation") ?? false; }
        }

        public ClientObjectCollection<ContentType> ContentTypes
        {
            get { return new ClientObjectCollection<ContentType>(Context, Element.Elements("contenttype").Select(c => new ContentType(Context, (string)c.Attribute("name"), (string)c.Attribute("id")))); }
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            return new ListItem(Context, title, 0) { creation = parameters };
        }

        public ClientObjectCollection<ListItem> GetItems(CamlQuery query)
        {
            return new ClientObjectCollection<ListItem>(Context, Element.Elements("item").Select(i => new ListItem(Context, title, (int)i.Attribute("id"))));
        }
    }

    /// <summary>
    /// GetItems answers every query with all the items of the list.
    /// </summary>
    public class CamlQuery
    {
        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery();
        }
    }

    public class ContentType : ClientObject
    {
        internal ContentType(ClientContext context, string name, string id) : base(context)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; private set; }
        public string Id { get; private set; }
    }

    public class FieldCollection : ClientObject
    {
        readonly string list;

        internal FieldCollection(ClientContext context, string list) : base(context)
        {
            this.list = list;
        }

        public Field GetByInternalNameOrTitle(string strName)
        {
            return Find(f => (string)f.Attribute("Name") == strName || (string)f.Attribute("DisplayName") == strName, strName);
        }

        public Field GetById(Guid id)
        {
            return Find(f => new Guid((string)f.Attribute("ID")) == id, id.ToString());
        }

        Field Find(Func<XElement, bool> match, string name)
        {
            XElement schema = Context.Read(site => Store.List(site, list).Elements("Field").FirstOrDefault(match));
            if (schema == null)
                throw new ServerException(string.Format("Column '{0}' does not exist. It may have been deleted by another user.", name));
            return new Field(Context, schema);
        }
    }

    public class Field : ClientObject
    {
        internal Field(ClientContext context, XElement schema) : base(context)
        {
            Schema = schema;
        }

        internal XElement Schema { get; private set; }

        public string InternalName
        {
            get { return (string)Schema.Attribute("Name"); }
        }

        public string TypeAsString
        {
            get { return (string)Schema.Attribute("Type"); }
        }

        public string SchemaXml
        {
            get { return Schema.ToString(); }
        }
    }

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
    }

    public class ListItemCreationInformation
    {
        public string FolderUrl { get; set; }
        public FileSystemObjectType UnderlyingObjectType { get; set; }
        public string LeafName { get; set; }
    }

    /// <summary>
    /// Values set on the item are kept until Update, which adds a new item to the site or
    /// writes them to the existing one.
    /// </summary>
    public class ListItem : ClientObject
    {
        readonly string list;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal ListItemCreationInformation creation;

        internal ListItem(ClientContext context, string list, int id) : base(context)
        {
            this.list = list;
            Id = id;
        }

        public int Id { get; private set; }

        public object this[string fieldName]
        {
            get
            {
                object value;
                if (values.TryGetValue(fieldName, out value) || Id == 0)
                    return value;
                // Stored values come back as strings or null, whatever the field type. SharePoint
                // returns typed values such as DateTime or FieldLookupValue.
                return Context.Read(site => (string)Store.Item(site, list, Id).Elements("v").FirstOrDefault(v => (string)v.Attribute("n") == fieldName));
            }
            set { values[fieldName] = value; }
        }

        public File File
        {
            get { return new File(Context, Context.Read(site => Store.Url(Store.Item(site, list, Id)))); }
        }

        public void Update()
        {
            Id = Context.Change(site =>
            {
                XElement item;
                if (creation == null)
                {
                    item = Store.Item(site, list, Id);
                    Store.SetValue(item, "Editor", Context.UserName);
                }
                else
                {
                    bool folder = creation.UnderlyingObjectType == FileSystemObjectType.Folder;
                    item = Store.NewItem(site, creation.FolderUrl ?? (string)Store.List(site, list).Attribute("url"), folder ? "Folder" : "Item", folder ? creation.LeafName : null, Context.UserName);
                }
                foreach (KeyValuePair<string, object> value in values)
                    Store.SetValue(item, value.Key, value.Value);
                return (int)item.Attribute("id");
            });
            creation = null;
            values.Clear();
        }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string serverRelativeUrl) : base(context)
        {
            ServerRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl { get; private set; }

        public string Name
        {
            get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); }
        }

        public ClientObjectCollection<Folder> Folders
        {
            get
            {
                return new ClientObjectCollection<Folder>(Context, Context.Read(site => site.Descendants("item")
                    .Where(i => (string)i.Attribute("type") == "Folder" && Store.Same((string)i.Attribute("folder"), ServerRelativeUrl))
                    .Select(i => new Folder(Context, Store.Url(i))).ToList()));
            }
        }

        public FileCollection Files
        {
            get { return new FileCollection(Context, ServerRelativeUrl); }
        }
    }

    public class FileCreationInformation
    {
        public string Url { get; set; }
        public byte[] Content { get; set; }
    }

    public class FileCollection : ClientObject
    {
        readonly string folder;

        internal FileCollection(ClientContext context, string folder) : base(context)
        {
            this.folder = folder;
        }

        public File AddTemplateFile(string urlOfFile, TemplateFileType templateFileType)
        {
            // The template type is ignored and an empty file is added. SharePoint builds the page
            // from the template that the type names.
            return Add(new FileCreationInformation { Url = urlOfFile, Content = new byte[0] });
        }

        public File Add(FileCreationInformation parameters)
        {
            string url = parameters.Url.StartsWith("/") ? parameters.Url : folder + "/" + parameters.Url;
            return new File(Context, Context.Change(site => Store.Url(Store.AddFile(site, url, parameters.Content, false, Context.UserName))));
        }
    }

    /// <summary>
    /// Check-out, check-in, publishing and approval are kept as attributes of the file's item.
    /// </summary>
    public class File : ClientObject
    {
        internal readonly string url;

        internal File(ClientContext context, string url) : base(context)
        {
            this.url = url;
        }

        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            MemoryStream content = new MemoryStream();
            stream.CopyTo(content);
            // This stub does not check HasPendingRequest. SharePoint's SaveBinaryDirect throws
            // when the context holds queued requests that have not been executed.
            context.Change(site => Store.AddFile(site, serverRelativeUrl, content.ToArray(), overwriteIfExists, context.UserName));
        }

        public bool Exists
        {
            get { return Context.Read(site => Store.FindItem(site, url, "File") != null); }
        }

        public CheckOutType CheckOutType
        {
            get { return Context.Read(site => Store.File(site, url).Attribute("checkedout") == null ? CheckOutType.None : CheckOutType.Online); }
        }

        public ListItem ListItemAllFields
        {
            get
            {
                XElement file = Context.Read(site => Store.File(site, url));
                return new ListItem(Context, (string)file.Parent.Attribute("title"), (int)file.Attribute("id"));
            }
        }

        public void CheckOut()
        {
            Set("checkedout", Context.UserName);
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            // No check-out is required here. SharePoint refuses to check in a file that is not
            // checked out.
            Set("checkedout", null);
            Set("checkincomment", comment);
            Set("checkintype", checkInType);
        }

        public void Publish(string comment)
        {
            Set("published", comment);
        }

        public void Approve(string comment)
        {
            Set("approved", comment);
        }

        void Set(string attribute, object value)
        {
            Context.Change(site => { Store.File(site, url).SetAttributeValue(attribute, value); return 0; });
        }
    }
}
