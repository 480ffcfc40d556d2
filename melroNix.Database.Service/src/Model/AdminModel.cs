/*
 * Plain data holder for administrator, licence, plan and plugin settings, filled by
 * FetchAllAdminSettings from name/value rows whose names match the property names.
 */
namespace melroNix.Database.Service.Model
{
    public class AdminModel
    {
        public string MelroNixHostName { get; set; }
        public string AdminCustomerKey { get; set; }
        public string AdminApiKey { get; set; }
        public string AdminEmail { get; set; }
        /// <summary>
        /// AdminCustomerToken, CMSName and IsMultisitePlanRequested are not read by
        /// FetchAllAdminSettings and stay null after it.
        /// </summary>
        public string AdminCustomerToken { get; set; }
        public string melroNixPlanName { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseDomain { get; set; }
        public string CMSName { get; set; }
        public bool AlreadyActivatedLicense { get; set; } = false;
        public string Query { get; set; }
        public string FirstName { get; set; }
        public string CompanyName { get; set; }
        public string PluginSlug { get; set; }
        public string PlanType { get; set; }
        public string IsMultisitePlanRequested { get; set; }
        /// <summary>
        /// Counts are kept as text; the repository sets this to "1", and the subsite and OTP counts
        /// to "0", when no row exists.
        /// </summary>
        public string NumberOfIdps { get; set; }
        public string NumberOfSubsites { get; set; }
        public string PluginVersion { get; set; }
        public string OtpOverSmsRemaining { get; set; }
        public string OtpOverEmailRemaining { get; set; }
        public string PluginName { get; set; }
    }
}
