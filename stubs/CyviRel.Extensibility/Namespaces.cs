// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// namespaces that 008's files name in using directives but take nothing from.
namespace CyviRel.Extensibility.Common
{
    /// <summary>Marks the namespace (nothing of it is called).</summary>
    internal static class CommonNamespace { }
}

namespace CyviRel.Extensibility.Common.Exceptions
{
    /// <summary>CyviRel error codes as HRESULTs.</summary>
    public static class CyviRelException
    {
        /// <summary>The HRESULT of a CyviRel error number (facility ITF, customer bit clear).</summary>
        public static int GetCyviRelErrorCode(uint error) => unchecked((int)(0x80040000u | (error & 0xFFFFu)));
    }
}

namespace CyviRel.Extensibility.Intelligence
{
    internal static class IntelligenceNamespace { }
}
