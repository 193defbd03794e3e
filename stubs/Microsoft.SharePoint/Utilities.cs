// Stand-in for SharePoint: the utilities and namespaces GalvoRix imports.
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s)
        {
            return HttpUtility.HtmlEncode(s);
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    // SharePoint's controls: GalvoRix imports the namespace and calls nothing in it.
    internal static class Imported
    {
    }
}

namespace Microsoft.SharePoint.Navigation
{
    // SharePoint's navigation: GalvoRix imports the namespace and calls nothing in it.
    internal static class Imported
    {
    }
}
