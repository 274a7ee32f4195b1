using System.Web;

namespace CyviRel.Web.Service.Extension
{
    /// <summary>
    /// Both properties have setters, so they can be assigned after construction.
    /// </summary>
    public interface IRestHandler
    {
        // vault, login, application
        ILogicContext LogicContext { get; set; }

        // sessions, application start context
        HttpContext HttpContext { get; set; }
    }
}
