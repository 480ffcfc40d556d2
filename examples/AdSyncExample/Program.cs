/*
 * Builds a dependency-injection container from AddAdSync options and then the AppUser defaults,
 * and resolves the directory service, reader, sync service and user store from it. It first reads
 * the directory and runs a full sync. It then creates, edits and links a temporary user and group,
 * lists the changes since a captured timestamp, and runs a delta sync over them. Finally it
 * deletes both and runs a second full sync against the cleaned directory. Each step prints one
 * line, and every async call is awaited in turn, so the steps never overlap.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AdSync.Net.Extensions;
using AdSync.Net.Interfaces;
using AdSync.Net.Models;
using AdSync.Net.Services;
using AdSync.Net.Utilities;
using Microsoft.Extensions.DependencyInjection;

// Runs AdSync.Net's jobs against a directory and prints the results: connection tests, discovery,
// sign-in, reads, user and group writes, and full and delta sync into the in-memory stores.
// Usage: mono AdSyncExample.exe [SERVER PORT BIND_USER PASSWORD SIGN_IN_USER SIGN_IN_PASSWORD]
// (defaults: the Active Directory stand-in, stubs/ActiveDirectory, on 127.0.0.1:$LDAP_PORT).
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Returns the positional argument at index i when present, else the fallback; with two
        // arguments, Arg(2, x) yields x, so trailing arguments can be left off.
        string Arg(int i, string fallback) => args.Length > i ? args[i] : fallback;
        var services = new ServiceCollection();
        services.AddAdSync<AppUser>(options =>
        {
            options.Connection.Ldap.Server = Arg(0, "127.0.0.1");
            // Port comes from the second argument, else the LDAP_PORT environment variable, else
            // 10389; int.Parse throws on a non-numeric value and ends the run.
            options.Connection.Ldap.Port = int.Parse(Arg(1, Environment.GetEnvironmentVariable("LDAP_PORT") ?? "10389"));
            options.Connection.Ldap.Username = Arg(2, SeedBindUser);
            options.Connection.Ldap.Password = Arg(3, SeedBindPassword);
            // Both delete flags are on for every sync here, including the final full sync that
            // runs after the example's user and group are removed from the directory.
            options.Sync.DeleteMissingUsers = true;
            options.Sync.DeleteMissingGroups = true;
        });
        // Adds the default AppUser implementations from which the user store and sync service
        // below are resolved.
        services.AddAdSyncDefaults<AppUser>();
        // The using declaration disposes the provider, and the disposable services it created,
        // when Main returns.
        using var provider = services.BuildServiceProvider();
        var ad = provider.GetRequiredService<AdService>();
        var reader = provider.GetRequiredService<IAdReader>();
        var sync = provider.GetRequiredService<AdSyncService<AppUser>>();
        var users = provider.GetRequiredService<IUserStore<AppUser>>();
        // One mapping set is reused for reads, sign-in and both syncs, so every path maps
        // attributes the same way.
        var mappings = AttributeMappingHelper.GetMappings();

        Console.WriteLine($"read connection:  {await ad.TestConnectionAsync()}");
        Console.WriteLine($"write connection: {await ad.TestWriteConnectionAsync()}");
        var attributes = await ad.DiscoverAttributesAsync();
        // Shows only the first eight attribute names to keep the line short.
        Console.WriteLine($"attributes:       {attributes.Message}: {string.Join(", ", attributes.Attributes.Take(8).Select(a => a.Name))}, ...");
        Console.WriteLine($"base DN:          {await reader.GetBaseDnOfAdAsync()}");
        Console.WriteLine($"OUs:              {string.Join("; ", await reader.GetOusOfAdAsync())}");

        // A null user means the sign-in was refused; the next line checks that a wrong password is
        // refused as well.
        var signedIn = await reader.AuthenticateAndGetUserAsync(Arg(4, SeedUser), Arg(5, SeedUserPassword), mappings);
        Console.WriteLine($"sign-in:          {(signedIn == null ? "refused" : Describe(signedIn))}");
        Console.WriteLine($"wrong password:   {(await reader.AuthenticateAndGetUserAsync(Arg(4, SeedUser), "wrong", mappings) == null ? "refused" : "accepted")}");

        foreach (var user in await ad.GetUsersAsync(mappings)) Console.WriteLine($"user:             {Describe(user)}");
        foreach (var group in await ad.GetGroupsAsync()) Console.WriteLine($"group:            {group.Name} ({group.MemberIds.Count} members)");

        // The first full sync fills the stores from the directory before any changes are made.
        var result = await sync.SyncAsync(mappings);
        Console.WriteLine($"full sync:        {Describe(result)}; store holds {(await users.GetAllUsersAsync()).Count()} users");

        // Captured before the writes below and one second back from now, so the changed-since
        // queries and the delta sync cover the user and group created next.
        var since = DateTime.UtcNow.AddSeconds(-1);
        // The returned user supplies the Id and DistinguishedName that every later user step works
        // on.
        var created = await ad.CreateUserAsync(new AdUser { Username = "example.user", FirstName = "Example", LastName = "User", DisplayName = "Example User", Email = "example.user@example.test" }, "Example#Pass1");
        Console.WriteLine($"created user:     {created.DistinguishedName} id {created.Id}");
        // The returned object is changed and sent back whole; reading it back by username shows
        // whether Title was saved.
        created.Title = "Tester";
        await ad.UpdateUserAsync(created);
        Console.WriteLine($"updated user:     title {(await ad.GetUserByUsernameAsync("example.user", mappings))?.Title}");
        // Disables the user and reads the flag back, then re-enables it on the next line so the
        // sign-in with the reset password can follow.
        Console.WriteLine($"disabled user:    {await ad.SetUserEnabledAsync(created.Id, false)}, enabled now {(await ad.GetUserByIdAsync(created.Id)).IsEnabled}");
        await ad.SetUserEnabledAsync(created.Id, true);
        // The reset password is checked by signing in with it; this sign-in call passes no
        // mappings.
        Console.WriteLine($"password reset:   {await ad.ResetUserPasswordAsync(created.Id, "Example#Pass2", mustChangePassword: false)}, signs in with it: {await reader.AuthenticateAndGetUserAsync("example.user", "Example#Pass2") != null}");

        var createdGroup = await ad.CreateGroupAsync(new AdGroup { Name = "Example Group", Description = "made by the example" });
        Console.WriteLine($"created group:    {createdGroup.DistinguishedName} id {createdGroup.Id}");
        createdGroup.DisplayName = "Example Group (renamed display)";
        await ad.UpdateGroupAsync(createdGroup);
        Console.WriteLine($"updated group:    {(await ad.GetGroupByNameAsync("Example Group")).DisplayName}");
        // Member counts are read after the add and after the remove, so the change shows as a
        // difference of one.
        Console.WriteLine($"user to group:    {await ad.AddUserToGroupAsync(created.Id, createdGroup.Id)}, members {(await ad.GetGroupByIdAsync(createdGroup.Id)).MemberIds.Count}");
        Console.WriteLine($"user from group:  {await ad.RemoveUserFromGroupAsync(created.Id, createdGroup.Id)}, members {(await ad.GetGroupByIdAsync(createdGroup.Id)).MemberIds.Count}");
        // Repeats the membership change from the group's side, adding and then removing the same
        // user.
        Console.WriteLine($"group member add: {await ad.AddGroupMemberAsync(createdGroup.Id, created.Id)}, remove: {await ad.RemoveGroupMemberAsync(createdGroup.Id, created.Id)}");

        Console.WriteLine($"changed since:    users {string.Join(", ", (await ad.GetUsersAsync(since, mappings)).Select(u => u.Username))}; groups {string.Join(", ", (await ad.GetGroupsAsync(since)).Select(g => g.Name))}");
        // The delta sync takes the same since value, so it covers the changes listed on the line
        // before.
        Console.WriteLine($"delta sync:       {Describe(await sync.DeltaSyncAsync(since, mappings))}");

        // Deletes the group first and then the user; the last full sync then runs against a
        // directory that has neither.
        Console.WriteLine($"deleted group:    {await ad.DeleteGroupAsync(createdGroup.Id)}");
        Console.WriteLine($"deleted user:     {await ad.DeleteUserAsync(created.Id)}");
        Console.WriteLine($"full sync:        {Describe(await sync.SyncAsync(mappings))}; store holds {(await users.GetAllUsersAsync()).Count()} users");
        return 0;
    }

    // The stand-in's seed data (stubs/ActiveDirectory).
    private const string SeedBindUser = "svc-adsync";
    private const string SeedBindPassword = "Svc-Pa55word!";
    private const string SeedUser = "jdoe";
    private const string SeedUserPassword = "Passw0rd!";

    /// <summary>
    /// Builds a one-line summary of a user with CreatedDate in the u format; Groups must not be
    /// null, or Select throws.
    /// </summary>
    private static string Describe(AdUser user) =>
        $"{user.Username} <{user.Email}> {user.FirstName} {user.LastName}, {user.Title}, enabled {user.IsEnabled}, created {user.CreatedDate:u}, groups {string.Join(", ", user.Groups.Select(g => g.Name))}";

    /// <summary>
    /// Prints counts as + added, ~ updated and - deleted, followed by any errors joined by
    /// semicolons.
    /// </summary>
    private static string Describe(SyncResult result) =>
        $"success {result.IsSuccess}: users +{result.UsersAdded} ~{result.UsersUpdated} -{result.UsersDeleted}, groups +{result.GroupsAdded} ~{result.GroupsUpdated} -{result.GroupsDeleted} {string.Join("; ", result.Errors)}";

    /// <summary>The application's user, filled by DefaultUserMapper and kept by InMemoryUserStore.</summary>
    public class AppUser
    {
        public string Id { get; set; }
        public string AdId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string Department { get; set; }
        public string Title { get; set; }
        public string Phone { get; set; }
        public bool IsActive { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
