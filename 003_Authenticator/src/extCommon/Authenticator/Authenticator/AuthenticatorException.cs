/*
 * Declares which side an Authenticator runs on and an exception for an unsupported side.
 */
using System;

namespace CyviRel.API.Authentication {
    public enum AuthenticatorSide {
        Client,
        Server
    }

    class SideNotSupportedException : Exception {
        public SideNotSupportedException(string message) : base(message) {
        }
    }
}
