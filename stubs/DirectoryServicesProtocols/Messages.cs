// Stand-in for System.DirectoryServices.Protocols (not implemented on Mono): requests, responses,
// entries and attributes, under the framework's names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    /// <summary>
    /// Values are strings or byte arrays. Read back from the server, a value is a string when it is
    /// valid UTF-8 text and the attribute is not a known binary one (objectGUID, objectSid, ...).
    /// </summary>
    public class DirectoryAttribute : Collection<object>
    {
        /// <summary>
        /// Values of any type, null included, can be added here. The framework's DirectoryAttribute
        /// accepts only string, byte[] and Uri values and throws on anything else.
        /// </summary>
        public DirectoryAttribute() { }
        public DirectoryAttribute(string name, string value) : this(name, new object[] { value }) { }
        public DirectoryAttribute(string name, byte[] value) : this(name, new object[] { value }) { }

        public DirectoryAttribute(string name, params object[] values)
        {
            Name = name;
            foreach (var value in values) Add(value);
        }

        public string Name { get; set; }

        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(byte[]))
                return this.Select(v => v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString())).Cast<object>().ToArray();
            if (valuesType == typeof(string))
                return this.Select(v => v is byte[] b ? Encoding.UTF8.GetString(b) : v.ToString()).Cast<object>().ToArray();
            throw new ArgumentException("Only string and byte[] values are supported.", nameof(valuesType));
        }
    }

    public class DirectoryAttributeModification : DirectoryAttribute
    {
        public DirectoryAttributeOperation Operation { get; set; } = DirectoryAttributeOperation.Replace;
    }

    public class DirectoryAttributeCollection : Collection<DirectoryAttribute> { }

    public class DirectoryAttributeModificationCollection : Collection<DirectoryAttributeModification> { }

    /// <summary>Attributes of one search result entry, looked up by name without regard to case.</summary>
    public class SearchResultAttributeCollection
    {
        private readonly Dictionary<string, DirectoryAttribute> _attributes = new Dictionary<string, DirectoryAttribute>(StringComparer.OrdinalIgnoreCase);

        internal void Add(DirectoryAttribute attribute) => _attributes[attribute.Name] = attribute;

        public DirectoryAttribute this[string attributeName] => _attributes.TryGetValue(attributeName, out var a) ? a : null;
        public bool Contains(string attributeName) => _attributes.ContainsKey(attributeName);
        public System.Collections.ICollection AttributeNames => _attributes.Keys;
        public System.Collections.ICollection Values => _attributes.Values;
        public int Count => _attributes.Count;
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }
        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    public class SearchResultEntryCollection : ReadOnlyCollection<SearchResultEntry>
    {
        internal SearchResultEntryCollection(IList<SearchResultEntry> entries) : base(entries) { }
    }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            if (attributeList != null) Attributes.AddRange(attributeList);
        }

        public string DistinguishedName { get; set; }
        public object Filter { get; set; }
        public SearchScope Scope { get; set; }
        public StringCollection Attributes { get; } = new StringCollection();
        /// <summary>
        /// SizeLimit and TimeLimit keep any value here, negative ones included. The framework's
        /// SearchRequest throws ArgumentException for a negative limit.
        /// </summary>
        public int SizeLimit { get; set; }
        public TimeSpan TimeLimit { get; set; }
        public bool TypesOnly { get; set; }
    }

    public class AddRequest : DirectoryRequest
    {
        public AddRequest(string distinguishedName, params DirectoryAttribute[] attributes)
        {
            DistinguishedName = distinguishedName;
            foreach (var attribute in attributes ?? Array.Empty<DirectoryAttribute>()) Attributes.Add(attribute);
        }

        public string DistinguishedName { get; set; }
        public DirectoryAttributeCollection Attributes { get; } = new DirectoryAttributeCollection();
    }

    public class ModifyRequest : DirectoryRequest
    {
        public ModifyRequest(string distinguishedName, params DirectoryAttributeModification[] modifications)
        {
            DistinguishedName = distinguishedName;
            foreach (var modification in modifications ?? Array.Empty<DirectoryAttributeModification>()) Modifications.Add(modification);
        }

        public string DistinguishedName { get; set; }
        public DirectoryAttributeModificationCollection Modifications { get; } = new DirectoryAttributeModificationCollection();
    }

    public class DeleteRequest : DirectoryRequest
    {
        public DeleteRequest(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; set; }
    }

    public abstract class DirectoryResponse
    {
        public ResultCode ResultCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public string MatchedDN { get; internal set; }
        public DirectoryControl[] Controls { get; internal set; } = Array.Empty<DirectoryControl>();
    }

    public class SearchResponse : DirectoryResponse
    {
        /// <summary>
        /// Entries stays null until it is assigned. The framework's SearchResponse starts with an
        /// empty collection.
        /// </summary>
        public SearchResultEntryCollection Entries { get; internal set; }
    }

    public class AddResponse : DirectoryResponse { }

    public class ModifyResponse : DirectoryResponse { }

    public class DeleteResponse : DirectoryResponse { }
}
