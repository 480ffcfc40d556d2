/*
 * Entity Framework 6 context for the AdminSettings table. While building its model, it asks the
 * SQL Server connection for the caller's default schema through SCHEMA_NAME() and maps the table
 * into that schema, falling back to dbo.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Common;
using System.Data;

namespace melroNix.Database.Service
{
    public class DatabaseContentInitializer : DbContext
    {
        public DatabaseContentInitializer(string connectionString) : base(connectionString)
        {

        }
        public DbSet<moAdminSettings> AdminSettings { get; set; }
        /// <summary>
        /// EF6 normally caches the built model per context type, so the schema found on first use
        /// also applies to later instances.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Get the current schema dynamically
            string currentSchema = GetCurrentSchema();

            // Only set custom schema if it's not empty/null
            if (!string.IsNullOrEmpty(currentSchema))
            {
                modelBuilder.HasDefaultSchema(currentSchema);
            }

            base.OnModelCreating(modelBuilder);
        }

        public string GetCurrentSchema()
        {
            try
            {
                using (var command = Database.Connection.CreateCommand())
                {
                    command.CommandText = "SELECT SCHEMA_NAME()";
                    // The connection is opened only if it was closed and is closed again
                    // afterwards, leaving an already open connection as it was.
                    var wasClosed = command.Connection.State == ConnectionState.Closed;
                    if (wasClosed) command.Connection.Open();

                    var result = command.ExecuteScalar();

                    if (wasClosed) command.Connection.Close();

                    return result?.ToString() ?? "dbo";
                }
            }
            catch
            {
                return "dbo"; // Safe fallback
            }
        }
    }
}
