// Stand-in for System.DirectoryServices.Protocols (not implemented on Mono): enums, identifiers,
// session options, exceptions and controls that AdSync.Net uses, under the framework's names.
using System;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum AuthType { Anonymous = 0, Basic = 1, Negotiate = 2, Ntlm = 3, Digest = 4, Sicily = 5, Dpa = 6, Msn = 7, External = 8, Kerberos = 9 }

    [Flags]
    public enum ReferralChasingOptions { None = 0, Subordinate = 0x20, External = 0x40, All = Subordinate | External }

    // Same numbers as LDAP's modify operations (and Novell's LdapModification constants).
    public enum DirectoryAttributeOperation { Add = 0, Delete = 1, Replace = 2 }

    /// <summary>
    /// Only some LDAP result codes have names here, whereas the framework's enum names all of them.
    /// Any other number still casts in and shows as a plain number.
    /// </summary>
    public enum ResultCode
    {
        Success = 0, OperationsError = 1, ProtocolError = 2, TimeLimitExceeded = 3, SizeLimitExceeded = 4,
        CompareFalse = 5, CompareTrue = 6, NoSuchAttribute = 16, UndefinedAttributeType = 17,
        ConstraintViolation = 19, AttributeOrValueExists = 20, InvalidAttributeSyntax = 21, NoSuchObject = 32,
        InvalidDNSyntax = 34, InappropriateAuthentication = 48, InvalidCredentials = 49,
        InsufficientAccessRights = 50, Busy = 51, Unavailable = 52, UnwillingToPerform = 53,
        NamingViolation = 64, ObjectClassViolation = 65, NotAllowedOnNonLeaf = 66, NotAllowedOnRdn = 67,
        EntryAlreadyExists = 68, Other = 80
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            Servers = new[] { server };
            PortNumber = portNumber;
        }

        public string[] Servers { get; }
        public int PortNumber { get; }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public bool SecureSocketLayer { get; set; }
        public ReferralChasingOptions ReferralChasing { get; set; }
        public bool TcpKeepAlive { get; set; }
    }

    public class DirectoryException : Exception
    {
        public DirectoryException() { }
        public DirectoryException(string message) : base(message) { }
        public DirectoryException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The server answered an operation with a result other than success.</summary>
    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(string message, Exception inner) : base(message, inner) { }

        public DirectoryOperationException(DirectoryResponse response, string message) : base(message)
        {
            Response = response;
        }

        public DirectoryResponse Response { get; }
    }

    /// <summary>Bind, connection and transport failures.</summary>
    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message, Exception inner = null) : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
        public string ServerErrorMessage { get; internal set; }
    }

    public class DirectoryControl
    {
        private readonly byte[] _value;

        public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
        {
            Type = type;
            _value = value;
            IsCritical = isCritical;
            ServerSide = serverSide;
        }

        public string Type { get; }
        public bool IsCritical { get; set; }
        public bool ServerSide { get; set; }
        /// <summary>
        /// This returns the stored array itself, and null when none was given. The framework's
        /// DirectoryControl returns a copy, and an empty array when there is no value.
        /// </summary>
        public virtual byte[] GetValue() => _value;
    }

    public class DirectoryControlCollection : System.Collections.ObjectModel.Collection<DirectoryControl> { }

    /// <summary>Simple paged results (RFC 2696): asks for pageSize entries after Cookie.</summary>
    public class PageResultRequestControl : DirectoryControl
    {
        internal const string Oid = "1.2.840.113556.1.4.319";

        /// <summary>
        /// There is no check on pageSize. The framework's control throws ArgumentException for a
        /// negative size, while here the value is kept and encoded.
        /// </summary>
        public PageResultRequestControl(int pageSize) : base(Oid, null, true, true)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; set; }
        public byte[] Cookie { get; set; } = Array.Empty<byte>();

        public override byte[] GetValue() => Ber.EncodePagedValue(PageSize, Cookie);
    }

    public class PageResultResponseControl : DirectoryControl
    {
        internal PageResultResponseControl(byte[] value, bool isCritical) : base(PageResultRequestControl.Oid, value, isCritical, true)
        {
            Ber.DecodePagedValue(value, out var totalCount, out var cookie);
            TotalCount = totalCount;
            Cookie = cookie;
        }

        public byte[] Cookie { get; }
        public int TotalCount { get; }
    }

    /// <summary>The BER value of the paged-results control, through Novell's ASN.1 classes.</summary>
    internal static class Ber
    {
        public static byte[] EncodePagedValue(int size, byte[] cookie)
        {
            var seq = new Novell.Directory.Ldap.Asn1.Asn1Sequence(2);
            seq.add(new Novell.Directory.Ldap.Asn1.Asn1Integer(size));
            seq.add(new Novell.Directory.Ldap.Asn1.Asn1OctetString(ToSigned(cookie ?? Array.Empty<byte>())));
            return ToUnsigned(seq.getEncoding(new Novell.Directory.Ldap.Asn1.LBEREncoder()));
        }

        public static void DecodePagedValue(byte[] value, out int size, out byte[] cookie)
        {
            size = 0;
            cookie = Array.Empty<byte>();
            if (value == null || value.Length == 0) return;
            var seq = (Novell.Directory.Ldap.Asn1.Asn1Sequence)new Novell.Directory.Ldap.Asn1.LBERDecoder().decode(ToSigned(value));
            size = ((Novell.Directory.Ldap.Asn1.Asn1Integer)seq.get_Renamed(0)).intValue();
            cookie = ToUnsigned(((Novell.Directory.Ldap.Asn1.Asn1OctetString)seq.get_Renamed(1)).byteValue());
        }

        public static sbyte[] ToSigned(byte[] bytes)
        {
            var signed = new sbyte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, signed, 0, bytes.Length);
            return signed;
        }

        public static byte[] ToUnsigned(sbyte[] bytes)
        {
            if (bytes == null) return null;
            var unsigned = new byte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, unsigned, 0, bytes.Length);
            return unsigned;
        }
    }
}
