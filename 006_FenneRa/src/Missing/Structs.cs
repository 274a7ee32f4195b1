using System;
using System.Collections.Generic;

namespace CyviRel.Web.Service.Structs
{
}

namespace CyviRel.Web.Service.Structs.CyviRelAPIJSON
{
}

namespace CyviRel.Web.Service.Structs.Input
{
    public partial class ObjectCreationInfo { }
    public partial class OfflineObjectUpdateInfo { }
    public partial class ObjectsUpdateInfo { }
    public partial class AutomaticMetadataRequestInfo { }
    public partial class ObjVerOrFileVer { }
    public partial class FolderInfo { }
    public partial class ESignResult { }
}

namespace CyviRel.Web.Service.Structs.Scim
{
    public partial class ScimUser { }
    public partial class ScimGroup { }
    public partial class ServiceConfig { }
    public partial class Schema { }
    public partial class ResourceTypes { public partial class ResourceType { } }
    public partial class MfGroup { }
    public partial class PagingInfo { }
    public partial class PatchRequest<T> { }
}
