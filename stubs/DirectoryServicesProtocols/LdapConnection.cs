// Stand-in for System.DirectoryServices.Protocols.LdapConnection (not implemented on Mono): binds
// and sends search, add, modify and delete requests through Novell.Directory.Ldap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using NovellLdap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public class LdapConnection : IDisposable
    {
        // Attributes whose values are always handed out as byte[].
        private static readonly HashSet<string> BinaryAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "objectGUID", "objectSid", "unicodePwd", "thumbnailPhoto", "jpegPhoto", "userCertificate", "tokenGroups"
        };

        private readonly LdapDirectoryIdentifier _identifier;
        private readonly NovellLdap.LdapConnection _connection = new NovellLdap.LdapConnection();
        private bool _bound;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            _identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
            SuppressNovellFinalizers();
        }

        ~LdapConnection() => Close();

        public AuthType AuthType { get; set; } = AuthType.Negotiate;
        public NetworkCredential Credential { private get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        /// <summary>Connects if needed and binds with Credential; a simple bind names the user as given.</summary>
        public void Bind()
        {
            try
            {
                if (!_connection.Connected)
                {
                    _connection.SecureSocketLayer = SessionOptions.SecureSocketLayer;
                    // Only the first server of the identifier is contacted, unlike
                    // System.DirectoryServices.Protocols, which hands the whole server list to the
                    // LDAP library to try in turn.
                    _connection.Connect(_identifier.Servers[0], _identifier.PortNumber);
                    SuppressNovellFinalizers();
                }
                var user = Credential == null ? string.Empty
                    : string.IsNullOrEmpty(Credential.Domain) ? Credential.UserName : Credential.Domain + "\\" + Credential.UserName;
                // AuthType is ignored, and every bind here is a simple bind with the name and
                // password as given. The real class binds with the chosen AuthType, which is
                // Negotiate by default.
                _connection.Bind(SessionOptions.ProtocolVersion, user ?? string.Empty, Credential?.Password ?? string.Empty, Constraints());
                _bound = true;
            }
            catch (NovellLdap.LdapException ex)
            {
                throw new LdapException(ex.ResultCode, ex.LdapErrorMessage ?? ex.Message, ex) { ServerErrorMessage = ex.LdapErrorMessage };
            }
            catch (Exception ex) when (!(ex is DirectoryException))
            {
                throw new LdapException((int)NovellLdap.LdapException.CONNECT_ERROR, ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends one request. A result other than success throws DirectoryOperationException holding
        /// the response; a lost connection or timeout throws LdapException.
        /// </summary>
        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            if (!_bound) Bind();
            var entries = new List<SearchResultEntry>();
            DirectoryResponse response = request switch
            {
                SearchRequest _ => new SearchResponse(),
                AddRequest _ => new AddResponse(),
                ModifyRequest _ => new ModifyResponse(),
                DeleteRequest _ => new DeleteResponse(),
                _ => throw new NotSupportedException(request?.GetType().Name)
            };
            try
            {
                switch (request)
                {
                    case SearchRequest search:
                        Search(search, entries, (SearchResponse)response);
                        break;
                    case AddRequest add:
                        var set = new NovellLdap.LdapAttributeSet();
                        foreach (var attribute in add.Attributes) set.Add(ToNovell(attribute));
                        _connection.Add(new NovellLdap.LdapEntry(add.DistinguishedName, set), Constraints(add.Controls));
                        break;
                    case ModifyRequest modify:
                        var mods = modify.Modifications.Select(m => new NovellLdap.LdapModification((int)m.Operation, ToNovell(m))).ToArray();
                        _connection.Modify(modify.DistinguishedName, mods, Constraints(modify.Controls));
                        break;
                    case DeleteRequest delete:
                        _connection.Delete(delete.DistinguishedName, Constraints(delete.Controls));
                        break;
                }
                return response;
            }
            catch (NovellLdap.LdapException ex) when (!(ex is NovellLdap.LdapLocalException) && !(ex is NovellLdap.InterThreadException) && ex.ResultCode < 81)
            {
                response.ResultCode = (ResultCode)ex.ResultCode;
                response.ErrorMessage = ex.LdapErrorMessage ?? ex.Message;
                response.MatchedDN = ex.MatchedDN;
                throw new DirectoryOperationException(response, ex.Message);
            }
            catch (NovellLdap.LdapException ex)
            {
                throw new LdapException(ex.ResultCode, ex.Message, ex);
            }
            finally
            {
                if (response is SearchResponse searchResponse)
                    searchResponse.Entries = new SearchResultEntryCollection(entries);
            }
        }

        private void Search(SearchRequest request, List<SearchResultEntry> entries, SearchResponse response)
        {
            var constraints = new NovellLdap.LdapSearchConstraints(Constraints(request.Controls))
            {
                MaxResults = request.SizeLimit,
                ServerTimeLimit = (int)request.TimeLimit.TotalSeconds,
                BatchSize = 0
            };
            constraints.setControls(Controls(request.Controls));
            var attributes = request.Attributes.Count == 0 ? null : request.Attributes.Cast<string>().ToArray();
            var results = _connection.Search(request.DistinguishedName ?? string.Empty, (int)request.Scope,
                request.Filter?.ToString() ?? "(objectClass=*)", attributes, request.TypesOnly, constraints);
            while (results.hasMore())
            {
                var found = results.next();
                var entry = new SearchResultEntry(found.DN);
                foreach (NovellLdap.LdapAttribute attribute in found.getAttributeSet())
                {
                    var values = (attribute.ByteValueArray ?? new sbyte[0][]).Select(v => FromServer(attribute.Name, Ber.ToUnsigned(v)));
                    entry.Attributes.Add(new DirectoryAttribute(attribute.Name, values.ToArray()));
                }
                entries.Add(entry);
            }
            response.Controls = (results.ResponseControls ?? new NovellLdap.LdapControl[0]).Select(c => c.ID == PageResultRequestControl.Oid
                ? new PageResultResponseControl(Ber.ToUnsigned(c.getValue()), c.Critical)
                : new DirectoryControl(c.ID, Ber.ToUnsigned(c.getValue()), c.Critical, true)).ToArray();
        }

        private static object FromServer(string attributeName, byte[] value)
        {
            if (BinaryAttributes.Contains(attributeName)) return value;
            try
            {
                return new UTF8Encoding(false, true).GetString(value);
            }
            catch (ArgumentException)
            {
                return value;
            }
        }

        private static NovellLdap.LdapAttribute ToNovell(DirectoryAttribute attribute)
        {
            var result = new NovellLdap.LdapAttribute(attribute.Name);
            foreach (var value in attribute)
            {
                if (value is byte[] bytes) result.addValue(Ber.ToSigned(bytes));
                else result.addValue(value.ToString());
            }
            return result;
        }

        private NovellLdap.LdapConstraints Constraints(DirectoryControlCollection controls = null)
        {
            var constraints = new NovellLdap.LdapConstraints { TimeLimit = (int)Timeout.TotalMilliseconds, ReferralFollowing = false };
            if (controls != null && controls.Count > 0) constraints.setControls(Controls(controls));
            return constraints;
        }

        private static NovellLdap.LdapControl[] Controls(DirectoryControlCollection controls)
        {
            return controls.Select(c => new NovellLdap.LdapControl(c.Type, c.IsCritical, Ber.ToSigned(c.GetValue() ?? Array.Empty<byte>()))).ToArray();
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        // Novell's Disconnect (and its finalizers) abort the reader thread while it may be blocked on
        // the socket, which crashes Mono. Shutting the socket down instead lets the reader read the end
        // of input and close the connection itself.
        private void Close()
        {
            // No unbind request is sent before the socket is shut down, unlike the real class,
            // whose Dispose unbinds the session.
            var connection = Field(_connection, "conn");
            var socket = (Field(connection, "socket") as TcpClient)?.Client ?? Field(connection, "sock") as Socket;
            var reader = Field(connection, "reader") as Thread;
            try
            {
                socket?.Shutdown(SocketShutdown.Both);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
            }
            if (reader != null && reader != Thread.CurrentThread) reader.Join(TimeSpan.FromSeconds(5));
        }

        private void SuppressNovellFinalizers()
        {
            GC.SuppressFinalize(_connection);
            var connection = Field(_connection, "conn");
            if (connection != null) GC.SuppressFinalize(connection);
        }

        private static object Field(object target, string name) =>
            target?.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(target);
    }
}
