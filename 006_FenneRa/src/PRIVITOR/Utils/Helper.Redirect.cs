using System.Collections.Generic;
using System.Web;

namespace PRIVITOR.Utils
{
  public partial class Helper
  {
    /// <summary>The request's parameters that a redirect carries on (not URI-encoded).</summary>
    public static string GetRedirectableParamsForURL(HttpRequest Request)
    {
      return GetRedirectableParamsForURL(Request, false);
    }

    /// <summary>The request's parameters that a redirect carries on, without the excluded ones (not URI-encoded).</summary>
    public static string GetRedirectableParamsForURL(HttpRequest Request, IList<string> excludeList)
    {
      return GetRedirectableParamsForURL(Request, excludeList, false);
    }
  }
}
