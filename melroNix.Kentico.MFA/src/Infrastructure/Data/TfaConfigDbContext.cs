/*
 * Entity Framework 6 context for the plugin's MFA settings and user tables, placed in the default
 * schema of the connecting database user. OnModelCreating looks up that schema through the
 * context's own connection and keys settings by site and id. ApplyMigrations runs the migrations
 * configuration against a given connection string.
 */
using melroNix.Kentico.MFA.Domain.Entities;
using System;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.SqlClient;

namespace melroNix.Kentico.MFA.Infrastructure.Data;

public sealed class TfaConfigDbContext : DbContext
{
    public TfaConfigDbContext(string connectionString)
        : base(connectionString)
    {
    }

    public DbSet<MOTFASettings> TfaSettings { get; set; }

    public DbSet<MOTFAUser> TfaUsers { get; set; }

    protected override void OnModelCreating(DbModelBuilder modelBuilder)
    {
        // EF6 normally builds the model once per context type and caches it, so the schema found
        // on first use applies to later instances.
        var schema = GetCurrentSchema();
        if (!string.IsNullOrEmpty(schema))
        {
            modelBuilder.HasDefaultSchema(schema);
        }

        base.OnModelCreating(modelBuilder);

        // Settings rows are keyed by the pair of site id and id, so the same id may repeat across
        // sites.
        modelBuilder.Entity<MOTFASettings>()
            .HasKey(c => new { c.SiteId, c.Id });

        modelBuilder.Entity<MOTFAUser>()
            .HasKey(c => c.Id);
    }

    public string GetCurrentSchema()
    {
        try
        {
            using (var command = Database.Connection.CreateCommand())
            {
                command.CommandText = "SELECT SCHEMA_NAME()";

                // A connection opened here is closed again afterwards, while one that was already
                // open is left as it was.
                if (command.Connection.State == ConnectionState.Closed)
                {
                    command.Connection.Open();

                    var schema1 = command.ExecuteScalar();

                    command.Connection.Close();

                    return schema1?.ToString() ?? "dbo";
                }

                var schema = command.ExecuteScalar();

                return schema?.ToString() ?? "dbo";
            }
        }
        catch (Exception)
        {
            // Any failure to query the schema falls back to dbo, the same value used when the
            // query returns null.
            return "dbo";
        }
    }

    internal static void ApplyMigrations(string connectionString)
    {
        using var db = new TfaConfigDbContext(connectionString);
        var migrator = new DbMigrator(new TfaConfigMigrationsConfiguration(), db);
        // Update with no target migration applies every pending migration up to the latest.
        migrator.Update();
    }
}
