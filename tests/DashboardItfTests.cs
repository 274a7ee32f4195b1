/*
 * Checks that the dashboard interop types keep their COM identities and layout. The interface
 * GUIDs must equal the ComGuids strings, and the version string must be the four version numbers
 * joined by dots. The fixed array struct must marshal to exactly MaxCount element sizes, with no
 * padding.
 */
using System;
using System.Runtime.InteropServices;
using CyviRel.Client.MFDashboardItf;
using CyviRel.Common.Definitions;
using Xunit;

namespace CyviRel.Tests
{
    public class DashboardItfTests
    {
        [Fact]
        public void InterfacesCarryTheirComIdentitiesAndStructsMarshal()
        {
            Assert.Equal(new Guid(ComGuids.UUID_STRING_IMFManagedReport), typeof(IMFManagedReport).GUID);
            Assert.Equal(new Guid(ComGuids.UUID_STRING_IMFSSRSParamDataSource), typeof(IMFSSRSDataSource).GUID);
            Assert.Equal(string.Join(".", VersionInfo.M_MAJOR_VERSION, VersionInfo.M_MINOR_VERSION, VersionInfo.M_BUILD_NUMBER, VersionInfo.M_PATCH_NUMBER), VersionInfo.M_VERSION_STRING);
            Assert.Equal(SSRSParameterValueFixedArray.MaxCount * Marshal.SizeOf(typeof(SSRSParameterValue)), Marshal.SizeOf(typeof(SSRSParameterValueFixedArray)));
        }
    }
}
