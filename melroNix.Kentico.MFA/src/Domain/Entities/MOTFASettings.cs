/*
 * Entity for one row of the MOTFASettings table. It holds on/off flags for all users and for
 * admins, the configured and enabled method lists as strings, the pending-user key names and the
 * post-MFA endpoint.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace melroNix.Kentico.MFA.Domain.Entities
{
    [Table("MOTFASettings")]
    public class MOTFASettings
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// The property is SiteId in code but maps to the PortalId column.
        /// </summary>
        [Column("PortalId")]
        public int SiteId { get; set; }

        public bool IsTFAEnabled { get; set; }
        public bool IsTFAEnabledForAdmins { get; set; }
        public string MethodsConfigured { get; set; }
        public string MethodsEnabled { get; set; }
        public bool IsSessionAvailable { get; set; }

        public string TFAPendingUserEmailKey { get; set; }
        public string TFAPendingUserNameKey { get; set; }
        public string TFAPendingUserIdKey { get; set; }
        public string TFAPendingUserPhoneKey { get; set; }
        public string PostMFAEndpoint { get; set; }
    }
}
