// Namespaces that the files name in using lines only; nothing of them is used.
namespace CyviRel.Web.Service.Connector.Sessions { }
namespace CyviRel.Web.Service.Connector.Objects { }
namespace CyviRel.Web.Service.Context.Login { }
namespace CyviRel.Web.Service.Context.Objects { }
namespace CyviRel.Web.Service.Common.Enums { }
namespace CyviRel.Web.Service.ViewModels { }
namespace PRIVITOR.Logic { }
