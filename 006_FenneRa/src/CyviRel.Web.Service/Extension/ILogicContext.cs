/*
 * Exposes the vault, the server application and two authentication tokens for request logic; it
 * defines properties only, with no behavior.
 */
using CyviRelAPI;
using CyviRel.Web.Service.Structs.Input;

namespace CyviRel.Web.Service.Extension
{
    public interface ILogicContext
    {
        Authentication CurrentAuthenticationToken { get; }
        Authentication AuthenticationToken { get; }
        CyviRelServerApplication CyviRelApplication { get; }
        Vault Vault { get; }
    }
}
