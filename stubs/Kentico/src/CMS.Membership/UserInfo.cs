// Stand-in for Kentico CMS (not available): a user of Kentico's user store (App_Data/users.xml).
namespace CMS.Membership
{
    public class UserInfo
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserPhone { get; set; }
        public UserPrivilegeLevelEnum SiteIndependentPrivilegeLevel { get; set; }

        /// <summary>Plain test password kept in the user file; never shown outside the stand-in.</summary>
        internal string UserPassword { get; set; }

        /// <summary>True when the user holds at least the given privilege level.</summary>
        public bool CheckPrivilegeLevel(UserPrivilegeLevelEnum level) => SiteIndependentPrivilegeLevel >= level;
    }

    public enum UserPrivilegeLevelEnum
    {
        None,
        Editor,
        Admin,
        GlobalAdmin
    }
}
