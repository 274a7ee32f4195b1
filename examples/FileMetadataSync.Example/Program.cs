// Example for 002 (a COM library): logs in to the stand-in vault as a user and asks
// FileMetadataUpdater to write an object's metadata into a Word and an Excel file.
// Usage: FileMetadataSync.Example.exe USER PASSWORD OBJECT-ID FILE.docx FILE.xlsx
using System;
using System.IO;
using System.Linq;
using CyviRel.FileMetadataSync;
using CyviRelAPI;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.WriteLine("Usage: FileMetadataSync.Example.exe USER PASSWORD OBJECT-ID FILE.docx FILE.xlsx");
            return 1;
        }
        try
        {
            var app = new CyviRelServerApplicationClass();
            app.ConnectEx6(null, MFAuthType.MFAuthTypeSpecificCyviRelUser, args[0], args[1], "", null, "ncacn_ip_tcp", "localhost", "2266",
                false, Environment.MachineName, false, false, "", "en", "", false);
            Vault vault = app.GetVaults().Cast<VaultOnServer>().First().LogInEx(false);
            var objVer = new ObjVer();
            objVer.SetIDs(0, int.Parse(args[2]), -1);
            Console.WriteLine("Logged in to " + vault.GetGUID() + " as " + args[0]);

            var updater = new FileMetadataUpdater();
            foreach (string file in args.Skip(3))
            {
                string target = Path.ChangeExtension(file, ".updated" + Path.GetExtension(file));
                Console.WriteLine(file + ": " + (updater.UpdateFileMetadata(vault, objVer, file, target, true) ? "updated into " + target : "unchanged"));
            }
            return 0;
        }
        catch (Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
                Console.WriteLine((e == ex ? "Stopped: " : "  caused by: ") + e.GetType().Name + ": " + e.Message);
            return 2;
        }
    }
}
