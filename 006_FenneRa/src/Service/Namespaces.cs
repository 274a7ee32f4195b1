// Namespaces that the files name in using lines only; nothing of them is used.
namespace PRIVITOR.Exceptions { }
namespace PRIVITOR.Utils.Logging { }
namespace PRIVITOR.LogicalViews { }
namespace PRIVITOR.LicensingIntegration { }
namespace PRIVITOR.Comparers { }
namespace CyviRel.Web.Service.AttributeExtensions { }
namespace CyviRel.Web.Service.Registry { }
namespace CyviRel.Web.Service.Structs.UriWrappers { }
namespace CyviRel.Web.Resources.Dialogs { }
namespace SFPDFExport { }
namespace SFPDFExport.Structs { }
namespace SFGInterop { }
namespace SFTextPreview { }
namespace EncodingAnalyzer { }
namespace Ionic.Zlib { }
