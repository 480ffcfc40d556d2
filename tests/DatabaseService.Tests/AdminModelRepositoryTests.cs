/*
 * Tests AdminModelRepository, a name-and-value settings table, over EF6 and SqlClient. Every test
 * gets a database with a new GUID in its name, so no test sees another test's rows. The rules the
 * tests pin down are these. Update inserts a setting or overwrites it, and Get returns an empty
 * string for a missing name. Prefixed settings are stored as prefix_name and read back with the
 * prefix stripped. FetchAllAdminSettings fills in defaults for anything not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using melroNix.Database.Service;
using Xunit;

namespace DatabaseService.Tests
{
    /// <summary>
    /// The settings table through EF6 and SqlClient against the SQL Server stand-in that scripts/test starts
    /// (SQLSERVER_PORT, SQLSERVER_USER, SQLSERVER_PASSWORD). Each test has a database of its own.
    /// </summary>
    public class AdminModelRepositoryTests
    {
        /// <summary>
        /// Returns the fallback only when the variable is unset. A variable set to an empty string
        /// is used as it is.
        /// </summary>
        private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

        /// <summary>
        /// The catalog name is the only part that changes between tests. Encrypt=false turns off
        /// TLS for the connection.
        /// </summary>
        private static string ConnectionString(string database) =>
            $"Data Source=127.0.0.1,{Env("SQLSERVER_PORT", "14333")};Initial Catalog={database};User ID={Env("SQLSERVER_USER", "kentico")};" +
            $"Password={Env("SQLSERVER_PASSWORD", "Kentico-Stand-In-1")};Encrypt=false";

        /// <summary>
        /// Nothing here creates the catalog, so these tests only pass if the repository creates its
        /// database on first use.
        /// </summary>
        private static AdminModelRepository NewRepository() =>
            new AdminModelRepository(ConnectionString("Settings_" + Guid.NewGuid().ToString("N")));

        [Fact]
        public void UpdateInsertsThenOverwritesAndGetReadsAMissingSettingAsEmpty()
        {
            var repository = NewRepository();

            repository.UpdateAdminSetting("AdminEmail", "first@example.com");
            // The second write must replace the row, not add a second row with the same name.
            repository.UpdateAdminSetting("AdminEmail", "second@example.com");

            Assert.Equal("second@example.com", repository.GetAdminSetting("AdminEmail"));
            // A missing setting reads as an empty string, not null.
            Assert.Equal("", repository.GetAdminSetting("NoSuchSetting"));
        }

        [Fact]
        public void PrefixedSettingsLiveUnderPrefixUnderscoreNameAndAnEmptyPrefixUsesTheBareName()
        {
            var repository = NewRepository();

            repository.UpdateAdminPrefixedSetting("Email", "idp@example.com", "idp1");
            // An empty prefix stores the bare name "Email", with no leading underscore.
            repository.UpdateAdminPrefixedSetting("Email", "bare@example.com", "");

            Assert.Equal("idp@example.com", repository.GetAdminSetting("idp1_Email"));
            Assert.Equal("idp@example.com", repository.GetAdminPrefixedSetting("Email", "idp1"));
            Assert.Equal("bare@example.com", repository.GetAdminPrefixedSetting("Email"));

            repository.RemoveAdminPrefixedSetting("Email", "idp1");
            // Removing a setting that does not exist must not throw.
            repository.RemoveAdminPrefixedSetting("Missing", "idp1");

            Assert.Equal("", repository.GetAdminPrefixedSetting("Email", "idp1"));
            // Removing idp1_Email must leave the bare Email row untouched.
            Assert.Equal("bare@example.com", repository.GetAdminSetting("Email"));
        }

        [Fact]
        public void GetAllPrefixedSettingsStripsThePrefixAndAnEmptyPrefixYieldsNothing()
        {
            var repository = NewRepository();
            repository.UpdateAdminSetting("idp1_Email", "one@example.com");
            repository.UpdateAdminSetting("idp1_Name", "One");
            repository.UpdateAdminSetting("idp2_Email", "two@example.com");
            // "idp1Email" has no underscore after the prefix, so it must not count as an idp1
            // setting.
            repository.UpdateAdminSetting("idp1Email", "no underscore");

            // Sorted by key because the repository does not promise any order.
            var settings = repository.GetAllPrefixedSettings("idp1").OrderBy(s => s.Key).ToList();

            Assert.Equal(new[] { new KeyValuePair<string, string>("Email", "one@example.com"), new KeyValuePair<string, string>("Name", "One") }, settings);
            Assert.Empty(repository.GetAllPrefixedSettings(""));
            // An empty or null prefix yields nothing, rather than every setting in the table.
            Assert.Empty(repository.GetAllPrefixedSettings(null));
        }

        [Fact]
        public void FetchAllAdminSettingsReadsStoredValuesAndFillsDefaults()
        {
            var repository = NewRepository();

            var empty = repository.FetchAllAdminSettings();
            // Each default shown here stands in for a row that is not stored. AdminEmail defaults
            // to an empty string and the license flag defaults to false.
            Assert.Equal("https://login.identity-provider.example/", empty.MelroNixHostName);
            Assert.Equal("1", empty.NumberOfIdps);
            Assert.Equal("0", empty.NumberOfSubsites);
            Assert.Equal("0", empty.OtpOverSmsRemaining);
            Assert.Equal("0", empty.OtpOverEmailRemaining);
            Assert.Equal("", empty.AdminEmail);
            Assert.False(empty.AlreadyActivatedLicense);

            repository.UpdateAdminSetting("AdminEmail", "admin@example.com");
            repository.UpdateAdminSetting("NumberOfIdps", "3");
            // The stored text "True" must come back as the boolean true.
            repository.UpdateAdminSetting("AlreadyActivatedLicense", "True");

            var stored = repository.FetchAllAdminSettings();
            Assert.Equal("admin@example.com", stored.AdminEmail);
            Assert.Equal("3", stored.NumberOfIdps);
            Assert.True(stored.AlreadyActivatedLicense);
        }

        [Fact]
        public void TheAdminIsRegisteredOnlyWithANonEmptyAdminEmail()
        {
            var repository = NewRepository();
            Assert.False(repository.IsAdminRegistered());

            repository.UpdateAdminSetting("AdminEmail", "");
            // A row that exists but holds an empty value still does not count as a registered
            // admin.
            Assert.False(repository.IsAdminRegistered());

            repository.UpdateAdminSetting("AdminEmail", "admin@example.com");
            Assert.True(repository.IsAdminRegistered());
        }

        [Fact]
        public void ClearAdminSettingsRemovesEverySetting()
        {
            var repository = NewRepository();
            repository.UpdateAdminSetting("AdminEmail", "admin@example.com");
            repository.UpdateAdminPrefixedSetting("Email", "idp@example.com", "idp1");

            // Both plain and prefixed rows must go, because the prefixed ones live in the same
            // table.
            repository.ClearAdminSettings();

            Assert.Equal("", repository.GetAdminSetting("AdminEmail"));
            Assert.Empty(repository.GetAllPrefixedSettings("idp1"));
        }
    }
}
