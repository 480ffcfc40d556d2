// Stand-in for Kentico CMS (not available): Kentico's user store over a small XML file,
// App_Data/users.xml under the site's root (under the program's base directory when not in a site).
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace CMS.Membership
{
    public static class UserInfoProvider
    {
        private static readonly object FileLock = new object();

        private static string UsersFile => Path.Combine(
            HostingEnvironment.IsHosted ? HttpRuntime.AppDomainAppPath : AppDomain.CurrentDomain.BaseDirectory,
            "App_Data", "users.xml");

        /// <summary>The user of that name (ignoring case), or null.</summary>
        public static UserInfo GetUserInfo(string userName)
        {
            lock (FileLock)
            {
                var element = FindUser(XDocument.Load(UsersFile), userName);
                return element == null ? null : ToUserInfo(element);
            }
        }

        /// <summary>Saves the user over the stored one with the same UserID, or adds it under a new UserID.</summary>
        public static void SetUserInfo(UserInfo user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            lock (FileLock)
            {
                var doc = XDocument.Load(UsersFile);
                var users = doc.Root.Elements("user").ToList();
                var element = users.FirstOrDefault(u => (int)u.Attribute("UserID") == user.UserID);
                if (element == null)
                {
                    user.UserID = users.Select(u => (int)u.Attribute("UserID")).DefaultIfEmpty(0).Max() + 1;
                    element = new XElement("user");
                    doc.Root.Add(element);
                }

                // Only these eight fields reach the file, so any other UserInfo field a caller
                // sets is gone on the next GetUserInfo. Kentico's provider saves the whole object.
                element.ReplaceAttributes(
                    new XAttribute("UserID", user.UserID),
                    new XAttribute("UserName", user.UserName ?? string.Empty),
                    new XAttribute("UserPassword", user.UserPassword ?? string.Empty),
                    new XAttribute("Email", user.Email ?? string.Empty),
                    new XAttribute("FirstName", user.FirstName ?? string.Empty),
                    new XAttribute("LastName", user.LastName ?? string.Empty),
                    new XAttribute("UserPhone", user.UserPhone ?? string.Empty),
                    new XAttribute("SiteIndependentPrivilegeLevel", user.SiteIndependentPrivilegeLevel));
                doc.Save(UsersFile);
            }
        }

        private static XElement FindUser(XDocument doc, string userName) =>
            doc.Root.Elements("user").FirstOrDefault(u =>
                string.Equals((string)u.Attribute("UserName"), userName, StringComparison.OrdinalIgnoreCase));

        private static UserInfo ToUserInfo(XElement u) => new UserInfo
        {
            UserID = (int)u.Attribute("UserID"),
            UserName = (string)u.Attribute("UserName"),
            UserPassword = (string)u.Attribute("UserPassword"),
            Email = (string)u.Attribute("Email"),
            FirstName = (string)u.Attribute("FirstName"),
            LastName = (string)u.Attribute("LastName"),
            UserPhone = (string)u.Attribute("UserPhone"),
            SiteIndependentPrivilegeLevel = (UserPrivilegeLevelEnum)Enum.Parse(
                typeof(UserPrivilegeLevelEnum), (string)u.Attribute("SiteIndependentPrivilegeLevel") ?? "None")
        };
    }
}
