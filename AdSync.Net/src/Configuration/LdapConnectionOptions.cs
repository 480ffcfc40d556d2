namespace AdSync.Net.Configuration
{
    /// <summary>
    /// An empty UserBaseDn or GroupBaseDn is filled from the directory's defaultNamingContext by the
    /// reader and the writer.
    /// </summary>
    public class LdapConnectionOptions
    {
        public string Server { get; set; }
        public int Port { get; set; } = 389;
        public bool UseSsl { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string UserBaseDn { get; set; }
        public string GroupBaseDn { get; set; }
        public string UserFilter { get; set; } = "(&(objectClass=user)(objectCategory=person))";
        public string GroupFilter { get; set; } = "(objectClass=group)";
        public bool EnablePagedSearch { get; set; } = true;
        public int PageSize { get; set; } = 500;
        /// <summary>0 asks for every entry.</summary>
        public int SizeLimit { get; set; }
        public int ConnectionTimeoutSeconds { get; set; } = 30;
        public int OperationTimeoutSeconds { get; set; } = 60;
        public bool UseConnectionPooling { get; set; } = true;
        public int MaxConnectionPoolSize { get; set; } = 10;
    }
}
