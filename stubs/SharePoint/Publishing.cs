// Stand-in for SharePoint's publishing client (Microsoft.SharePoint.Client.Publishing): pages are
// added to the site's "Pages" library in Store, checked out.
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client.Publishing
{
    /// <summary>
    /// GetPublishingWeb ignores its web, and pages always become empty files in the list titled
    /// Pages, unlike SharePoint, which uses that web's own pages library.
    /// </summary>
    public class PublishingWeb : ClientObject
    {
        PublishingWeb(ClientContext context) : base(context) { }

        public static PublishingWeb GetPublishingWeb(ClientContext context, Web web)
        {
            return new PublishingWeb(context);
        }

        public PublishingPage AddPublishingPage(PublishingPageInformation parameters)
        {
            string layout = parameters.PageLayoutListItem.File.url;
            int id = Context.Change(site =>
            {
                XElement page = Store.AddFile(site, (string)Store.List(site, "Pages").Attribute("url") + "/" + parameters.Name, new byte[0], false, Context.UserName);
                page.SetAttributeValue("checkedout", Context.UserName);
                Store.SetValue(page, "PublishingPageLayout", layout);
                return (int)page.Attribute("id");
            });
            return new PublishingPage { ListItem = new ListItem(Context, "Pages", id) };
        }
    }

    public class PublishingPageInformation
    {
        public string Name { get; set; }
        public ListItem PageLayoutListItem { get; set; }
    }

    public class PublishingPage
    {
        public ListItem ListItem { get; internal set; }
    }
}
