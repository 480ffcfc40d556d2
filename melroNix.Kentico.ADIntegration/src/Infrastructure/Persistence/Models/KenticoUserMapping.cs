/*
 * Maps one site's Kentico attribute to an AD attribute in the moADIntegrationUserMapping table; an
 * Id of zero makes CreateOrUpdate match by site and attribute instead.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace melroNix.Kentico.ADIntegration.Infrastructure.Persistence.Models
{
    [Table("moADIntegrationUserMapping")]
    public class KenticoUserMapping
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        public int SiteId { get; set; }

        public string KenticoAttribute { get; set; }

        public string ADAttribute { get; set; }
    }
}
