/*
 * Exercises the settings repository end to end. It covers plain settings, settings scoped by a
 * prefix, loading everything into the admin model, and clearing. Results for missing or removed
 * keys are printed between quotes, so an empty value stays visible.
 */
using System;
using melroNix.Database.Service;

// Runs the settings table's jobs (005) against a SQL Server database and prints what each returns.
// Usage: mono DatabaseExample.exe "Data Source=127.0.0.1,PORT;Initial Catalog=NAME;User ID=USER;Password=PASSWORD;Encrypt=false"
internal static class Program
{
    private static int Main(string[] args)
    {
        // Exits with code 2 unless exactly one argument, the connection string, is given; a string
        // containing spaces must be quoted as one argument.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: DatabaseExample CONNECTION_STRING");
            return 2;
        }

        var repository = new AdminModelRepository(args[0]);
        repository.UpdateAdminSetting("AdminEmail", "admin@example.com");
        Console.WriteLine("AdminEmail:            " + repository.GetAdminSetting("AdminEmail"));
        Console.WriteLine("missing setting:       '" + repository.GetAdminSetting("NoSuchSetting") + "'");

        // Writes Email under two prefixes, so removing idp2's copy can be checked against idp1's,
        // which is listed afterwards.
        repository.UpdateAdminPrefixedSetting("Email", "first@idp.example", "idp1");
        repository.UpdateAdminPrefixedSetting("Name", "First IdP", "idp1");
        repository.UpdateAdminPrefixedSetting("Email", "second@idp.example", "idp2");
        Console.WriteLine("idp1 Email:            " + repository.GetAdminPrefixedSetting("Email", "idp1"));
        repository.RemoveAdminPrefixedSetting("Email", "idp2");
        Console.WriteLine("idp2 Email (removed):  '" + repository.GetAdminPrefixedSetting("Email", "idp2") + "'");
        foreach (var setting in repository.GetAllPrefixedSettings("idp1"))
            Console.WriteLine("idp1 setting:          " + setting.Key + " = " + setting.Value);

        var admin = repository.FetchAllAdminSettings();
        Console.WriteLine("AdminModel.AdminEmail: " + admin.AdminEmail);
        // These two were never set above, so they print whatever the model fills in by default.
        Console.WriteLine("AdminModel.NumberOfIdps (default): " + admin.NumberOfIdps);
        Console.WriteLine("AdminModel.MelroNixHostName (default): " + admin.MelroNixHostName);
        Console.WriteLine("admin registered:      " + repository.IsAdminRegistered());

        // Clears all settings and then checks registration again to show the effect.
        repository.ClearAdminSettings();
        Console.WriteLine("after clear, admin registered: " + repository.IsAdminRegistered());
        return 0;
    }
}
