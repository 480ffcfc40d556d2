using System;
using System.Collections.Generic;

namespace AdSync.Net.Models
{
    /// <summary>A directory user. Id is the objectGUID as a string.</summary>
    public class AdUser
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string Department { get; set; }
        public string Title { get; set; }
        public string Phone { get; set; }
        public string DistinguishedName { get; set; }
        public bool IsEnabled { get; set; } = true;
        public DateTime? CreatedDate { get; set; }
        public DateTime? LastModified { get; set; }
        public List<AdGroup> Groups { get; set; } = new List<AdGroup>();
        /// <summary>Mapped attributes that have no property of their own, by mapping key.</summary>
        public Dictionary<string, string> CustomAttributes { get; set; } = new Dictionary<string, string>();
    }
}
