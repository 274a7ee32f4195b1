// Stand-in for the vault server's COM client API (CyviRelAPI, not shipped with these files):
// named values, string lists, typed and property values and user accounts reach a vault application's
// AppDomain by value, as COM hands them over.
using System;

namespace CyviRelAPI
{
    [Serializable]
    public partial class NamedValues { }

    [Serializable]
    public partial class NamedValuesClass { }

    [Serializable]
    public partial class Strings { }

    [Serializable]
    public partial class ComList<T> { }

    [Serializable]
    public partial class TypedValue { }

    [Serializable]
    public partial class PropertyValue { }

    [Serializable]
    public partial class PropertyValues { }

    [Serializable]
    public partial class UserAccount { }
}
