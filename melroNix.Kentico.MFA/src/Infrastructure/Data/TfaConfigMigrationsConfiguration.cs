/*
 * Configures Entity Framework 6 migrations for TfaConfigDbContext. The migrations configuration
 * turns on automatic migrations under a fixed context key. For SQL Server connections it also
 * supplies a history context, which puts the migration history table in the schema that
 * TfaConfigDbContext reports.
 */
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.History;

namespace melroNix.Kentico.MFA.Infrastructure.Data
{
	internal sealed class TfaConfigMigrationHistoryContext : HistoryContext
	{
		private readonly string _historyTableName;

		private readonly string _historySchema;

		public TfaConfigMigrationHistoryContext(DbConnection dbConnection, string defaultSchema, string historyTableName, string historySchema = null)
			: base(dbConnection, defaultSchema)
		{
			// A blank table name falls back to __MigrationHistory. A blank history schema falls
			// back to the default schema, then to dbo.
			_historyTableName = (string.IsNullOrWhiteSpace(historyTableName) ? "__MigrationHistory" : historyTableName);
			_historySchema = ((!string.IsNullOrWhiteSpace(historySchema)) ? historySchema : (defaultSchema ?? "dbo"));
		}

		protected override void OnModelCreating(DbModelBuilder modelBuilder)
		{
			modelBuilder.Entity<HistoryRow>().ToTable(_historyTableName, _historySchema);
			base.OnModelCreating(modelBuilder);
		}
	}

	internal sealed class TfaConfigMigrationsConfiguration : DbMigrationsConfiguration<TfaConfigDbContext>
	{
		public TfaConfigMigrationsConfiguration()
		{
			// Schema changes are applied without explicit migration classes, and changes that drop
			// columns or tables are allowed to go ahead.
			base.AutomaticMigrationsEnabled = true;
			base.AutomaticMigrationDataLossAllowed = true;
			// History rows are tagged with this key, which keeps this context's history apart from
			// other contexts that use the same table.
			base.ContextKey = "melroNix.Kentico.MFA.TfaConfigDbContext";
			SetHistoryContextFactory("System.Data.SqlClient", delegate(DbConnection conn, string _)
			{
				// A short-lived context on the same connection string is opened only to read its
				// current schema, and it is disposed before the history context is returned.
				using (TfaConfigDbContext context = new TfaConfigDbContext(conn.ConnectionString))
				{
					string currentSchema = context.GetCurrentSchema();
					return new TfaConfigMigrationHistoryContext(conn, currentSchema, "__MigrationHistory", currentSchema);
				}
			});
		}
	}
}
