// Stand-in for the maker's CyviRel.Extensibility SDK assembly (not shipped with these files):
// namespaces that 008's files name in using directives but take nothing from.
namespace CyviRel.Extensibility.Common
{
    /// <summary>Marks the namespace (nothing of it is called).</summary>
    internal static class CommonNamespace { }
}

namespace CyviRel.Extensibility.Common.Exceptions
{
    internal static class CommonExceptionsNamespace { }
}

namespace CyviRel.Extensibility.Intelligence
{
    internal static class IntelligenceNamespace { }
}
