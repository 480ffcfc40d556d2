using System;
using melroNix.Encryption.Service;

// Encrypts each value given on the command line under a new key and decrypts it back.
// Usage: mono EncryptionExample.exe INSTALLATION_KEY VALUE...
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: EncryptionExample INSTALLATION_KEY VALUE...");
            return 2;
        }

        var service = EncryptionService.Instance;
        service.SetInstallationKey(args[0]);
        var key = service.GenerateEncryptionKey();
        Console.WriteLine("key:       " + key);
        for (var i = 1; i < args.Length; i++)
        {
            var encrypted = service.Encrypt(args[i], key);
            Console.WriteLine("value:     " + args[i]);
            Console.WriteLine("encrypted: " + encrypted);
            Console.WriteLine("decrypted: " + service.Decrypt(encrypted, key));
        }
        return 0;
    }
}
