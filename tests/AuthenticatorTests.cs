using System;
using System.Linq;
using System.Runtime.InteropServices;
using CyviRel.API.Authentication;
using CyviRelAPI;
using AuthenticationResult = CyviRel.API.Authentication.AuthenticationResult;
using Xunit;

namespace CyviRel.Tests
{
    public class AuthenticatorTests
    {
        const string SampleVault = "{5A7E6D2C-1B3F-4C8E-9A10-2D3C4B5A6F70}";
        const string ArchiveVault = "{0C1D2E3F-4A5B-4C6D-8E7F-9A0B1C2D3E4F}";

        /// <summary>
        /// Opens a CyviRel-user connection. With anonymous true a wrong password still connects;
        /// with it false the server refuses, and COMException is thrown, as the third test checks.
        /// </summary>
        static AuthenticationResult Connect(string user, string password, bool anonymous)
        {
            var app = new CyviRelServerApplicationClass();
            var connection = app.ConnectEx6(null, MFAuthType.MFAuthTypeSpecificCyviRelUser, user, password, "", null, "ncacn_ip_tcp",
                "127.0.0.1", "2266", false, "", anonymous, false, "", "en", "", false);
            var result = new AuthenticationResult(app, connection);
            result.LoadVaults();
            return result;
        }

        [Fact]
        public void ConnectStopsAtComActivationUnderMono()
        {
            var authenticator = new Authenticator("127.0.0.1", "2266", "ncacn_ip_tcp", AuthenticatorSide.Client);
            var error = Assert.Throws<CombinedAuthenticationException>(() => authenticator.Connect("alice", "wonderland", false, false));
            // The combined exception must hold three inner exceptions, and under Mono each one is
            // DllNotFoundException.
            Assert.Equal(3, error.Exceptions.Count());
            // Mono is recognised by the presence of the Mono.Runtime type.
            if (Type.GetType("Mono.Runtime") != null)
                Assert.All(error.Exceptions, e => Assert.IsType<DllNotFoundException>(e));
        }

        [Fact]
        public void LogInPicksTheAuthenticatedResultForAKnownVault()
        {
            var combined = new CombinedAuthenticationResult();
            combined.AddResult(Connect("alice", "wrong", true));
            combined.AddResult(Connect("alice", "wonderland", false));
            combined.PopulateVaults();

            // One authenticated result makes the whole combination non-anonymous, and that result
            // becomes the active one.
            Assert.False(combined.Anonymous);
            Assert.Equal(2, combined.Vaults.Count());
            Assert.Equal(MFServerConnection.MFServerConnectionAuthenticated, combined.ActiveResult.ConnectionType);
            // The GUID is given in lower case, yet it matches and comes back as the vault's own
            // upper-case GUID.
            Assert.Equal(SampleVault, combined.LogIn(SampleVault.ToLowerInvariant()).GetGUID());

            // Alice has no access to the archive: both results are refused, and the refusals are combined.
            var refused = Assert.Throws<CombinedAuthenticationException>(() => combined.LogIn(ArchiveVault));
            Assert.Equal(2, refused.Exceptions.Count());
        }

        [Fact]
        public void AnonymousResultsAndUnknownVaults()
        {
            Assert.Throws<COMException>(() => Connect("alice", "wrong", false));

            var combined = new CombinedAuthenticationResult();
            combined.AddResult(Connect("alice", "wrong", true));
            combined.PopulateVaults();
            // With only an anonymous result the combination is anonymous, and a known vault is
            // still refused.
            Assert.True(combined.Anonymous);
            Assert.Throws<CombinedAuthenticationException>(() => combined.LogIn(SampleVault));

            // An unknown GUID asks the resource manager, created by CLSID, for the message.
            Exception unknown = Record.Exception(() => combined.LogIn(Guid.NewGuid().ToString("B")));
            // The outcome for an unknown vault depends on the runtime, since finding its message
            // needs COM.
            if (Type.GetType("Mono.Runtime") != null)
                Assert.IsType<DllNotFoundException>(unknown);
            else
                Assert.IsType<CombinedAuthenticationException>(unknown);
        }
    }
}
