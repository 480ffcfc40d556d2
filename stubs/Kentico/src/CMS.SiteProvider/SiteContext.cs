// Stand-in for Kentico CMS (not available): the current site, named by the appSetting CMSSiteName
// (else the host's site name).
using System.Configuration;
using System.Web.Hosting;

namespace CMS.SiteProvider
{
    public static class SiteContext
    {
        public static string CurrentSiteName => ConfigurationManager.AppSettings["CMSSiteName"] ?? HostingEnvironment.SiteName;
    }
}
