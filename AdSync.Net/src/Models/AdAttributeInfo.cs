/*
 * Describes one directory attribute: its name, display name, and whether it is custom.
 */
namespace AdSync.Net.Models
{
    public class AdAttributeInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsCustom { get; set; }
    }
}
