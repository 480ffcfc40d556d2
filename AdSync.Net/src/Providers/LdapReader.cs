/*
 * Reads users and groups from an LDAP directory through System.DirectoryServices.Protocols and
 * maps each entry onto the AdUser and AdGroup models. Every lookup borrows a connection from the
 * connection manager and builds a SearchRequest under the user or group base DN. It sets the
 * attribute list and limits, runs the request through ExecuteSearchAsync and hands the connection
 * back in a finally block. Bulk reads use either one request or a cookie-driven paged loop, and a
 * mapping dictionary can replace the fixed attribute list with attributes the caller chooses. Base
 * DNs left empty in configuration are filled in once, at construction, from the root DSE, and
 * every later call reads them from the same options object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.DirectoryServices.Protocols;
using System.Threading;
using System.Threading.Tasks;
using AdSync.Net.Configuration;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;
using Microsoft.Extensions.Options;
using System.Linq;
using System.Text;
using AdSync.Net.Utilities;

namespace AdSync.Net.Providers
{
    /// <summary>
    /// Keeps no per-call state: each operation takes its own connection and returns it, so the
    /// options object and the connection manager are the only state shared between calls.
    /// </summary>
    public class LdapReader : IAdReader, IDisposable
    {
        /// <summary>
        /// LDAP settings taken from the Connection.Ldap section of the configured options. The
        /// constructor may write UserBaseDn and GroupBaseDn into this same object, and every
        /// request reads them from here.
        /// </summary>
        private readonly LdapConnectionOptions _options;
        /// <summary>
        /// Supplies connections through GetConnection, which each method pairs with
        /// ReturnConnection in a finally block, and performs credential checks through BindAsync.
        /// </summary>
        private readonly ILdapConnectionManager _connectionManager;
        /// <summary>
        /// Lets Dispose run its body at most once.
        /// </summary>
        private bool _disposed = false;

        public LdapReader(IOptions<AdSyncOptions> options, ILdapConnectionManager connectionManager = null)
        {
            // A null at Value, Connection or Ldap ends up as an ArgumentNullException naming
            // options, so a reader never exists without LDAP settings.
            _options = options?.Value?.Connection?.Ldap ?? throw new ArgumentNullException(nameof(options));
            // Must be assigned before the base-DN lookups below, because GetBaseDnOfAd borrows its
            // connection from this manager. When no manager is passed in, a new
            // LdapConnectionManager is created here and later disposed by this reader.
            _connectionManager = connectionManager ?? new LdapConnectionManager();
            // An empty base DN triggers a synchronous root DSE query during construction. If that
            // query fails, GetBaseDnOfAd returns an empty string, the base DN stays empty, and
            // later searches run from an empty base.
            if (string.IsNullOrEmpty(_options.UserBaseDn))
            {
                _options.UserBaseDn = GetBaseDnOfAd();
            }
            if (string.IsNullOrEmpty(_options.GroupBaseDn))
            {
                // When both base DNs are empty, a second, separate root DSE query is made here;
                // each lookup takes and returns its own connection.
                _options.GroupBaseDn = GetBaseDnOfAd();
            }
        }

        public async Task<IEnumerable<AdGroup>> GetGroupsAsync(CancellationToken cancellationToken = default)
        {
            // Passing null for the timestamp adds no whenChanged clause, so every entry matching
            // GroupFilter comes back.
            return await GetGroupsInternalAsync(null, cancellationToken);
        }

        public async Task<IEnumerable<AdGroup>> GetGroupsAsync(DateTime since, CancellationToken cancellationToken = default)
        {
            // Limits the read to groups whose whenChanged is at or after since, after since is
            // converted to UTC.
            return await GetGroupsInternalAsync(since, cancellationToken);
        }

        public async Task<AdUser> GetUserByIdAsync(string userId, CancellationToken cancellationToken = default)
        {
            // For LDAP, we need to search by ObjectGUID
            LdapConnection connection = null;
            try
            {
                // Borrowed as the first step inside the try. The finally block returns it only
                // when this call succeeded, so a failing GetConnection leaves nothing to hand
                // back.
                connection = _connectionManager.GetConnection(_options);

                // objectGUID is compared as binary, so the GUID text is turned into sixteen
                // escaped hex bytes. Text that is not a GUID goes into the filter unchanged.
                var filter = $"(objectGUID={ConvertGuidToLdapFilter(userId)})";
                var searchRequest = new SearchRequest(
                    _options.UserBaseDn,
                    filter,
                    SearchScope.Subtree,
                    Array.Empty<string>());

                // Clears the request's attribute list and asks for the fixed user attribute set
                // that MapSearchResultToAdUser reads.
                AddUserAttributes(searchRequest);
                // Applies the configured time and size limits and resets the scope to subtree.
                SetSearchRequestOptions(searchRequest);

                var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                // A null response makes the comparison null, which is not greater than zero, so a
                // null result and an empty result both fall through to return null.
                if (response?.Entries.Count > 0)
                {
                    // Only the first entry is used.
                    return MapSearchResultToAdUser(response.Entries[0]);
                }

                return null;
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation, leaves as a plain Exception that carries
                // the ID and keeps the original as InnerException.
                throw new Exception($"Failed to get user by ID: {userId}", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        public async Task<AdUser> GetUserByUsernameAsync(string username, CancellationToken cancellationToken = default)
        {
            LdapConnection connection = null;
            try
            {
                connection = _connectionManager.GetConnection(_options);

                // Use flexible username strategy
                var filter = Utilities.UsernameStrategyHelper.GenerateUsernameFilter(username, _options.UserBaseDn);
                // Only the search base is normalized, to trimmed components and uppercase DC= and
                // OU= prefixes; the filter helper above receives the configured value as is.
                var searchBase = NormalizeUserBaseDN(_options.UserBaseDn);

                var searchRequest = new SearchRequest(
                    searchBase,
                    filter,
                    SearchScope.Subtree,
                    Array.Empty<string>());

                AddUserAttributes(searchRequest);
                SetSearchRequestOptions(searchRequest);

                var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                // When the filter matches several accounts, the first entry the server returns
                // wins.
                if (response != null && response.Entries.Count > 0)
                {
                    // Return first match
                    return MapSearchResultToAdUser(response.Entries[0]);
                }

                return null;
            }
            catch (DirectoryOperationException dirEx)
            {
                // For "not found" errors, there should be no entries in the Response
                if (dirEx.Response is SearchResponse searchResponse && searchResponse.Entries.Count == 0)
                {
                    // A DirectoryOperationException whose SearchResponse holds no entries counts
                    // as a missing user and is answered with null, not an error.
                    return null;
                }
                // Wraps every other directory error. The general catch below does not catch this
                // new exception, because sibling catch clauses never catch each other's throws.
                throw new Exception($"LDAP operation failed while getting user by username: {username}", dirEx);
            }
            catch (Exception ex)
            {
                // Reached for every non-directory failure, including cancellation and connection
                // errors.
                throw new Exception($"Failed to get user by username: {username}", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        public async Task<AdGroup> GetGroupByIdAsync(string groupId, CancellationToken cancellationToken = default)
        {
            LdapConnection connection = null;
            try
            {
                connection = _connectionManager.GetConnection(_options);

                // Uses the same GUID-to-escaped-bytes conversion as the user lookup, but searches
                // under GroupBaseDn with the group attribute set.
                var filter = $"(objectGUID={ConvertGuidToLdapFilter(groupId)})";
                var searchRequest = new SearchRequest(
                    _options.GroupBaseDn,
                    filter,
                    SearchScope.Subtree,
                    Array.Empty<string>());

                AddGroupAttributes(searchRequest);
                SetSearchRequestOptions(searchRequest);

                var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                if (response?.Entries.Count > 0)
                {
                    return MapSearchResultToAdGroup(response.Entries[0]);
                }

                return null;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get group by ID: {groupId}", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        public async Task<AdGroup> GetGroupByNameAsync(string groupName, CancellationToken cancellationToken = default)
        {
            LdapConnection connection = null;
            try
            {
                connection = _connectionManager.GetConnection(_options);

                // The name is escaped before it is ANDed with GroupFilter: a name of Sales (EU)
                // becomes cn=Sales \28EU\29, so its parentheses cannot close the filter early.
                // GroupFilter is inserted as configured and has to be a complete parenthesized
                // filter.
                var filter = $"(&{_options.GroupFilter}(cn={EscapeLdapFilterValue(groupName)}))";
                var searchRequest = new SearchRequest(
                    _options.GroupBaseDn,
                    filter,
                    SearchScope.Subtree,
                    Array.Empty<string>());

                AddGroupAttributes(searchRequest);
                SetSearchRequestOptions(searchRequest);

                var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                if (response?.Entries.Count > 0)
                {
                    return MapSearchResultToAdGroup(response.Entries[0]);
                }

                return null;
            }
            catch (DirectoryOperationException dirEx)
            {
                // For "not found" errors, there should be no entries in the Response
                if (dirEx.Response is SearchResponse searchResponse && searchResponse.Entries.Count == 0)
                {
                    // As in the username lookup, a directory error whose search response has no
                    // entries counts as not found.
                    return null;
                }
                throw new Exception($"LDAP operation failed while getting group by name: {groupName}", dirEx);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to get group by name: {groupName}", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Binds with the service credentials in _options; the connection manager decides
                // what counts as success.
                return await _connectionManager.BindAsync(_options);
            }
            catch (Exception)
            {
                // Any exception during the bind is reported as a failed test and is not thrown.
                return false;
            }
        }

        public async Task<AdAttributesResponse> DiscoverAttributesAsync(CancellationToken cancellationToken = default)
        {
            var response = new AdAttributesResponse();
            LdapConnection connection = null;

            try
            {
                connection = _connectionManager.GetConnection(_options);

                // Use robust unique attribute discovery
                var userAttributes = await GetUniqueUserAttributesAsync(connection, cancellationToken);
                // Each discovered name becomes one AdAttributeInfo with the raw LDAP name as its
                // display name. IsCustom is true for names that begin with ms, ip or nis in any
                // case, so ipPhone is flagged while mail and mobile are not.
                var attributes = userAttributes.Select(name => new AdAttributeInfo
                {
                    Name = name,
                    DisplayName = name,
                    IsCustom = name.StartsWith("ms", StringComparison.OrdinalIgnoreCase) ||
                               name.StartsWith("ip", StringComparison.OrdinalIgnoreCase) ||
                               name.StartsWith("nis", StringComparison.OrdinalIgnoreCase)
                }).ToList();

                response.Attributes = attributes;
                response.Success = true;
                response.Message = $"Found {attributes.Count} unique attributes from {userAttributes.Count} raw attributes";
            }
            catch (Exception ex)
            {
                // These fields are set and then thrown away, because the method throws next;
                // callers see only the wrapped exception.
                response.Success = false;
                response.Message = $"Failed to discover attributes: {ex.Message}";
                throw new Exception($"Attribute discovery failed: {ex.Message}", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }

            // Reached only on success. The list can still be the common-attribute fallback, or
            // empty when discovery gave up early.
            return response;
        }

        public async Task<IEnumerable<AdUser>> GetUsersAsync(Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            // A null since means the full user set. attributeMappings decides which attributes are
            // requested and how each entry is mapped.
            return await GetUsersInternalAsync(null, attributeMappings, cancellationToken);
        }

        public async Task<IEnumerable<AdUser>> GetUsersAsync(DateTime since, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            // Adds a whenChanged lower bound to the same mapped read.
            return await GetUsersInternalAsync(since, attributeMappings, cancellationToken);
        }

        public async Task<AdUser> GetUserByUsernameAsync(string username, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            LdapConnection connection = null;
            try
            {
                connection = _connectionManager.GetConnection(_options);

                // Use flexible username strategy
                var filter = Utilities.UsernameStrategyHelper.GenerateUsernameFilter(username, _options.UserBaseDn);
                var searchBase = NormalizeUserBaseDN(_options.UserBaseDn);

                var searchRequest = new SearchRequest(
                    searchBase,
                    filter,
                    SearchScope.Subtree,
                    Array.Empty<string>());

                // Requests the essential attributes plus every AD attribute named in
                // attributeMappings, so the entry can be mapped through them below.
                AddUserAttributesWithMappings(searchRequest, attributeMappings);
                SetSearchRequestOptions(searchRequest);

                var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                if (response != null && response.Entries.Count > 0)
                {
                    return MapSearchResultToAdUserWithMappings(response.Entries[0], attributeMappings);
                }

                return null;
            }
            catch (Exception ex)
            {
                // This overload has no separate DirectoryOperationException handling, so a
                // not-found directory error is wrapped and thrown here instead of being returned
                // as null.
                throw new Exception($"Failed to get user by username: {username}", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        public async Task<AdUser> AuthenticateAndGetUserAsync(string username, string password, CancellationToken cancellationToken = default)
        {
            // Delegates with no mappings, which selects the fixed attribute set after a successful
            // bind.
            return await AuthenticateAndGetUserAsync(username, password, null, cancellationToken);
        }

        public async Task<AdUser> AuthenticateAndGetUserAsync(string username, string password, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken = default)
        {
            // First authenticate the user
            try
            {
                // An empty username or password returns null before any bind, so an empty password
                // never reaches the server.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    return null; // Authentication failed
                }

                // A separate option set for this one bind. It copies server, port, SSL, base DN
                // and connection timeout from the service settings, so the caller's credentials
                // are checked against the same endpoint.
                var authOptions = new LdapConnectionOptions
                {
                    Server = _options.Server,
                    Port = _options.Port,
                    UseSsl = _options.UseSsl,
                    Username = username,
                    Password = password,
                    UserBaseDn = _options.UserBaseDn,
                    ConnectionTimeoutSeconds = _options.ConnectionTimeoutSeconds,
                    UseConnectionPooling = false // Don't pool auth connections
                };

                // A false result and a thrown exception are handled differently: false gives null,
                // while an exception is wrapped and rethrown.
                var isAuthenticated = await _connectionManager.BindAsync(authOptions);
                if (!isAuthenticated)
                {
                    return null; // Authentication failed
                }

                // Authentication successful, now get user details
                if (attributeMappings != null && attributeMappings.Count > 0)
                {
                    // The profile is read through the service connection, not with the user's
                    // credentials. A non-empty mapping set selects the mapped read, and a null or
                    // empty one selects the fixed attribute set.
                    return await GetUserByUsernameAsync(username, attributeMappings, cancellationToken);
                }
                return await GetUserByUsernameAsync(username, cancellationToken);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to authenticate user: {username}", ex);
            }
        }

        private async Task<IEnumerable<AdUser>> GetUsersInternalAsync(DateTime? since, CancellationToken cancellationToken)
        {
            // Passes null mappings, which selects the fixed attribute set and
            // MapSearchResultToAdUser.
            return await GetUsersInternalAsync(since, null, cancellationToken);
        }

        private async Task<IEnumerable<AdUser>> GetUsersInternalAsync(DateTime? since, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken)
        {
            var users = new List<AdUser>();
            LdapConnection connection = null;

            try
            {
                connection = _connectionManager.GetConnection(_options);

                // With since set, this yields (&UserFilter(whenChanged>=timestamp)); otherwise it
                // yields UserFilter alone.
                var filter = BuildOptimizedUserFilter(since);

                // Use paged search if enabled to handle large result sets
                if (_options.EnablePagedSearch)
                {
                    // The paged path uses UserBaseDn and makes the same choice of attributes. The
                    // one borrowed connection serves every page.
                    var pagedUsers = await ExecutePagedUserSearchAsync(connection, filter, attributeMappings, cancellationToken);
                    users.AddRange(pagedUsers);
                }
                else
                {
                    // Single search request
                    var searchRequest = new SearchRequest(
                        _options.UserBaseDn,
                        filter,
                        SearchScope.Subtree,
                        Array.Empty<string>());

                    // Apply selective attribute filtering for performance
                    if (attributeMappings != null && attributeMappings.Count > 0)
                    {
                        AddUserAttributesWithMappings(searchRequest, attributeMappings);
                    }
                    else
                    {
                        AddUserAttributes(searchRequest);
                    }
                    // A positive configured SizeLimit caps how many entries this single request
                    // can return.
                    SetSearchRequestOptions(searchRequest);

                    var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                    if (response != null)
                    {
                        foreach (SearchResultEntry entry in response.Entries)
                        {
                            try
                            {
                                AdUser user;
                                if (attributeMappings != null && attributeMappings.Count > 0)
                                {
                                    user = MapSearchResultToAdUserWithMappings(entry, attributeMappings);
                                }
                                else
                                {
                                    user = MapSearchResultToAdUser(entry);
                                }
                                users.Add(user);
                            }
                            catch (Exception ex)
                            {
                                // Log warning but continue processing other entries
                                System.Diagnostics.Debug.WriteLine($"Warning: Failed to map user entry {entry.DistinguishedName}: {ex.Message}");
                                // One bad entry, such as an objectGUID that is not sixteen bytes,
                                // is written to the debug output and skipped, so the list can be
                                // shorter than the server's entry count.
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures of the connection, the filter or the search itself are wrapped here;
                // per-entry mapping failures never reach this point.
                throw new Exception("Failed to get users from LDAP", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }

            // Entries stay in server order, with no sorting and no de-duplication.
            return users;
        }

        private async Task<IEnumerable<AdGroup>> GetGroupsInternalAsync(DateTime? since, CancellationToken cancellationToken)
        {
            var groups = new List<AdGroup>();
            LdapConnection connection = null;

            try
            {
                connection = _connectionManager.GetConnection(_options);

                // With since set, this yields (&GroupFilter(whenChanged>=timestamp)); otherwise it
                // yields GroupFilter alone.
                var filter = BuildOptimizedGroupFilter(since);

                // Use paged search if enabled to handle large result sets
                if (_options.EnablePagedSearch)
                {
                    // All pages share the one connection borrowed above.
                    var pagedGroups = await ExecutePagedGroupSearchAsync(connection, filter, cancellationToken);
                    groups.AddRange(pagedGroups);
                }
                else
                {
                    // Single search request
                    var searchRequest = new SearchRequest(
                        _options.GroupBaseDn,
                        filter,
                        SearchScope.Subtree,
                        Array.Empty<string>());

                    // Groups always use the fixed attribute set; this class offers no mapping
                    // variant for groups.
                    AddGroupAttributes(searchRequest);
                    SetSearchRequestOptions(searchRequest);

                    var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                    if (response != null)
                    {
                        foreach (SearchResultEntry entry in response.Entries)
                        {
                            try
                            {
                                var group = MapSearchResultToAdGroup(entry);
                                groups.Add(group);
                            }
                            catch (Exception ex)
                            {
                                // Log warning but continue processing other entries
                                System.Diagnostics.Debug.WriteLine($"Warning: Failed to map group entry {entry.DistinguishedName}: {ex.Message}");
                                // A group that fails to map, for example through a malformed GUID,
                                // is logged and left out.
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the per-entry loop are wrapped here.
                throw new Exception("Failed to get groups from LDAP", ex);
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }

            return groups;
        }

        private async Task<List<AdUser>> ExecutePagedUserSearchAsync(LdapConnection connection, string filter, CancellationToken cancellationToken)
        {
            // Null mappings select the fixed user attribute set.
            return await ExecutePagedUserSearchAsync(connection, filter, null, cancellationToken);
        }

        private async Task<List<AdUser>> ExecutePagedUserSearchAsync(LdapConnection connection, string filter, Dictionary<string, string> attributeMappings, CancellationToken cancellationToken)
        {
            var users = new List<AdUser>();

            var pagedRequest = new SearchRequest(
                _options.UserBaseDn,
                filter,
                SearchScope.Subtree,
                Array.Empty<string>());

            // Apply selective attribute filtering for performance
            if (attributeMappings != null && attributeMappings.Count > 0)
            {
                AddUserAttributesWithMappings(pagedRequest, attributeMappings);
            }
            else
            {
                AddUserAttributes(pagedRequest);
            }
            SetSearchRequestOptions(pagedRequest);

            // Configure paging
            var pageControl = new PageResultRequestControl(_options.PageSize);
            // The control stays inside the request, so setting its Cookie below changes what the
            // next send of this same request carries. PageSize is the number of entries asked for
            // on each page.
            pagedRequest.Controls.Add(pageControl);

            int totalProcessed = 0;
            SearchResponse response;

            do
            {
                // Checked before each page, so cancellation stops the loop between pages; a page
                // already being fetched runs to completion.
                cancellationToken.ThrowIfCancellationRequested();

                // The same request object is sent again for each page; only the cookie in its
                // paging control changes.
                response = await ExecuteSearchAsync(connection, pagedRequest, cancellationToken);

                if (response?.Entries != null)
                {
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        AdUser user;
                        try
                        {
                            if (attributeMappings != null && attributeMappings.Count > 0)
                            {
                                user = MapSearchResultToAdUserWithMappings(entry, attributeMappings);
                            }
                            else
                            {
                                user = MapSearchResultToAdUser(entry);
                            }
                            totalProcessed++;
                        }
                        catch (Exception ex)
                        {
                            // Log warning but continue processing other entries
                            System.Diagnostics.Debug.WriteLine($"Warning: Failed to map user entry {entry.DistinguishedName}: {ex.Message}");
                            continue;
                        }

                        if (user != null)
                        {
                            users.Add(user);
                        }
                    }
                }

                // Get the paging response control
                var pageResponse = response?.Controls?.OfType<PageResultResponseControl>().FirstOrDefault();
                // A missing control or an empty cookie marks the last page. For example, a
                // PageSize of 500 over 1,200 entries gives pages of 500, 500 and 200, and the
                // third response carries an empty cookie.
                if (pageResponse?.Cookie != null && pageResponse.Cookie.Length > 0)
                {
                    pageControl.Cookie = pageResponse.Cookie;
                }
                else
                {
                    // Leaves the loop right away, so the while condition is only checked after a
                    // page that returned a cookie.
                    break; // No more pages
                }

            } while (response != null);

            return users;
        }

        private async Task<List<AdGroup>> ExecutePagedGroupSearchAsync(LdapConnection connection, string filter, CancellationToken cancellationToken)
        {
            var groups = new List<AdGroup>();

            var pagedRequest = new SearchRequest(
                _options.GroupBaseDn,
                filter,
                SearchScope.Subtree,
                Array.Empty<string>());

            AddGroupAttributes(pagedRequest);
            SetSearchRequestOptions(pagedRequest);

            // Configure paging
            var pageControl = new PageResultRequestControl(_options.PageSize);
            pagedRequest.Controls.Add(pageControl);

            int totalProcessed = 0;
            SearchResponse response;

            do
            {
                // Stops between pages on cancellation, as in the user loop.
                cancellationToken.ThrowIfCancellationRequested();

                response = await ExecuteSearchAsync(connection, pagedRequest, cancellationToken);

                if (response?.Entries != null)
                {
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        AdGroup group;
                        try
                        {
                            // A group that fails to map is logged and skipped; the remaining pages
                            // are still read.
                            group = MapSearchResultToAdGroup(entry);
                            totalProcessed++;
                        }
                        catch (Exception ex)
                        {
                            // Log warning but continue processing other entries
                            System.Diagnostics.Debug.WriteLine($"Warning: Failed to map group entry {entry.DistinguishedName}: {ex.Message}");
                            continue;
                        }

                        if (group != null)
                        {
                            groups.Add(group);
                        }
                    }
                }

                // Get the paging response control
                var pageResponse = response?.Controls?.OfType<PageResultResponseControl>().FirstOrDefault();
                // The same cookie rule as the user loop decides whether another page is requested.
                if (pageResponse?.Cookie != null && pageResponse.Cookie.Length > 0)
                {
                    pageControl.Cookie = pageResponse.Cookie;
                }
                else
                {
                    break; // No more pages
                }

            } while (response != null);

            return groups;
        }

        private string BuildOptimizedUserFilter(DateTime? since)
        {
            // UserFilter is used as configured. It must be a complete parenthesized filter,
            // because it is placed inside an AND when since is given.
            var baseFilter = _options.UserFilter;

            if (since.HasValue)
            {
                // Optimize timestamp filtering with proper LDAP generalized time format
                var ldapTimestamp = since.Value.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z");
                // The timestamp is fourteen UTC digits from year to second followed by a literal
                // .0Z, because '.', '0' and 'Z' are not date specifiers in this format. A DateTime
                // of Unspecified kind is treated as local time by ToUniversalTime.
                return $"(&{baseFilter}(whenChanged>={ldapTimestamp}))";
            }

            // Without since, the configured filter is returned unchanged.
            return baseFilter;
        }

        private string BuildOptimizedGroupFilter(DateTime? since)
        {
            var baseFilter = _options.GroupFilter;

            if (since.HasValue)
            {
                // Optimize timestamp filtering with proper LDAP generalized time format
                var ldapTimestamp = since.Value.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z");
                // Same generalized-time bound as the user filter, applied to GroupFilter.
                return $"(&{baseFilter}(whenChanged>={ldapTimestamp}))";
            }

            // Without since, GroupFilter is returned unchanged.
            return baseFilter;
        }

        private void SetSearchRequestOptions(SearchRequest request)
        {
            // Set operation timeout
            request.TimeLimit = TimeSpan.FromSeconds(_options.OperationTimeoutSeconds);

            // Set size limit
            if (_options.SizeLimit > 0)
            {
                // Skipped when SizeLimit is zero or negative, so the request keeps its default of
                // no client-side limit.
                request.SizeLimit = _options.SizeLimit;
            }
            // Overrides the scope passed to the constructor. Every caller already passes Subtree,
            // so a base or one-level search would have to set its scope after this call.
            request.Scope = SearchScope.Subtree; // Use subtree search by default
        }

        private async Task<SearchResponse> ExecuteSearchAsync(LdapConnection connection, SearchRequest request, CancellationToken cancellationToken)
        {
            // SendRequest is synchronous, so it runs on a thread-pool thread. The token only keeps
            // the work from starting if it is already cancelled and does not stop a request in
            // flight. The result is cast with as, so a response that is not a search response
            // comes back null, which callers treat as no entries.
            try
            {
                // Run LDAP search operation in background thread to avoid blocking UI
                return await Task.Run(() => connection.SendRequest(request), cancellationToken) as SearchResponse;
            }
            catch (OperationCanceledException)
            {
                // Each catch rethrows the same exception with its stack trace intact, leaving the
                // wrapping to the callers.
                throw;
            }
            catch (DirectoryOperationException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }


        private static void AddUserAttributes(SearchRequest request)
        {
            // Cleared first so a reused request never keeps an earlier attribute list; the names
            // added below are exactly what MapSearchResultToAdUser reads.
            request.Attributes.Clear();

            // Always use explicit attributes to ensure proper data types
            // Don't use "*" wildcard as it can return inconsistent data types
            request.Attributes.AddRange(new[]
            {
                "objectGUID",
                "sAMAccountName",
                "mail",
                "givenName",
                "sn",
                "displayName",
                "department",
                "title",
                "telephoneNumber",
                "userAccountControl",
                "whenCreated", // Standard creation timestamp (string format)
                "whenChanged",  // Standard modification timestamp (string format)
                "distinguishedName", // Add DN for group mapping
                "memberOf" // Add for manual group mapping
            });
        }

        private static void AddUserAttributesWithMappings(SearchRequest request, Dictionary<string, string> attributeMappings)
        {
            // Cleared first so only the essential set and the mapped names are requested.
            request.Attributes.Clear();

            // Start with essential attributes that are always needed
            var requiredAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "objectGUID",           // Always needed for ID mapping
                "distinguishedName",    // Always needed for DN
                "userAccountControl",   // Always needed for IsEnabled
                "whenCreated",          // Always needed for timestamps
                "whenChanged",          // Always needed for timestamps
                "memberOf"              // Always needed for group mapping
            };

            // Add only the attributes specified in the mappings (AD attribute names)
            foreach (var mapping in attributeMappings)
            {
                // Empty attribute names are skipped. The set ignores case, so mappings to mail and
                // MAIL request one attribute. sAMAccountName is not in the essential set, so
                // Username is filled only when a mapping names it.
                if (!string.IsNullOrEmpty(mapping.Value))
                {
                    requiredAttributes.Add(mapping.Value); // mapping.Value is the AD attribute name
                }
            }

            // Add only the required attributes as explicit list (no wildcards)
            request.Attributes.AddRange(requiredAttributes.ToArray());
        }

        private static void AddGroupAttributes(SearchRequest request)
        {
            // member holds member DNs, which MapSearchResultToAdGroup copies into MemberIds as
            // text.
            request.Attributes.Clear();
            request.Attributes.AddRange(new[]
            {
                "objectGUID",
                "cn",
                "displayName",
                "description",
                "distinguishedName",
                "mail",
                "groupType",
                "member",
                "whenCreated", // Standard creation timestamp (string format)
                "whenChanged"  // Standard modification timestamp (string format)
            });
        }

        private static AdUser MapSearchResultToAdUser(SearchResultEntry entry)
        {
            // Absent text attributes become empty strings, and absent or unparsable timestamps
            // become null. The DN comes from the entry itself, not from the distinguishedName
            // attribute.
            var user = new AdUser
            {
                Id = GetGuidString(entry, "objectGUID"),
                Username = GetAttributeValue(entry, "sAMAccountName"),
                Email = GetAttributeValue(entry, "mail"),
                FirstName = GetAttributeValue(entry, "givenName"),
                LastName = GetAttributeValue(entry, "sn"),
                DisplayName = GetAttributeValue(entry, "displayName"),
                Department = GetAttributeValue(entry, "department"),
                Title = GetAttributeValue(entry, "title"),
                Phone = GetAttributeValue(entry, "telephoneNumber"),
                DistinguishedName = entry.DistinguishedName,
                IsEnabled = IsUserEnabled(entry),
                CreatedDate = GetDateTimeValue(entry, "whenCreated"),
                LastModified = GetDateTimeValue(entry, "whenChanged")
            };

            // Parse group memberships from memberOf attribute using optimized parsing
            if (entry.Attributes.Contains("memberOf"))
            {
                // Groups is assigned only when memberOf is present, so a user with no memberships
                // keeps whatever AdUser initializes it to.
                var memberOfAttribute = entry.Attributes["memberOf"];
                user.Groups = ParseMemberOfAttribute(memberOfAttribute);
            }

            return user;
        }

        private static AdUser MapSearchResultToAdUserWithMappings(SearchResultEntry entry, Dictionary<string, string> attributeMappings)
        {
            // ID, enabled state and timestamps always come from fixed attributes, whatever the
            // mappings say.
            var user = new AdUser
            {
                Id = GetGuidString(entry, "objectGUID"),
                DistinguishedName = entry.DistinguishedName,
                IsEnabled = IsUserEnabled(entry),
                CreatedDate = GetDateTimeValue(entry, "whenCreated"),
                LastModified = GetDateTimeValue(entry, "whenChanged")
            };

            // Map attributes according to configured mappings
            var debugBuilder = new StringBuilder();
            debugBuilder.AppendLine($"LdapReader: Mapping user '{entry.DistinguishedName}' with {attributeMappings.Count} mappings");

            foreach (var mapping in attributeMappings)
            {
                var mappingKey = mapping.Key;        // User attribute name (e.g., "MobilePhone")
                var adAttributeName = mapping.Value; // AD attribute name (e.g., "mobile")

                debugBuilder.AppendLine($"  Checking mapping: {mappingKey} <- {adAttributeName}");

                // A mapping whose attribute name is empty, or missing from the entry, leaves the
                // target property at its default.
                if (!string.IsNullOrEmpty(adAttributeName) && entry.Attributes.Contains(adAttributeName))
                {
                    // Only the first value of a multi-valued attribute is kept.
                    var attributeValue = GetAttributeValue(entry, adAttributeName);
                    debugBuilder.AppendLine($"    Found attribute '{adAttributeName}' = '{attributeValue}'");

                    // Map based on the user attribute name (what we're storing as)
                    switch (mappingKey.ToLowerInvariant())
                    {
                        // Keys are compared after ToLowerInvariant, so Email, email and EMAIL all
                        // set Email. When two mappings target the same property, the later one in
                        // dictionary order wins.
                        case "username":
                            user.Username = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to Username = '{attributeValue}'");
                            break;
                        case "email":
                            user.Email = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to Email = '{attributeValue}'");
                            break;
                        case "firstname":
                            user.FirstName = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to FirstName = '{attributeValue}'");
                            break;
                        case "lastname":
                            user.LastName = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to LastName = '{attributeValue}'");
                            break;
                        case "displayname":
                            user.DisplayName = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to DisplayName = '{attributeValue}'");
                            break;
                        case "department":
                            user.Department = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to Department = '{attributeValue}'");
                            break;
                        case "title":
                            user.Title = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to Title = '{attributeValue}'");
                            break;
                        case "phone":
                            user.Phone = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to Phone = '{attributeValue}'");
                            break;
                        // Any key other than the eight built-in names is stored in
                        // CustomAttributes under its original spelling and replaces an earlier
                        // value for the same key.
                        default:
                            // Store custom attributes
                            user.CustomAttributes[mappingKey] = attributeValue;
                            debugBuilder.AppendLine($"    Mapped to CustomAttribute[{mappingKey}] = '{attributeValue}'");
                            break;
                    }
                }
                else
                {
                    debugBuilder.AppendLine($"    Attribute '{adAttributeName}' not found in LDAP entry");
                }
            }

            // Parse group memberships from memberOf attribute using optimized parsing
            if (entry.Attributes.Contains("memberOf"))
            {
                var memberOfAttribute = entry.Attributes["memberOf"];
                user.Groups = ParseMemberOfAttribute(memberOfAttribute);
            }

            return user;
        }

        /// <summary>
        /// Parse memberOf attribute using optimized DirectoryAttribute API calls
        /// </summary>
        private static List<AdGroup> ParseMemberOfAttribute(DirectoryAttribute memberOfAttribute)
        {
            var groups = new List<AdGroup>();

            // A null or empty memberOf gives an empty list, never null.
            if (memberOfAttribute == null || memberOfAttribute.Count == 0)
                return groups;

            try
            {
                // Convert to array of strings using optimized Values property
                var groupDistinguishedNames = memberOfAttribute.GetValues(typeof(string));

                // GetValues(typeof(string)) returns every value as a string, so the loop sees one
                // DN per membership.
                foreach (var dn in groupDistinguishedNames)
                {
                    var groupDn = dn.ToString();
                    if (!string.IsNullOrEmpty(groupDn))
                    {
                        // These groups carry only a DN and a name; Id and the other fields stay
                        // unset, because memberOf holds nothing else.
                        var group = new AdGroup
                        {
                            DistinguishedName = groupDn,
                            Name = ExtractGroupNameFromDNBasic(groupDn)
                        };
                        groups.Add(group);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any conversion failure is rethrown as InvalidOperationException; in the bulk
                // loops this drops the whole user entry.
                throw new InvalidOperationException($"Failed to parse memberOf attribute: {ex.Message}", ex);
            }

            return groups;
        }

        /// <summary>
        /// Extract group name from distinguished name for basic mapping (AttributeMapper will handle detailed extraction)
        /// </summary>
        private static string ExtractGroupNameFromDNBasic(string dn)
        {
            // Null or empty input yields an empty name.
            if (string.IsNullOrEmpty(dn))
                return string.Empty;

            // Basic extraction - just get the CN part for initial group creation
            // The AttributeMapper will do more sophisticated extraction later
            if (dn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                // For CN=Sales,OU=Groups,DC=corp this splits on commas, takes CN=Sales, then
                // returns the text after the first equals sign, which is Sales.
                var parts = dn.Split(',');
                return parts[0].Split('=')[1];
            }

            // A DN that does not start with CN= is returned whole, so the group's Name then equals
            // its DN.
            return dn; // Fallback to original DN if format is unexpected
        }

        private static AdGroup MapSearchResultToAdGroup(SearchResultEntry entry)
        {
            // GroupType keeps the raw attribute text and is not decoded here.
            var group = new AdGroup
            {
                Id = GetGuidString(entry, "objectGUID"),
                Name = GetAttributeValue(entry, "cn"),
                DisplayName = GetAttributeValue(entry, "displayName"),
                Description = GetAttributeValue(entry, "description"),
                DistinguishedName = entry.DistinguishedName,
                Email = GetAttributeValue(entry, "mail"),
                GroupType = GetAttributeValue(entry, "groupType"),
                CreatedDate = GetDateTimeValue(entry, "whenCreated"),
                LastModified = GetDateTimeValue(entry, "whenChanged")
            };

            // Get member IDs
            if (entry.Attributes.Contains("member"))
            {
                // MemberIds holds member DNs as returned, not object GUIDs. A group without member
                // keeps its default MemberIds.
                group.MemberIds = entry.Attributes["member"]
                    .GetValues(typeof(string))
                    .Cast<string>()
                    .ToList();
            }

            return group;
        }

        private static string GetAttributeValue(SearchResultEntry entry, string attributeName)
        {
            // Returns the first value's ToString, or an empty string when the attribute is absent
            // or has no values. Binary values arrive as byte arrays, so GUIDs go through
            // GetGuidString.
            return entry.Attributes.Contains(attributeName) && entry.Attributes[attributeName].Count > 0
                ? entry.Attributes[attributeName][0].ToString() ?? string.Empty
                : string.Empty;
        }

        private static string GetGuidString(SearchResultEntry entry, string attributeName)
        {
            if (entry.Attributes.Contains(attributeName) && entry.Attributes[attributeName].Count > 0)
            {
                // The cast expects a binary value. Guid's byte constructor needs exactly sixteen
                // bytes and throws otherwise, which the bulk loops treat as an entry they cannot
                // map.
                var guidBytes = (byte[])entry.Attributes[attributeName][0];
                // Uses the same Guid byte order as ConvertGuidToLdapFilter, so a string produced
                // here finds the same entry again when searched.
                return new Guid(guidBytes).ToString();
            }

            // A missing GUID gives an empty Id, not an exception.
            return string.Empty;
        }

        private static DateTime? GetDateTimeValue(SearchResultEntry entry, string attributeName)
        {
            // Accepts exactly one fractional digit or none; any other shape returns null, as does
            // a missing attribute. The styles make the result's Kind Utc.
            var value = GetAttributeValue(entry, attributeName);
            // Directory timestamps are LDAP generalized time in UTC, e.g. "20240115103000.0Z".
            return !string.IsNullOrEmpty(value) && DateTime.TryParseExact(value, new[] { "yyyyMMddHHmmss.fZ", "yyyyMMddHHmmssZ" },
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result)
                ? result : (DateTime?)null;
        }

        private static bool IsUserEnabled(SearchResultEntry entry)
        {
            var userAccountControl = GetAttributeValue(entry, "userAccountControl");
            // A userAccountControl of 512 gives enabled and 514 gives disabled, because 514 & 2
            // equals 2.
            if (int.TryParse(userAccountControl, out var uac))
            {
                // ACCOUNTDISABLE flag (0x0002)
                return (uac & 0x0002) == 0;
            }

            // A missing or non-numeric userAccountControl counts as enabled.
            return true; // Default to enabled
        }

        private static string ConvertGuidToLdapFilter(string guidString)
        {
            // Each of the sixteen bytes becomes a backslash and two uppercase hex digits, 48
            // characters in all, which is the escape form a filter uses for binary values.
            if (Guid.TryParse(guidString, out var guid))
            {
                var bytes = guid.ToByteArray();
                return string.Join("", bytes.Select(b => $"\\{b:X2}"));
            }

            // A string that is not a GUID is returned unchanged and unescaped.
            return guidString;
        }

        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty input are returned as they are.
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder();
            foreach (var c in value)
            {
                // Escapes the five characters that have meaning in a filter value as a backslash
                // plus two hex digits; a*b(c) becomes a\2ab\28c\29. The backslash is escaped too,
                // so an escape sequence already in the input is not read as one.
                switch (c)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            // All other characters, including non-ASCII ones, pass through unchanged.
            return builder.ToString();
        }

        /// <summary>
        /// Normalize User base DN - uppercase DC and OU prefixes, keep values as is
        /// </summary>
        private static string NormalizeUserBaseDN(string userBaseDn)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(userBaseDn))
                return userBaseDn;

            try
            {
                // Splits on every comma and trims each part, so ou=Staff, dc=corp,dc=local becomes
                // OU=Staff,DC=corp,DC=local. Other parts, such as CN=Users, are kept as written
                // apart from trimming.
                var parts = userBaseDn.Split(',');
                var normalizedParts = new List<string>();

                foreach (var part in parts)
                {
                    var trimmedPart = part.Trim();

                    if (trimmedPart.StartsWith("dc=", StringComparison.OrdinalIgnoreCase))
                    {
                        // DC prefix in uppercase
                        var value = trimmedPart.Substring(3); // Remove "dc="
                        normalizedParts.Add($"DC={value}");
                    }
                    else if (trimmedPart.StartsWith("ou=", StringComparison.OrdinalIgnoreCase))
                    {
                        // OU prefix in uppercase
                        var value = trimmedPart.Substring(3); // Remove "ou="
                        normalizedParts.Add($"OU={value}");
                    }
                    else
                    {
                        // Keep other parts as is
                        normalizedParts.Add(trimmedPart);
                    }
                }

                return string.Join(",", normalizedParts);
            }
            catch
            {
                // If parsing fails, return original
                return userBaseDn;
            }
        }

        /// <summary>
        /// Get all unique user attributes using multi-level discovery strategy
        /// </summary>
        private async Task<List<string>> GetUniqueUserAttributesAsync(LdapConnection connection, CancellationToken cancellationToken)
        {
            // Ignores case, so an attribute that different entries report in different cases is
            // kept once.
            var attributeSet = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Level 1: Try comprehensive OR filter for multiple user types
                var orFilters = new[]
                {
                "(&(objectClass=user)(objectCategory=person))",  // Real users
                "(objectClass=user)",                            // Any user class
                "(objectCategory=person)",                        // Person objects
                "(sAMAccountName=*)",                            // Has SAM account
                "(cn=*)"                                         // Has CN
            };

                // ORs the five filters so one request can sample up to ten entries of any of these
                // kinds.
                var combinedFilter = "(|" + string.Join("", orFilters) + ")";

                try
                {
                    var searchRequest = new SearchRequest(
                        _options.UserBaseDn,
                        combinedFilter,
                        SearchScope.Subtree,
                        Array.Empty<string>());

                    // Configure search to return all attributes
                    searchRequest.Attributes.Add("*");
                    searchRequest.SizeLimit = 10; // Sample multiple results for better attribute discovery

                    var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                    if (response != null && response.Entries.Count > 0)
                    {
                        foreach (SearchResultEntry entry in response.Entries)
                        {
                            // Collects the names of attributes present on each sampled entry. The
                            // * selector returns user attributes but not operational ones.
                            foreach (string attributeName in entry.Attributes.AttributeNames)
                            {
                                attributeSet.Add(attributeName);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Level 1 failed, try individual filters
                    foreach (var filter in orFilters)
                    {
                        // Reached when the combined request throws, including on cancellation.
                        // Each filter is then tried alone with a size limit of one, stopping at
                        // the first filter that yields any names.
                        try
                        {
                            var searchRequest = new SearchRequest(
                                _options.UserBaseDn,
                                filter,
                                SearchScope.Subtree,
                                Array.Empty<string>());

                            searchRequest.Attributes.Add("*");
                            searchRequest.SizeLimit = 1;

                            var response = await ExecuteSearchAsync(connection, searchRequest, cancellationToken);
                            if (response != null && response.Entries.Count > 0)
                            {
                                foreach (SearchResultEntry entry in response.Entries)
                                {
                                    foreach (string attributeName in entry.Attributes.AttributeNames)
                                    {
                                        attributeSet.Add(attributeName);
                                    }
                                }

                                // If we found attributes, break (no need to try more filters)
                                if (attributeSet.Count > 0)
                                    break;
                            }
                        }
                        catch (Exception innerEx)
                        {
                            // Continue to next filter
                            System.Diagnostics.Debug.WriteLine($"Error while fetching attributes{innerEx}");
                            // A failing single filter is logged and the next one is tried.
                            continue;
                        }
                    }
                }

                // Level 3: Try schema query for comprehensive attribute list
                if (attributeSet.Count == 0)
                {
                    // Runs only when neither sampling step found anything. The schema DN is built
                    // from the part of UserBaseDn that starts at the first uppercase DC=; if there
                    // is none, IndexOf returns -1, Substring throws, and the catch below lets
                    // discovery go on.
                    try
                    {
                        // Build schema DN from domain name (basic construction)
                        var schemaDn = $"CN=Schema,CN=Configuration,{_options.UserBaseDn.Substring(_options.UserBaseDn.IndexOf("DC="))}";
                        var schemaRequest = new SearchRequest(
                            schemaDn,
                            "(objectClass=attributeSchema)",
                            SearchScope.Subtree,
                            Array.Empty<string>());

                        schemaRequest.Attributes.Add("lDAPDisplayName");
                        schemaRequest.SizeLimit = 50; // Limit schema attributes

                        // Only lDAPDisplayName is read from each schema entry, and at most fifty
                        // entries are asked for.
                        var schemaResponse = await ExecuteSearchAsync(connection, schemaRequest, cancellationToken);
                        if (schemaResponse != null && schemaResponse.Entries.Count > 0)
                        {
                            foreach (SearchResultEntry entry in schemaResponse.Entries)
                            {
                                var ldapDisplayName = GetAttributeValue(entry, "lDAPDisplayName");
                                if (!string.IsNullOrEmpty(ldapDisplayName))
                                {
                                    attributeSet.Add(ldapDisplayName);
                                }
                            }
                        }
                    }
                    catch (Exception schemaEx)
                    {
                        // Schema query failed, this is optional so continue
                        System.Diagnostics.Debug.WriteLine($"Warning: Schema query fail: {schemaEx.Message}");
                    }
                }
            }
            catch (Exception)
            {
                // Handle "no such object" errors gracefully
                return new List<string>();
            }

            // Final fallback: Return common attributes if nothing was found
            if (attributeSet.Count == 0)
            {
                // When nothing was found at all, this fixed list of common names is returned. The
                // outer catch above returns an empty list instead and never reaches this fallback.
                var commonAttributes = new[]
                {
                "sAMAccountName", "mail", "givenName", "sn", "displayName", "cn",
                "distinguishedName", "objectGUID", "objectSid", "userPrincipalName",
                "memberOf", "department", "title", "company", "manager",
                "telephoneNumber", "mobile", "pager", "facsimileTelephoneNumber",
                "streetAddress", "l", "st", "postalCode", "co", "c",
                "description", "comment", "userAccountControl", "accountExpires",
                "pwdLastSet", "lastLogon", "lastLogonTimestamp", "logonCount",
                "badPwdCount", "lockoutTime", "whenCreated", "whenChanged"
            };

                foreach (var attr in commonAttributes)
                {
                    attributeSet.Add(attr);
                }
            }

            // Sorted with the default string comparer before it is returned.
            return attributeSet.OrderBy(a => a).ToList();
        }

        private string GetBaseDnOfAd()
        {
            LdapConnection connection = null;
            try
            {
                // The constructor calls this while a base DN is still empty; it uses only the
                // current connection settings.
                connection = _connectionManager.GetConnection(_options);

                // An empty base with base scope reads the root DSE, whose defaultNamingContext
                // names the domain's top entry.
                var searchRequest = new SearchRequest(
                    "",  // Root DSE
                    "(objectClass=*)",
                    SearchScope.Base,
                    new[] { "defaultNamingContext" });

                string baseDnOfAd = string.Empty;
                // Runs synchronously on the calling thread, with no time limit set on the request.
                var response = (SearchResponse)connection.SendRequest(searchRequest);

                if (response != null && response.Entries.Count > 0)
                {
                    // Only the first value is used. A missing attribute throws here, and the catch
                    // turns that into an empty string.
                    baseDnOfAd = response.Entries[0].Attributes["defaultNamingContext"][0].ToString();
                }

                return baseDnOfAd;
            }
            catch
            {
                // Every failure gives an empty string, so callers cannot tell a failed lookup from
                // an empty naming context.
                return string.Empty;
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        private List<string> GetOusOfAd()
        {
            LdapConnection connection = null;
            try
            {
                // This connection stays borrowed while GetBaseDnOfAd takes and returns a second
                // one, so two connections are in use at once.
                connection = _connectionManager.GetConnection(_options);

                string baseDnOfAd = GetBaseDnOfAd();

                // Search for Organization Units
                var searchRequest = new SearchRequest(
                    baseDnOfAd,
                    "(objectClass=organizationalUnit)",
                    SearchScope.Subtree,
                    new[] { "distinguishedName" });

                var ous = new List<string>();
                // A subtree search from the domain root with no size limit and no paging, so the
                // server's own result limits apply.
                var response = (SearchResponse)connection.SendRequest(searchRequest);

                foreach (SearchResultEntry entry in response.Entries)
                {
                    // The null-conditional skips an entry without distinguishedName; only the
                    // first value is added.
                    if (entry.Attributes["distinguishedName"]?.Count > 0)
                    {
                        ous.Add(entry.Attributes["distinguishedName"][0].ToString());
                    }
                }

                return ous;
            }
            catch (DirectoryOperationException)
            {
                // Both catches rethrow unchanged; nothing is wrapped, unlike in the public
                // lookups.
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (connection != null)
                {
                    _connectionManager.ReturnConnection(connection, _options);
                }
            }
        }

        public Task<string> GetBaseDnOfAdAsync()
        {
            // The lookup runs synchronously before the task is made, so the caller is blocked
            // until it finishes and then receives a completed task.
            return Task.FromResult(GetBaseDnOfAd());
        }

        public Task<List<string>> GetOusOfAdAsync()
        {
            // Same synchronous pattern: an exception from GetOusOfAd is thrown directly from this
            // method, not through the returned task.
            return Task.FromResult(GetOusOfAd());
        }

        public void Dispose()
        {
            // A second call returns here without touching the manager again.
            if (_disposed)
                return;

            _disposed = true;
            // Disposes the connection manager whether it was injected or created here, so a
            // manager passed in is disposed along with this reader.
            _connectionManager?.Dispose();
        }
    }
}
