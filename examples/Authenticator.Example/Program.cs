// Example for 003 (a library): connects to the vault server with a user name and password,
// lists the vaults the login sees and logs into one by its GUID.
// Usage: Authenticator.Example.exe USER PASSWORD VAULT-GUID [SERVER]
using System;
using System.Linq;
using CyviRel.API.Authentication;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: Authenticator.Example.exe USER PASSWORD VAULT-GUID [SERVER]");
            return 1;
        }
        var authenticator = new Authenticator(args.Length > 3 ? args[3] : "127.0.0.1", "2266", "ncacn_ip_tcp", AuthenticatorSide.Client);
        try
        {
            CombinedAuthenticationResult result = authenticator.Connect(args[0], args[1], false, false);
            Console.WriteLine("Vaults: " + string.Join(", ", result.Vaults.Select(v => v.Name + " " + v.GUID)));
            Console.WriteLine("Logged in to " + result.LogIn(args[2]).GetGUID());
            return 0;
        }
        catch (CombinedAuthenticationException ex)
        {
            Console.WriteLine("Stopped: " + ex.Message);
            foreach (Exception e in ex.Exceptions)
                Console.WriteLine("  " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message);
            return 2;
        }
    }
}
