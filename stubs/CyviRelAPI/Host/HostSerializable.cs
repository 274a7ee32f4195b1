// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// named values and string lists reach a vault application's AppDomain by value, as COM hands them over.
using System;

namespace CyviRelAPI
{
    [Serializable]
    public partial class NamedValues { }

    [Serializable]
    public partial class NamedValuesClass { }

    [Serializable]
    public partial class Strings { }
}
