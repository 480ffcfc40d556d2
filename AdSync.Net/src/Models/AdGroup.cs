using System;
using System.Collections.Generic;

namespace AdSync.Net.Models
{
    /// <summary>A directory group. Id is the objectGUID as a string; MemberIds holds member DNs.</summary>
    public class AdGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DistinguishedName { get; set; }
        public string Email { get; set; }
        public string GroupType { get; set; }
        public DateTime? CreatedDate { get; set; }
        public DateTime? LastModified { get; set; }
        public List<string> MemberIds { get; set; } = new List<string>();
    }
}
