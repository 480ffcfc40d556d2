/*
 * Exercises the directory sync library end to end over LDAP against one shared directory. Each
 * test builds a fresh container with Services, which registers the library for AppUser with the
 * service account and turns on deletion of missing users and groups. The tests then drive
 * AdService, IAdReader, LdapConnectionManager and AdSyncService through it. Anything a test
 * creates gets a random suffix from Unique, so runs do not collide over the shared entries. Tests
 * that read changes since a moment first wait just over a second and only then take UtcNow, so
 * that earlier writes fall before that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AdSync.Net.Configuration;
using AdSync.Net.Extensions;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;
using AdSync.Net.Providers;
using AdSync.Net.Services;
using AdSync.Net.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AdSync.Tests
{
    /// <summary>
    /// Runs against the Active Directory stand-in (stubs/ActiveDirectory) on 127.0.0.1:$LDAP_PORT,
    /// which scripts/test starts. The tests share its data, so they run one after another.
    /// </summary>
    public class AdSyncTests
    {
        /// <summary>
        /// Full DN of the account every container binds with. The create, update, reset and delete
        /// tests only pass if this account may write to the directory.
        /// </summary>
        private const string BindUser = "CN=AdSync Service,OU=Service Accounts,DC=example,DC=local";
        private const string BindPassword = "Svc-Pa55word!";
        /// <summary>
        /// Seeded accounts the tests expect to exist before they run. The delta tests rewrite
        /// jdoe's department and asmith's title, so those values differ from run to run.
        /// </summary>
        private const string SeedUser = "jdoe";
        private const string SeedPassword = "Passw0rd!";
        private const string OtherSeedUser = "asmith";

        /// <summary>
        /// Builds a new provider for every test, so nothing is shared between tests except the
        /// directory itself. With DeleteMissingUsers and DeleteMissingGroups on, a full SyncAsync
        /// removes store entries that are no longer in the directory, which the third stage of
        /// SyncAddsUpdatesAndDeletesAppUsers counts on. The user and group stores the sync tests
        /// resolve come from these two registrations.
        /// </summary>
        private static ServiceProvider Services()
        {
            var services = new ServiceCollection();
            services.AddAdSync<AppUser>(options =>
            {
                options.Connection.Ldap = Ldap(BindUser, BindPassword);
                options.Sync.DeleteMissingUsers = true;
                options.Sync.DeleteMissingGroups = true;
            });
            services.AddAdSyncDefaults<AppUser>();
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// The port comes from LDAP_PORT, or 10389 when it is unset. A non-numeric value makes
        /// int.Parse throw, so every test fails before it connects.
        /// </summary>
        private static LdapConnectionOptions Ldap(string username, string password) => new LdapConnectionOptions
        {
            Server = "127.0.0.1",
            Port = int.Parse(Environment.GetEnvironmentVariable("LDAP_PORT") ?? "10389"),
            Username = username,
            Password = password
        };

        /// <summary>
        /// Appends the first six hex digits of a new GUID's "N" form, so "user" becomes something
        /// like "user3f9a1c". That gives 16^6, about 16.7 million, possible suffixes, so a leftover
        /// entry from an aborted run is unlikely to clash.
        /// </summary>
        private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

        [Fact]
        public async Task ConnectsAndDiscoversTheDirectory()
        {
            using var services = Services();
            var ad = services.GetRequiredService<AdService>();
            var reader = services.GetRequiredService<IAdReader>();

            // Both the read bind and the write bind must succeed. The base DN is compared without
            // case because the directory may return it in different casing.
            Assert.True(await ad.TestConnectionAsync());
            Assert.True(await ad.TestWriteConnectionAsync());
            Assert.Contains((await ad.DiscoverAttributesAsync()).Attributes, a => a.Name == "sAMAccountName");
            Assert.Equal("DC=example,DC=local", await reader.GetBaseDnOfAdAsync(), ignoreCase: true);
            Assert.NotEmpty(await reader.GetOusOfAdAsync());
        }

        /// <summary>
        /// The UPN form and the DOMAIN\name form must both resolve to the same sAMAccountName. A
        /// wrong password must give null rather than an exception.
        /// </summary>
        [Theory]
        [InlineData(SeedUser, SeedPassword, true)]
        [InlineData(SeedUser + "@example.local", SeedPassword, true)]
        [InlineData("EXAMPLE\\" + SeedUser, SeedPassword, true)]
        [InlineData(SeedUser, "wrong", false)]
        public async Task SignsInUnderEachNameFormAndRefusesAWrongPassword(string login, string password, bool accepted)
        {
            using var services = Services();
            var user = await services.GetRequiredService<IAdReader>().AuthenticateAndGetUserAsync(login, password, AttributeMappingHelper.GetMappings());

            Assert.Equal(accepted, user != null);
            if (accepted)
            {
                Assert.Equal(SeedUser, user.Username);
                // CreatedDate must be filled from the entry itself, not left empty by the mapping.
                Assert.NotNull(user.CreatedDate);
            }
        }

        [Fact]
        public async Task BindsOnlyWithAPasswordAndPoolsEachAccountApart()
        {
            using var manager = new LdapConnectionManager();
            var service = Ldap(BindUser, BindPassword);

            // An LDAP simple bind with an empty password counts as unauthenticated and servers may
            // accept it. BindAsync must therefore refuse it, or a blank password would pass as a
            // valid sign-in.
            Assert.False(await manager.BindAsync(Ldap(SeedUser, "")));
            // Borrows the service account's connection and returns it under the same options, so
            // the pool now holds a bound connection for that account.
            manager.ReturnConnection(manager.GetConnection(service), service);
            // With that pooled connection available, a request for another account with a wrong
            // password must still throw. This shows that pooled connections are kept per account
            // and are not handed to a different login.
            Assert.ThrowsAny<Exception>(() => manager.GetConnection(Ldap(SeedUser, "wrong")));
        }

        [Fact]
        public async Task CreatesUpdatesDisablesResetsGroupsAndDeletesAUser()
        {
            using var services = Services();
            var ad = services.GetRequiredService<AdService>();
            var reader = services.GetRequiredService<IAdReader>();
            var name = Unique("user");

            var user = await ad.CreateUserAsync(new AdUser { Username = name, FirstName = "New", LastName = "User", DisplayName = "New User" }, "First#Pass1");
            user.Title = "Tester";
            await ad.UpdateUserAsync(user);
            var read = await ad.GetUserByIdAsync(user.Id);
            Assert.Equal(name, read.Username);
            Assert.Equal("Tester", read.Title);
            Assert.True(read.IsEnabled);
            // Maps model property names to LDAP attributes. "Flags" is not a property of AdUser,
            // so its value is expected in CustomAttributes under that key.
            var flags = new Dictionary<string, string> { { "Username", "sAMAccountName" }, { "Flags", "userAccountControl" } };
            // Enabling an account that is already enabled must still report success.
            Assert.True(await ad.SetUserEnabledAsync((await ad.GetUserByUsernameAsync("svc-adsync")).Id, true));
            // The raw userAccountControl value is read through the custom Flags key, because
            // IsEnabled alone cannot show whether the other bits of that word were kept.
            Assert.Equal("66048", (await ad.GetUserByUsernameAsync("svc-adsync", flags)).CustomAttributes["Flags"]);

            // Disables and then re-enables the account, so the password checks below run against
            // an enabled account.
            Assert.True(await ad.SetUserEnabledAsync(user.Id, false));
            Assert.False((await ad.GetUserByUsernameAsync(name)).IsEnabled);
            Assert.True(await ad.SetUserEnabledAsync(user.Id, true));
            Assert.True(await ad.ResetUserPasswordAsync(user.Id, "Second#Pass2", mustChangePassword: false));
            // After a reset with mustChangePassword false, the old password is refused and the new
            // one signs in straight away.
            Assert.Null(await reader.AuthenticateAndGetUserAsync(name, "First#Pass1"));
            Assert.NotNull(await reader.AuthenticateAndGetUserAsync(name, "Second#Pass2"));

            var group = await ad.GetGroupByNameAsync("Sales");
            Assert.True(await ad.AddUserToGroupAsync(user.Id, group.Id));
            // A group's MemberIds holds member DNs. The comparison ignores case because the
            // directory may store the DN in different casing than the create call returned.
            Assert.Contains(user.DistinguishedName, (await ad.GetGroupByIdAsync(group.Id)).MemberIds, StringComparer.OrdinalIgnoreCase);
            // The user's Groups must be resolved back to names, showing that membership is visible
            // from both the group side and the user side.
            Assert.Contains((await ad.GetUserByIdAsync(user.Id)).Groups, g => g.Name == "Sales");
            Assert.True(await ad.RemoveUserFromGroupAsync(user.Id, group.Id));
            Assert.DoesNotContain(user.DistinguishedName, (await ad.GetGroupByIdAsync(group.Id)).MemberIds, StringComparer.OrdinalIgnoreCase);

            Assert.True(await ad.DeleteUserAsync(user.Id));
            Assert.Null(await ad.GetUserByIdAsync(user.Id));
            // Deleting an id that is already gone returns false instead of throwing.
            Assert.False(await ad.DeleteUserAsync(user.Id));
        }

        [Fact]
        public async Task CreatesUpdatesFillsAndDeletesAGroup()
        {
            using var services = Services();
            var ad = services.GetRequiredService<AdService>();
            var name = Unique("group");
            var member = await ad.GetUserByUsernameAsync(SeedUser);

            var group = await ad.CreateGroupAsync(new AdGroup { Name = name, Description = "first" });
            group.Description = "second";
            await ad.UpdateGroupAsync(group);
            Assert.Equal("second", (await ad.GetGroupByNameAsync(name)).Description);

            Assert.True(await ad.AddGroupMemberAsync(group.Id, member.Id));
            // MemberIds must hold exactly the one added DN, in DN form.
            Assert.Equal(new[] { member.DistinguishedName }, (await ad.GetGroupByIdAsync(group.Id)).MemberIds);
            Assert.True(await ad.RemoveGroupMemberAsync(group.Id, member.Id));
            Assert.Empty((await ad.GetGroupByIdAsync(group.Id)).MemberIds);

            Assert.True(await ad.DeleteGroupAsync(group.Id));
            // Looking up a deleted group by name gives null rather than an exception.
            Assert.Null(await ad.GetGroupByNameAsync(name));
        }

        [Fact]
        public async Task ReadsOnlyWhatChangedSinceADate()
        {
            using var services = Services();
            var ad = services.GetRequiredService<AdService>();
            var mappings = AttributeMappingHelper.GetMappings();
            // Waits just over a second, so that writes from earlier tests are older than since
            // even if the directory records change times only to the whole second.
            await Task.Delay(1100);
            var since = DateTime.UtcNow;

            var changed = await ad.GetUserByUsernameAsync(SeedUser, mappings);
            changed.Department = Unique("dept");
            await ad.UpdateUserAsync(changed);
            var group = await ad.GetGroupByNameAsync("Sales");
            group.Description = Unique("description");
            await ad.UpdateGroupAsync(group);

            // Only the one user changed after since may come back, even though other tests touch
            // other entries.
            Assert.Equal(new[] { SeedUser }, (await ad.GetUsersAsync(since, mappings)).Select(u => u.Username));
            Assert.Equal(new[] { "Sales" }, (await ad.GetGroupsAsync(since)).Select(g => g.Name));
            // A read without a date still returns untouched users, so the date filter applies only
            // to the delta overloads.
            Assert.Contains(OtherSeedUser, (await ad.GetUsersAsync(mappings)).Select(u => u.Username));
        }

        [Fact]
        public async Task SyncAddsUpdatesAndDeletesAppUsers()
        {
            using var services = Services();
            var ad = services.GetRequiredService<AdService>();
            var sync = services.GetRequiredService<AdSyncService<AppUser>>();
            var store = services.GetRequiredService<IUserStore<AppUser>>();
            var mappings = AttributeMappingHelper.GetMappings();
            // Counts directory users with the same mappings the sync uses, so the two numbers
            // compare like for like.
            var directoryUsers = (await ad.GetUsersAsync(mappings)).Count();

            var full = await sync.SyncAsync(mappings);
            Assert.True(full.IsSuccess, string.Join("; ", full.Errors));
            // Every directory user counts as added, which assumes the store starts empty in the
            // new container.
            Assert.Equal(directoryUsers, full.UsersAdded);
            Assert.Equal(directoryUsers, (await store.GetAllUsersAsync()).Count());
            Assert.True(full.GroupsAdded > 0);

            await Task.Delay(1100);
            var since = DateTime.UtcNow;
            var user = await ad.CreateUserAsync(new AdUser { Username = Unique("sync"), DisplayName = "Sync User" }, "Sync#Pass1");
            var changed = await ad.GetUserByUsernameAsync(OtherSeedUser, mappings);
            changed.Title = Unique("title");
            await ad.UpdateUserAsync(changed);
            var delta = await sync.DeltaSyncAsync(since, mappings);
            // The delta sees exactly one created user and one changed user. Each counts once under
            // its own kind, and both count under processed, so processed is 2.
            Assert.Equal((1, 1, 2), (delta.UsersAdded, delta.UsersUpdated, delta.UsersProcessed));
            Assert.Equal(changed.Title, (await store.GetAllUsersAsync()).Single(u => u.Username == OtherSeedUser).Title);

            await ad.DeleteUserAsync(user.Id);
            var after = await sync.SyncAsync(mappings);
            // The deleted entry is removed from the store because DeleteMissingUsers is on. A
            // second full sync adds nothing because every remaining user is already stored.
            Assert.Equal((0, 1), (after.UsersAdded, after.UsersDeleted));
            Assert.DoesNotContain(await store.GetAllUsersAsync(), u => u.Username == user.Username);
        }

        [Fact]
        public async Task SyncKeepsARenamedGroupAndUsersThatShareAName()
        {
            using var services = Services();
            var ad = services.GetRequiredService<AdService>();
            var sync = services.GetRequiredService<AdSyncService<AppUser>>();
            var groups = services.GetRequiredService<IGroupStore>();
            var store = services.GetRequiredService<IUserStore<AppUser>>();
            var mappings = AttributeMappingHelper.GetMappings();
            var sales = await ad.GetGroupByNameAsync("Sales");
            var created = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // A store record with Sales' Id but a different name and a fixed created date. If the
            // sync matched groups by name, it would treat this record as a missing group.
            var renamed = new[] { new AdGroup { Id = sales.Id, Name = "Old Sales", CreatedDate = created } };
            await groups.BulkUpsertGroupsAsync(renamed);
            // Two store users share jdoe's name, and the sync must get past the duplicate without
            // failing.
            await store.CreateUserAsync(new AppUser { Username = SeedUser });
            await store.CreateUserAsync(new AppUser { Username = SeedUser });

            var full = await sync.SyncAsync(mappings);
            // The full sync must succeed and delete no group, so the stored record was matched to
            // Sales by Id despite the other name.
            Assert.Equal((true, 0), (full.IsSuccess, full.GroupsDeleted));
            Assert.Contains(await groups.GetAllGroupsAsync(), g => g.Id == sales.Id);

            // Puts the old record back, because the full sync has just overwritten it with the
            // directory's name.
            await groups.BulkUpsertGroupsAsync(renamed);
            await Task.Delay(1100);
            var since = DateTime.UtcNow;
            var changed = await ad.GetUserByUsernameAsync(SeedUser, mappings);
            changed.Department = Unique("dept");
            await ad.UpdateUserAsync(changed);
            sales.Description = Unique("description");
            await ad.UpdateGroupAsync(sales);
            var delta = await sync.DeltaSyncAsync(since, mappings);
            Assert.True(delta.IsSuccess, string.Join("; ", delta.Errors));
            // The renamed group counts as updated, not added, in the delta as well.
            Assert.Equal((0, 1), (delta.GroupsAdded, delta.GroupsUpdated));
            // The update keeps the created date already held in the store instead of replacing it
            // with the directory's.
            Assert.Equal(created, (await groups.GetAllGroupsAsync()).Single(g => g.Id == sales.Id).CreatedDate);
        }

        /// <summary>
        /// Application user type the library is registered for. The sync tests read Username and
        /// Title back from its store.
        /// </summary>
        public class AppUser
        {
            public string Id { get; set; }
            public string AdId { get; set; }
            public string Username { get; set; }
            public string Email { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string DisplayName { get; set; }
            public string Title { get; set; }
            public bool IsActive { get; set; }
            public DateTime? LastSyncedAt { get; set; }
        }
    }
}
