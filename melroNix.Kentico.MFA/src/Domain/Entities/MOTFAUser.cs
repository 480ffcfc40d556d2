/*
 * Entity for one row of the MOTFAUser table, tying a user ID and site to that user's contact
 * details, shared secret key, configured methods and backup codes; SiteId maps to the PortalId
 * column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace melroNix.Kentico.MFA.Domain.Entities
{
    [Table("MOTFAUser")]
    public class MOTFAUser
    {
        [Key]
        public int Id { get; set; }

        [Column("PortalId")]
        public int SiteId { get; set; }

        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string AuthenticatorSharedSecretKey { get; set; }
        public bool IsTfaConfigured { get; set; }
        public string MethodsConfigured { get; set; }
        public string BackupCodes { get; set; }
    }
}
