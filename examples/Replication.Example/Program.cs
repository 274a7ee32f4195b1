// Example for 007 (the replication transport): replicates SOURCE into TARGET through the
// LocalFolder transport plug-in, with REMOTE playing the remote side. Each step runs even when
// the one before it stopped, and says how it ended.
// Usage: Replication.Example.exe SOURCE TARGET REMOTE [PASSKEY]
using System;
using System.IO;
using CyviRel.ReplicationTransport;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: Replication.Example.exe SOURCE TARGET REMOTE [PASSKEY]");
            return 1;
        }
        // REMOTE is wrapped as the transport's connection, e.g. "LocalFolder{D:\remote}".
        string connection = "LocalFolder{" + args[2] + "}";
        // Used when no PASSKEY argument is given.
        string passkey = args.Length > 3 ? args[3] : "passkey";
        var transport = new CallInterface();
        // &= does not short-circuit, so every step runs even after one fails.
        bool ok = Step("ProcessDirectory " + args[0], () => transport.ProcessDirectory(args[0], passkey, connection));
        // A fresh GUID on each run, in braces ("B" format).
        ok &= Step("ProcessPackages " + args[1], () => transport.ProcessPackages(args[1], passkey, connection, Guid.NewGuid().ToString("B"), "Sample Vault"));
        // Stays empty if the listing fails, so no finalize step runs.
        string[] packages = new string[0];
        ok &= Step("ListPackages " + args[1], () => packages = Directory.GetDirectories(args[1]));
        foreach (string package in packages)
            ok &= Step("ProcessPackagesFinalize " + package, () => transport.ProcessPackagesFinalize(package, connection));
        // Exit code 2 when any step stopped; 1 is kept for wrong usage.
        return ok ? 0 : 2;
    }

    static bool Step(string name, Action action)
    {
        try
        {
            action();
            Console.WriteLine(name + ": done");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(name + ": stopped: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }
}
