// Example for 004 (a COM interface library): prints the version and the COM identities of the
// report interfaces, and the unmanaged sizes of the parameter structs.
using System;
using System.Runtime.InteropServices;
using CyviRel.Client.MFDashboardItf;
using CyviRel.Common.Definitions;

static class Program
{
    static void Main()
    {
        Console.WriteLine(VersionInfo.M_VERSION_INFO_PRODUCT_NAME + " " + VersionInfo.M_VERSION_STRING);
        foreach (Type itf in new[] { typeof(IMFManagedReport), typeof(IMFSSRSDataSource) })
            Console.WriteLine(itf.Name + " {" + itf.GUID.ToString().ToUpperInvariant() + "}");

        foreach (Type layout in new[] { typeof(SSRSParameterInfo), typeof(SSRSParameterValue), typeof(SSRSParameterValueFixedArray) })
            Console.WriteLine(layout.Name + ": " + Marshal.SizeOf(layout) + " bytes unmanaged");
    }
}
