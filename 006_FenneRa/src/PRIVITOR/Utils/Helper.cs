/*
 * Provides shared helpers for a web front end that runs on top of a document-vault server API. The
 * main job is resolving which vault a request is for, from query values, a host-to-vault map in
 * settings, the current logon or a configured auto-login, and redirecting to the login page when
 * that fails. It also builds registry key paths from a version string and an IIS site identity,
 * and reads install and application data from those keys. Other helpers encode and decode URL and
 * HTML text, write event-log entries, manage per-session anti-forgery tokens in application state,
 * and check client certificates. Most state lives in HttpContext.Current and in static fields
 * shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.Reflection;
using System.Net.Security;

using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Security;
using System.Security.Principal;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Text.RegularExpressions;

using System.Web.Configuration;
using System.Xml.Serialization;
using CyviRel.Web.Service;
using CyviRel.Web.Service.Structs;

namespace PRIVITOR.Utils
{
  public partial class Helper
  {
    /// <summary>
    /// Indicates whether all characters are encoded by HtmlEncode and UrlEncode (read from the EncodeAllCharacters application setting).
    /// </summary>
    public static bool IsAllCharactersEncodeEnabled = false;

    /// <summary>
    /// One resource manager instance is shared by every request and thread, because it is static.
    /// LoadResourceString and GetLocaleSpecificDateFormat both go through it.
    /// </summary>
    private static CyviRelAPI.MFResourceManager m_oMFResourceManager = new CyviRelAPI.MFResourceManager();

    /// <summary> HttpBrowserCapabilities instance.
    /// </summary>
    public static HttpBrowserCapabilities browser;

    /// <summary> This is use to hold cyvirel version as string
    /// </summary>
    public static string mfilesversion;
    public static HttpRequest userAgent;
    /// <summary>
    /// These values are appended to the session ID to form application-state keys.
    /// SetApplicationSessionTokens writes the first three of those keys and ClearAntiForgeToken
    /// removes all four, so a session "abc" uses keys like "abcAFT_KEY".
    /// </summary>
    public const string AntiForgeToken_KEY = "AFT_KEY";
    public const string AntiForgeToken_Value = "AFT_Value";
    public const string CSRF_Token = "CSRF_TOKEN";
    public const string Validate_CSRF_Token = "-Validate_CSRF_Token";


    /// <summary>
    /// Generates automatic permissions based on the given property definition and item ID.
    /// </summary>
    /// <param name="currentVault">The current vault.</param>
    /// <param name="propertyDef">The property definition.</param>
    /// <param name="itemID">The item ID.</param>
    /// <returns>The generated automatic permissions, or null if the data type is unsupported.</returns>
    public static CyviRelAPI.AccessControlList GenerateAutomaticPermissions(
        CyviRelAPI.Vault currentVault,
        CyviRelAPI.PropertyDef propertyDef,
        CyviRelAPI.ObjID itemID)
    {
        // The property value names the property definition and carries a typed value. That typed
        // value points at itemID as a lookup, so the server can derive permissions as if the
        // object had that property set to the item.
        CyviRel.Web.Service.Structs.PropertyValue propertyValue =
            new CyviRel.Web.Service.Structs.PropertyValue();
        propertyValue.PropertyDef = propertyDef.ID;

        // Take all relevant properties for the typed value.
        TypedValue typedValue = new TypedValue();
        typedValue.DataType = propertyDef.DataType;
        typedValue.HasValue = true;

        // Only lookup and multi-select lookup properties get a value here. For any other data type
        // the method returns null before the vault is called.
        Lookup lookup = null;

        // Initialize the TypedValue to point to a given lookup ID.
        if ((typedValue.DataType == CyviRelAPI.MFDataType.MFDatatypeLookup))
        {
            lookup = new Lookup();
            lookup.Item = itemID.ID;
            lookup.ExternalRepositoryName = itemID.ExternalRepositoryName;
            lookup.ExternalRepositoryObjectID = itemID.ExternalRepositoryObjectID;
            typedValue.Lookup = lookup;
        }
        else if ((typedValue.DataType == CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup))
        {
            // A multi-select lookup gets a one-element array that holds the same lookup a
            // single-select property would get.
            Lookup[] lookups = new Lookup[1];
            lookup = new Lookup();
            lookup.Item = itemID.ID;
            lookup.ExternalRepositoryName = itemID.ExternalRepositoryName;
            lookup.ExternalRepositoryObjectID = itemID.ExternalRepositoryObjectID;
            lookups[0] = lookup;
            typedValue.Lookups = lookups;
        }
        else
        {
            // There's no reason to continue further, because even the constraints
            // won't generate automatic permissions with these data types.
            return null;
        }
        // The typed value is attached only after one of the two lookup branches has filled it in.
        propertyValue.TypedValue = typedValue;

        // Convert the above to the old (COM) type to access old API functions
        // easier.
        CyviRelAPI.PropertyValues propertyValues = new CyviRelAPI.PropertyValues();
        // The COM collection is given the converted value at index 0. That single entry is all the
        // server sees when it generates the permissions.
        propertyValues.Add(0, propertyValue.toMFType());

        // Generate automatic permissions using the property value.
        return currentVault.ObjectPropertyOperations.GenerateAutomaticPermissionsFromPropertyValues(propertyValues);
    }



    public static string LoadResourceString(int iLanguage, int iStringId, bool bEscape)
    {
      // The resource string comes from the shared manager, using the caller's language and string
      // ID.
      var str = m_oMFResourceManager.LoadResourceString(iLanguage, iStringId);

      // If it exists, replace the start of each line of the string with the string in the AppSetting
      string debugStringReplacement = System.Configuration.ConfigurationManager.AppSettings["debugStringReplacement"];
      // When debugStringReplacement is set, every run of text between line starts, braces and line
      // breaks is replaced, and the brace placeholders stay. With the replacement "X", "Hello {0}
      // world" becomes "X{0}X".
      if (!String.IsNullOrEmpty(debugStringReplacement))
        str = System.Text.RegularExpressions.Regex.Replace(str, @"(^|(?<=[\r\n}]))[^{\n\r]+", debugStringReplacement);

      // Escaping turns real newline and carriage-return characters into the two-character
      // sequences \n and \r. That lets the string sit inside a quoted script literal.
      if (bEscape)
      {
        str = str.Replace("\n", "\\n");
        str = str.Replace("\r", "\\r");
      }

      return str;
    }

    public static bool CompareGUIDs(string guidLeft, string guidRight)
    {
      // Braces are stripped from both sides first, so registry-style "{...}" GUIDs match bare
      // ones.
      guidLeft = guidLeft.Replace("{", "").Replace("}", "");
      guidRight = guidRight.Replace("{", "").Replace("}", "");

      // The comparison ignores case, so "{AB12}" and "ab12" compare equal. A null argument throws
      // at the Replace calls above.
      return String.Compare(guidLeft, guidRight, true) == 0;
    }

    /// <summary>
    /// Get Date Format
    /// </summary>
    /// <returns></returns>
    public static string GetLocaleSpecificDateFormat()
    {
      return m_oMFResourceManager.GetLocaleSpecificDateFormat();
    }

    /// <summary>
    /// Get Site Specific Key
    /// </summary>
    /// <param name="cyvirelVersion"></param>
    /// <param name="oRequest"></param>
    /// <returns></returns>
    public static string GetSiteSpecificKey(string cyvirelVersion, HttpRequest oRequest)
    {
      // All of these key builders produce HKLM-relative paths under the product's software key,
      // with the version string spliced in. This overload adds the site ID taken from the request,
      // for example "...\Server\GARTANO\Sites\1:PRIVITOR".
      return @"SOFTWARE\Motive\CyviRel\" + cyvirelVersion + @"\Server\GARTANO\Sites\" + GetSiteIdentification(oRequest);
    }

    public static string GetServerCommonKey(string cyvirelVersion)
    {
      return @"SOFTWARE\Motive\CyviRel\" + cyvirelVersion + @"\Server\Common";
    }

    public static string GetSiteSpecificKey(string cyvirelVersion)
    {
      // Same path as the request overload, but the site ID comes from the AppDomain, so it also
      // works when there is no request.
      return @"SOFTWARE\Motive\CyviRel\" + cyvirelVersion + @"\Server\GARTANO\Sites\" + GetSiteIdentification();
    }

    public static string GetGlobalKey(string cyvirelVersion)
    {
      return @"SOFTWARE\Motive\CyviRel\" + cyvirelVersion + @"\Server\GARTANO";
    }

    public static string GetRelationshipRuleKey(string cyvirelVersion, string vaultName)
    {
      return @"SOFTWARE\Motive\CyviRel\" + cyvirelVersion + @"\Server\GARTANO\" + vaultName + @"\RelatedObjectsRules";
    }

    public static string GetApplicationKey(string cyvirelVersion, string guid)
    {
      return @"SOFTWARE\Motive\CyviRel\" + cyvirelVersion + @"\Server\GARTANO\Data\" + guid + @"\Applications\";
    }


    /// <summary>
    /// Get all applications for Site
    /// </summary>
    /// <returns></returns>
    public static List<string> GetApplicationRegistryValues(MivaLia.LogicContext logicContext)
    {
      // oApplicationKey is declared outside the loop so that each subkey handle can be closed
      // before the next is opened. The last one is closed after the loop.
      RegKey oApplicationKey = null;
      string szApplicationPath = "";
      int lApplicationEnabled = 0;

      HttpContext currContext = HttpContext.Current;
      string szGUIDApplicationKey = Helper.GetApplicationKey(logicContext.CyviRelVersion, logicContext.Vault.GetGUID());

      // The per-vault Applications key is opened read-only. If it is missing, oKey is null and the
      // method returns an empty list.
      RegKey oKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, szGUIDApplicationKey, RegistryHelper.RegSAM.Read);
      List<string> VaultApplication = new List<string>();
      if (oKey != null)
      {
        // Each subkey is one application. Only its ApplicationPath and Enabled values are read.
        foreach (string vApplicationKey in oKey.GetSubKeyNames())
        {

          // This closes the previous iteration's subkey, so only one subkey handle stays open at a
          // time.
          if (oApplicationKey != null)
            oApplicationKey.Close();
          oApplicationKey = null;


          oApplicationKey = oKey.OpenSubKey(vApplicationKey, RegistryHelper.RegSAM.Read);

          object oAppPath = oApplicationKey.GetValue("ApplicationPath");
          object oAppEnabled = oApplicationKey.GetValue("Enabled");

          if (oAppPath != null)
            szApplicationPath = oAppPath.ToString();

          // Enabled must parse as an integer; a value that is not numeric throws FormatException.
          if (oAppEnabled != null)
            lApplicationEnabled = int.Parse(oAppEnabled.ToString());

          // A path is collected only when this subkey has both values and Enabled equals 1. Values
          // carried over from earlier subkeys therefore never add a disabled or pathless
          // application.
          if (oAppPath != null && lApplicationEnabled == 1 && oAppEnabled != null)
          {
            VaultApplication.Add(szApplicationPath);
          }

        }

        // The parent key and the last opened subkey are closed after enumeration.
        oKey.Close();
        if (oApplicationKey != null)
          oApplicationKey.Close();

      }

      return VaultApplication;
    }




    /// <summary>
    /// Get SiteID with 3 steps
    /// 1. Get Server Variables INSTANCE_ID and ApplicationPath
    /// 2. Use INSTANCE_ID for Site ID and append path if specified for
    ///  Virtual Directory.
    /// 3. Use only instance ID for the site ID if install to the default
    ///   site root directory. 
    /// </summary>
    /// <param name="oRequest"></param>
    /// <returns></returns>
    public static string GetSiteIdentification(HttpRequest oRequest)
    {
      // INSTANCE_ID is the IIS site number and ApplicationPath is the virtual directory. Both are
      // combined by the string overload.
      string szWebInstance = oRequest.ServerVariables["INSTANCE_ID"];
      string szVDirName = oRequest.ApplicationPath;


      return GetSiteIdentification(szWebInstance, szVDirName);
    }

    /// <summary>
    /// Gets the current URL without the path of the file
    /// and the slash.
    /// 
    /// For example: http://localhost/PRIVITOR/
    /// </summary>
    /// <returns></returns>
    public static string GetCurrentUrl()
    {
      // The URL is the scheme, host and port plus the application path, always ending in exactly
      // one slash. For a root application "/" nothing more is added.
      string currentUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority)
        + (HttpContext.Current.Request.ApplicationPath == "/"
          ? HttpContext.Current.Request.ApplicationPath
          : HttpContext.Current.Request.ApplicationPath + "/");

      return currentUrl;
    }


    /// <summary>
    /// Use cuurent Instance to get Site Name
    /// </summary>
    /// <returns></returns>
    public static string GetSiteIdentification()
    {

      string szWebInstance = "1";
      // The AppDomain ID has the form "/LM/W3SVC/<site>/ROOT". When the first three parts match
      // that pattern, the fourth part is the site number; otherwise the default "1" stays.
      string[] szSplit = HttpRuntime.AppDomainAppId.Split('/'); //results: "",LM, W3SVC, 1, Root

      if (szSplit.Length >= 4)
      {
        if (szSplit[0] == "" && szSplit[1] == "LM" && szSplit[2] == "W3SVC")
          szWebInstance = szSplit[3];
      }


      // The virtual path is the application root, for example "/PRIVITOR" or "/".
      string szVDirName = HttpRuntime.AppDomainAppVirtualPath;

      return GetSiteIdentification(szWebInstance, szVDirName);
    }


    public static string GetSiteIdentification(string site, string virtualDir)
    {
      string szSiteID = null;

      szSiteID = site;

      string szVirtualDir = virtualDir;
      // One leading slash is removed. "/PRIVITOR" becomes "PRIVITOR", and "/" becomes empty.
      if (szVirtualDir.Length > 0 && szVirtualDir[0] == '/')
        szVirtualDir = szVirtualDir.Substring(1);


      // The site ID is "<site>:<vdir>" only when there is a virtual directory, so site "1" with
      // "/PRIVITOR" gives "1:PRIVITOR", and with "/" it gives "1".
      if (!String.IsNullOrEmpty(szVirtualDir))
        szSiteID += ":" + szVirtualDir;

      return szSiteID;
    }


    /// <summary>
    /// Encode characters to not trip on .NET security
    /// </summary>
    /// <param name="szFileName"></param>
    /// <returns></returns>
    public static string EncodeDocumentFileName(string szFileName)
    {
      // Characters that are reserved in Windows file names or paths are each replaced with an
      // underscore, so "a/b:c?.txt" becomes "a_b_c_.txt".
      szFileName = szFileName.Replace(":", "_");
      szFileName = szFileName.Replace("\\", "_");
      szFileName = szFileName.Replace("/", "_");
      szFileName = szFileName.Replace("*", "_");
      szFileName = szFileName.Replace("?", "_");
      szFileName = szFileName.Replace("<", "_");
      szFileName = szFileName.Replace(">", "_");
      szFileName = szFileName.Replace("|", "_");


      // For Internet Explorer clients the name is also percent-escaped, for example spaces become
      // %20, before it is used.
      string szClientBrowser = HttpContext.Current.Request.Browser.Browser;
      if (szClientBrowser == "IE" || szClientBrowser == "InternetExplorer")
      {
        szFileName = Uri.EscapeDataString(szFileName);
        szFileName = szFileName.Replace("+", " ");
      }

      return szFileName;
    }


    /// <summary>
    /// Get Vault GUID Com Version
    /// </summary>
    /// <param name="lc"></param>
    /// <param name="Request"></param>
    /// <returns></returns>
    public static string GetVaultGUID(MivaLia.LogicContext lc, HttpRequest Request)
    {
      // The vault is resolved in a fixed order: an explicit "vault" GUID, then a numeric "vaultid"
      // mapped through options, then the first valid GUID in any "v" value. Null is returned when
      // none of these is present.
      string szVaultGUID = (string)Request["vault"];

      if (!String.IsNullOrEmpty(szVaultGUID))
        return szVaultGUID;


      int vaultId = -1;
      // An ID that is not numeric, or that equals -1, skips this step and falls through to the "v"
      // parameters.
      if (int.TryParse((string)Request["vaultid"], out vaultId) && vaultId != -1)
      {
        szVaultGUID = lc.Options.GetVaultWithID(vaultId);
        return szVaultGUID;
      }


      // "v" can occur more than once. Each value is a path whose first segment may be a vault
      // GUID.
      string[] values = Request.Params.GetValues("v");

      if (values != null)
      {
        foreach (string aValue in values)
        {
          if (aValue.Length > 0)
          {
            String vsID = (aValue.Split('/'))[0];

            Guid vsGUID;
            // The segment is checked as a GUID with its braces removed, but it is returned as
            // given, so "{GUID}/view/1" yields "{GUID}" with braces.
            if (Guid.TryParse(vsID.Replace("{", "").Replace("}", ""), out vsGUID))
              return vsID;
          }
        }
      }


      return null;
    }

    /// <summary>
    /// Get Vault Com Version
    /// </summary>
    /// <param name="lc"></param>
    /// <param name="Request"></param>
    /// <param name="Response"></param>
    /// <param name="allowRedirect"></param>
    /// <returns></returns>
    public static CyviRelAPI.Vault GetVault(MivaLia.LogicContext lc, HttpRequest Request, HttpResponse Response, bool allowRedirect)
    {
      // The GUID from the request comes first. Without one, the current vault logon is used, then
      // the configured auto-login vault.
      string szVaultGUID = GetVaultGUID(lc, Request);

      if (String.IsNullOrEmpty(szVaultGUID))
      {
        if (lc.IsLoggedOnToVault)
          szVaultGUID = lc.Vault.GetGUID();
        else
          szVaultGUID = lc.Options.AutoLoginVault;
      }


      // With no vault to use, the session is logged out and the user is sent to the login page
      // with the redirectable parameters kept. Response.Redirect with true ends the request here.
      if (String.IsNullOrEmpty(szVaultGUID) && allowRedirect)
      {
        string vsRedirectableParams = GetRedirectableParamsForURL(Request, false);

        lc.LogOut(true);

        Redirect(Response, "~/login.aspx", vsRedirectableParams, true);
      }

      // When redirects are not allowed and no GUID exists, the logic context's vault is returned,
      // whatever it holds.
      if (String.IsNullOrEmpty(szVaultGUID))
        return lc.Vault;

      // If the request is for the vault the session is already logged on to, that vault is reused
      // without a new logon.
      if (lc.IsLoggedOnToVault && CompareGUIDs(lc.Vault.GetGUID(), szVaultGUID))
        return lc.Vault;


  CyviRelAPI.VaultOnServer vaultOnServer = null;
  CyviRelAPI.CyviRelServerApplication oApp = null;

  // An existing server connection is searched first for a vault whose GUID matches.
  if (lc.IsLoggedOnToApplication)
  {
    foreach (CyviRelAPI.VaultOnServer aVaultOnServer in lc.CyviRelApplication.GetVaults())
    {
      if (CompareGUIDs(szVaultGUID, aVaultOnServer.GUID))
      {
        vaultOnServer = aVaultOnServer;
        break;
      }
    }
  }

  // If no match is found, an auto-login connection is opened, but only when auto-login is enabled
  // and has a username. The connection uses the stored credentials.
  if (vaultOnServer == null && lc.Options.IsAutoLoginEnabled && !String.IsNullOrEmpty(lc.Options.AutoLoginUsername))
  {
    String szRemoteIP = "";
    if (Request != null)
      szRemoteIP = Request.Url.Authority;

    // Client certificate details, if any, are sent with the connection as JSON. An empty string
    // means no certificate was found.
    string sAdditionalInfo = GetAdditionalInfoAsJSON();


    String szPassword;

    if (lc.Settings != null)
    {
      if (lc.Settings.SystemLevel.EncryptedPassword.Length > 0)
        szPassword = Security.Decrypt(lc.Settings.SystemLevel.EncryptedPassword);
      else
        szPassword = lc.Settings.SystemLevel.Password;
    }
    else
    {
      szPassword = lc.Settings.SystemLevel.Password;
    }

    // This connection is temporary. It is only used to find the vault and log in, and is
    // disconnected once the vault object exists.
    oApp = new CyviRelAPI.CyviRelServerApplication();
    oApp.ConnectEx6(
        null,
        lc.Options.AutoLoginWindowsUser == true ? CyviRelAPI.MFAuthType.MFAuthTypeSpecificWindowsUser : CyviRelAPI.MFAuthType.MFAuthTypeSpecificCyviRelUser,
        lc.Options.AutoLoginUsername,
        szPassword,
        lc.Options.AutoLoginDomain,
        lc.Options.ProtocolSequence,
        lc.Options.Server,
        lc.Options.Endpoint,
        "CYVIREL WWW",
        true,
        "",
        false,
        true,
        szRemoteIP,
        System.Globalization.CultureInfo.CurrentUICulture.Name,
        sAdditionalInfo, IMLCompatibility);



    // Vaults on the new connection are matched by GUID in the same way as above.
    foreach (CyviRelAPI.VaultOnServer aVaultOnServer in oApp.GetVaults())
    {
      if (CompareGUIDs(szVaultGUID, aVaultOnServer.GUID))
      {
        vaultOnServer = aVaultOnServer;
        break;
      }
    }
  }


      if (vaultOnServer != null)
      {
        // The vault logon happens before the temporary connection is closed, and the returned
        // vault object is kept.
        CyviRelAPI.Vault vault = vaultOnServer.LogIn();

        // Only the auto-login connection is disconnected. A vault found through
        // lc.CyviRelApplication leaves that connection open.
        if (oApp != null)
        {
          oApp.Disconnect();
          oApp = null;
        }

        return vault;
      }



      // A GUID was given but no reachable vault matched it. The user is logged out and sent to
      // login with loginRequired set in both the session and the query string.
      if (allowRedirect)
      {
        String vsRedirectableParams = GetRedirectableParamsForURL(Request, false);

        lc.LogOut(true);

        // The loginRequired flag is stored in the session and also appended as a query parameter.
        lc.Session["loginRequired"] = true;
        vsRedirectableParams += "&loginRequired=true";

        // Requests for the openfile page add url=openfile.aspx, so login can return the user to
        // the file download.
        if (Request.FilePath.Contains("openfile") || Request.CurrentExecutionFilePath.Contains("openfile"))
        {
          vsRedirectableParams = "url=openfile.aspx&" + vsRedirectableParams;
        }
        Redirect(Response, "~/login.aspx", vsRedirectableParams, true);
      }


      // This is reached when redirects are not allowed, or if the redirect returns without ending
      // the request.
      throw new UnauthorizedAccessException();
    }


    public static string PathAppendSlash(string path)
    {
      if (!path.EndsWith("/"))
        path += "/";

      return path;
    }

    public static CyviRelAPI.ObjID ParseObjIDFromRequest(HttpRequest Request)
    {
      // A non-numeric objtype or docid falls back to 0 instead of throwing.
      int objectType = 0;
      if (!String.IsNullOrEmpty((string)Request["objtype"]) && !int.TryParse((string)Request["objtype"], out objectType))
        objectType = 0;

      int objectID = 0;
      if (!String.IsNullOrEmpty((string)Request["docid"]) && !int.TryParse((string)Request["docid"], out objectID))
        objectID = 0;

      CyviRelAPI.ObjID object_id = null;

      // Object ID 0 means no object, so a missing or invalid docid returns null, whatever objtype
      // is.
      if (objectID != 0)
      {
        object_id = new CyviRelAPI.ObjID();
        object_id.SetIDs(objectType, objectID);
      }


      return object_id;
    }

    public static string ParseVaultGUIDFromRequest(HttpRequest Request, MivaLia.LogicContext lc)
    {
      string vault_guid = "";

      // Unlike GetVaultGUID, this ignores "v" parameters and returns an empty string, not null,
      // when nothing is found. An invalid vaultid also leaves it empty.
      if (!String.IsNullOrEmpty((string)Request["vault"]))
      {
        vault_guid = (string)Request["vault"];
      }
      else if (!String.IsNullOrEmpty((string)Request["vaultid"]))
      {
        int vaultId = -1;
        if (int.TryParse((string)Request["vaultid"], out vaultId))
          vault_guid = lc.Options.GetVaultWithID(vaultId);
      }

      return vault_guid;
    }


    public static string GetRedirectableParamsForURL(HttpRequest Request, IList<string> excludeList, bool uriEncode)
    {
      string retVal = "";

      string propertySuffix = "";
      // Only names in REDIRECTABLE_PARAMETERS are copied, in that array's order, skipping excluded
      // names and empty values.
      foreach (string parameter in Helper.REDIRECTABLE_PARAMETERS)
      {
        if (!excludeList.Contains(parameter))
        {
          string value = Request[parameter];
          if (!String.IsNullOrEmpty(value))
          {
            // When the name appears in the query string, its first query value is used. Otherwise
            // the single value from the combined request collections is used.
            value = (Request.QueryString.GetValues(parameter) ?? new string[] { value })[0];

            // The separator logic builds "name=value" for the first pair and "&name=value" after
            // that. With vault and docid present the result is "vault=X&docid=5", with no trailing
            // ampersand.
            if (!String.IsNullOrEmpty(propertySuffix))
              propertySuffix = "&";

            // Values are URL-encoded only on request. Names are always written as they are.
            if (uriEncode)
              value = Helper.UrlEncode(value);

            propertySuffix += parameter + "=" + value;
            retVal += propertySuffix;
          }
        }
      }

      return retVal;
    }

    public static string GetRedirectableParamsForURL(HttpRequest Request, bool uriEncode)
    {
      // An empty exclude list means every redirectable parameter present in the request is kept.
      IList<string> excludeList = new List<string>();

      return Helper.GetRedirectableParamsForURL(Request, excludeList, uriEncode);
    }



    /// <summary>
    /// Identify Install Dir of For CyviRel Version
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static string GetInstallDir(string version)
    {

      if (String.IsNullOrEmpty(version))
        throw new ArgumentNullException("CyviRel version was not specified.");

      // The install directory is read from the version's key under HKLM.
      string InstallPath = "SOFTWARE\\Motive\\CyviRel\\" + version;
      string szInstallDir = "";

      using (RegKey InstallKey = RegistryHelper.OpenKey(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.eregaccessSystemNative, InstallPath, RegistryHelper.RegSAM.Read))
      {
        if (InstallKey == null)
          throw new Exception("Unable to read the registry key: '" + InstallPath + "'");

        // A missing InstallDir value defaults to "" and is reported as not found by the check
        // below.
        szInstallDir = InstallKey.GetValue("InstallDir", "").ToString();

        if (String.IsNullOrEmpty(szInstallDir))
          throw new Exception("CyviRel installation directory was not found.");

        if (InstallKey != null)
          InstallKey.Close();
      }

      return szInstallDir;
    }

    public static string PathAppendBackslash(string szSource)
    {
      // Null and empty input both throw. Otherwise a trailing backslash is added only if missing,
      // so "C:\dir" becomes "C:\dir\" and "C:\dir\" stays as it is.
      if (szSource == null)
        throw new System.SystemException();

      if (String.IsNullOrEmpty(szSource))
        throw new System.SystemException();

      if (!szSource.EndsWith(@"\"))
      {
        szSource += @"\";
      }

      return szSource;
    }

    public static void Redirect(HttpResponse Response, string site, string redirectParams, bool forceRecompile)
    {
      // With forceRecompile set, a "redirect" parameter holding the current DateTime ticks is
      // appended, so each redirect URL is unique. "vault=X" becomes "vault=X&redirect=<ticks>".
      if (forceRecompile && String.IsNullOrEmpty(redirectParams))
        redirectParams = "redirect=" + System.DateTime.Now.Ticks;
      else if (forceRecompile && !String.IsNullOrEmpty(redirectParams))
        redirectParams = redirectParams + "&redirect=" + System.DateTime.Now.Ticks;

      string redirectURL = site;
      if (!String.IsNullOrEmpty(redirectParams))
        redirectURL += "?" + redirectParams;

      // Passing true ends the current response after the redirect header is sent.
      Response.Redirect(redirectURL, true);
    }

    public static string getViewPrefix(CyviRelAPI.MFDataType dataType)
    {
      // Each property data type maps to a one-letter view prefix. Any type not listed gives an
      // empty string.
      string retVal = string.Empty;

      switch (dataType)
      {
        case CyviRelAPI.MFDataType.MFDatatypeText:
          retVal = "T";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeBoolean:
          retVal = "B";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeMultiLineText:
          retVal = "M";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeLookup:
          retVal = "L";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeMultiSelectLookup:
          retVal = "S";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeDate:
          retVal = "D";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeTime:
          retVal = "C";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeInteger:
          retVal = "I";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeInteger64:
          retVal = "O";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeFloating:
          retVal = "R";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeFILETIME:
          retVal = "E";
          break;
        case CyviRelAPI.MFDataType.MFDatatypeTimestamp:
          retVal = "P";
          break;

      }
      return retVal;
    }

    public static string getViewPrefix(CyviRelAPI.FolderContentItem folderContentItem)
    {
      string retVal = string.Empty;

      // Traditional folders are "Y" and external view folders are "U". Property folders use the
      // letter of their data type, so a lookup folder is "L". Any other item type gives an empty
      // string.
      if (folderContentItem.FolderContentItemType == CyviRelAPI.MFFolderContentItemType.MFFolderContentItemTypeTraditionalFolder)
        retVal = "Y";

      else if (folderContentItem.FolderContentItemType == CyviRelAPI.MFFolderContentItemType.MFFolderContentItemTypePropertyFolder)
        retVal = getViewPrefix(folderContentItem.PropertyFolder.DataType);

      else if (folderContentItem.FolderContentItemType == CyviRelAPI.MFFolderContentItemType.MFFolderContentItemTypeExternalViewFolder)
        retVal = "U";
      return retVal;

    }

    public static string Base64ToBase64Uri(string b64)
    {
      // This makes Base64 URL-safe: '+' becomes '-', '/' becomes '_', and '=' padding is dropped.
      // "ab+/==" becomes "ab-_".
      return b64.Replace('+', '-').Replace('/', '_').Replace("=", "");
    }

    public static string Base64UriToBase64(string b64uri)
    {
      // The URL-safe characters are mapped back. Any percent-encoded '=' is removed so padding can
      // be rebuilt from the length.
      string retVal = b64uri.Replace('-', '+').Replace('_', '/').Replace("%3D", "");

      // Padding brings the length up to a multiple of four. "ab-_" has length 4 and needs none,
      // while "abc" gets one '=' to become "abc=".
      int missingEntryCount = (4 - b64uri.Length % 4);
      if (missingEntryCount < 4)
        retVal = retVal + new string('=', missingEntryCount);

      return retVal;
    }


    public static DateTime TimeStamp2DateTime(CyviRelAPI.Timestamp value)
    {
      // Each unsigned field is cast to int. Values outside DateTime's ranges, such as month 0,
      // throw ArgumentOutOfRangeException.
      return new DateTime(
          (int)value.Year,
          (int)value.Month,
          (int)value.Day,
          (int)value.Hour,
          (int)value.Minute,
          (int)value.Second);
    }

    public static CyviRelAPI.Timestamp DateTimeToTimestamp(DateTime? value)
    {
      // A null DateTime gives a null Timestamp. Milliseconds are dropped in the conversion.
      if (!value.HasValue)
        return null;

      DateTime dateValue = value.Value;

      CyviRelAPI.Timestamp retVal = new CyviRelAPI.Timestamp();
      retVal.Year = (uint)dateValue.Year;
      retVal.Month = (uint)dateValue.Month;
      retVal.Day = (uint)dateValue.Day;
      retVal.Hour = (uint)dateValue.Hour;
      retVal.Minute = (uint)dateValue.Minute;
      retVal.Second = (uint)dateValue.Second;

      return retVal;
    }

    public static string GetRequestParameter(HttpContext context, string headerName, string queryName)
    {
      // A header takes precedence over the query or form value of the same meaning. Whichever is
      // found is URL-decoded, and a null stays null.
      string rtnValue = context.Request.Headers[headerName];
      if (rtnValue == null)
        rtnValue = context.Request[queryName];
      return HttpUtility.UrlDecode(rtnValue);
    }

    public static bool GARTANOCompatibility
    {
      get
      {
        // The extensions list is lowercased and split on commas only, so "IML,gartano" enables
        // both, while "iml, gartano" does not match " gartano".
        return (GetRequestParameter(HttpContext.Current, "X-Extensions", "extensions") ?? "").ToLower().Split(',').Contains("gartano");
      }
    }

    public static bool IMLCompatibility
    {
      get
      {
        // Same parsing as GARTANOCompatibility, looking for the "iml" token.
        return (GetRequestParameter(HttpContext.Current, "X-Extensions", "extensions") ?? "").ToLower().Split(',').Contains("iml");
      }
    }

    public static string GetFilePath(string filePath, string path)
    {
      // The last backslash segment, cut at its first dot, becomes the folder name.
      // "C:\out\report.v2.xml" with "img/a.png" gives "report/img/a.png".
      string[] exportedFile = filePath.Split('\\');
      string fname = exportedFile[exportedFile.Length - 1].Split('.')[0];

      return fname + "/" + path;
    }

    public static string GetFileNameFromPath(string path)
    {
      // Returns the text after the last '/', or the whole string when there is none. "a/b/c.txt"
      // gives "c.txt", and "a/" gives "".
      string[] Url = path.Split('/');
      return Url[Url.Length - 1];
    }

    public static string GetAbsolutePath(string path)
    {
        // Relative paths are resolved against the application's physical root. Rooted paths are
        // returned unchanged.
        if (!System.IO.Path.IsPathRooted(path))
        {
            return System.IO.Path.Combine(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath, path);
        }

        return path;
    }

    /// <summary>
    /// Create the name for file system depending on the information in file
    /// </summary>
    /// <param name="objectVersion">Containing all the information</param>
    /// <param name="nameForFileSystem">The original name</param>
    /// <returns>Name for file system (That can be long)</returns>
    public static string ConstructNameForFileSystem(
        CyviRelAPI.ObjectVersion objectVersion,
        string nameForFileSystem)
    {
      // Construct appropriate file name...
      if (objectVersion.ObjVer.Type == 0)
      {
        // Check if we can use shortened version or we need to include object id and version
        if (objectVersion.ThisVersionLatestToThisUser)
        {
          // Show shortended version. Document title and file extension
          if (objectVersion.ObjVer.ID == 0)
            nameForFileSystem = string.Format("{0}",
              nameForFileSystem);
          else
            nameForFileSystem = string.Format("{0} (ID {1})",
              nameForFileSystem,
              objectVersion.ObjVer.ID);
        }
        else
        {
          // Show full version. Document title ID-version and extension
          nameForFileSystem = string.Format("{0} (ID {1}-{2})",
            nameForFileSystem,
            objectVersion.ObjVer.ID,
            objectVersion.ObjVer.Version);
        }
      }
      else
      {
        // Check if we can use shortened version or we need to include object id and version
        if (objectVersion.ThisVersionLatestToThisUser)
          nameForFileSystem = string.Format("{0} (ID {1}-{2})",
              nameForFileSystem,
              objectVersion.ObjVer.Type,
              objectVersion.ObjVer.ID);
        else
          nameForFileSystem = string.Format("{0} (ID {1}-{2}-{3})",
              nameForFileSystem,
              objectVersion.ObjVer.Type,
              objectVersion.ObjVer.ID,
              objectVersion.ObjVer.Version);
      }
      // With title "Report", a document (type 0) at its latest version with ID 5 becomes "Report
      // (ID 5)". At version 3 that is not the latest, it becomes "Report (ID 5-3)". Type 9 at its
      // latest gives "Report (ID 9-5)", and otherwise "Report (ID 9-5-3)".
      return nameForFileSystem;
    }

    public static string GetVaultByURI(MivaLia.LogicContext lc, HttpRequest Request)
    {
      
      Dictionary<string, string> dnsConfigs = null;

      // The lookup key is host plus application path without a trailing slash, for example
      // "intranet.local/privitor", with no scheme.
      string thisUrl = Request.Url.Host + Request.ApplicationPath;
      if (thisUrl.EndsWith("/"))
        thisUrl = thisUrl.Remove(thisUrl.Length - 1);

      int queryStringIndex = thisUrl.IndexOf("?");
      if (queryStringIndex != -1)
        thisUrl = Request.Url.AbsoluteUri.Substring(0, queryStringIndex);

      thisUrl = RemoveURLProtocol(thisUrl);
      dnsConfigs = new Dictionary<string, string>();
      string[] vaultDNSConfigs = new string[0];

      // VaultDNSConfig holds entries separated by null characters, each in the form
      // "url=vaultGUID". Carriage returns are removed before splitting.
      if (lc.Settings.SystemLevel.VaultDNSConfig.Length > 0)
      {
        vaultDNSConfigs = lc.Settings.SystemLevel.VaultDNSConfig.Replace("\r", "").
          Split('\0');
      }

      foreach (string vaultDNSConfig in vaultDNSConfigs)
      {
        if (!String.IsNullOrEmpty(vaultDNSConfig))
        {
          // An entry with more than one '=' gives more than two parts and is skipped by the length
          // check.
          string[] dnsConfig = vaultDNSConfig.Split('=');
          string url = RemoveURLProtocol(dnsConfig[0]);

          // The first entry for a given URL wins, and later duplicates are ignored. Keys are
          // lowercased by RemoveURLProtocol, and any http or https prefix is removed.
          if (dnsConfig.Length == 2 && !dnsConfigs.ContainsKey(url))
          {
            dnsConfigs.Add(url, dnsConfig[1]);
          }
        }
      }

      // The current URL must match a configured entry exactly. No match returns an empty string.
      if (dnsConfigs.ContainsKey(thisUrl))
        return dnsConfigs[thisUrl];

      return "";
    }

    public static string EncodeURIPart(string inputvalue)
    {
      // Input is percent-escaped first. Without the gartano extension that escaped text is the
      // result.
      string uriencoded = Uri.EscapeDataString(inputvalue);

      // In gartano mode, five characters that have special meaning in the client's URL handling
      // are replaced with two-character codes.
      if (!GARTANOCompatibility)
        return uriencoded;

      string result = "";

      // Each character is mapped one at a time. "a_b.c" becomes "a_ub_sc", and "a b" becomes
      // "a%20b" and then "a_p20b".
      for (int i = 0; i < uriencoded.Length; i++)
      {
        switch (uriencoded[i])
        {
          case '_':
            result += "_u";
            break;
          case '%':
            result += "_p";
            break;
          case '*':
            result += "_a";
            break;
          case '.':
            result += "_s";
            break;
          case '\'':
            result += "_q";
            break;
          default:
            result += uriencoded[i];
            break;
        }
      }


      return result;
    }

    public static string DecodeURIPart(string inputvalue)
    {
      string uriencoded = "";
      // This reverses EncodeURIPart: "_u", "_p", "_a", "_s" and "_q" map back to '_', '%', '*',
      // '.' and "'", and the result is then percent-unescaped.
      if (GARTANOCompatibility)
      {

        while (inputvalue.Length > 0)
        {
          if (inputvalue[0] == '_')
          {
            inputvalue = inputvalue.Remove(0, 1);
            // A trailing lone '_', or '_' followed by any other letter, is not valid encoding and
            // throws ArgumentException.
            if (inputvalue.Length == 0)
              throw new System.ArgumentException("Invalid URI part encoding.");

            switch (inputvalue[0])
            {
              case 'u':
                uriencoded += '_';
                break;
              case 'p':
                uriencoded += '%';
                break;
              case 'a':
                uriencoded += '*';
                break;
              case 's':
                uriencoded += '.';
                break;
              case 'q':
                uriencoded += '\'';
                break;
              default:
                throw new System.ArgumentException("Invalid URI part encoding.");
            }
          }
          else
            uriencoded += inputvalue[0];

          inputvalue = inputvalue.Remove(0, 1);

        }
      }
      else
      {
        uriencoded = inputvalue;
      }

      // Both modes finish with percent-unescaping, so "a_p20b" decodes to "a b".
      return Uri.UnescapeDataString(uriencoded);
    }

    public static string RemoveURLProtocol(string url)
    {
      // The URL is always lowercased, even when no protocol is removed.
      url = url.ToLower();
      // Only strings that match this http or https URL pattern have their scheme removed. Anything
      // else is returned lowercased but otherwise unchanged.
      Regex pattern = new Regex("^http(s)?://([\\w-]+.)+[\\w-]+(/[\\w- ./?%&=])?$");
      if (!pattern.IsMatch(url))
        return url;

      if (url.StartsWith("http:"))
        url = url.Substring(7);
      else if (url.StartsWith("https:"))
        url = url.Substring(8);

      return url;
    }

    /// <summary>
    /// Write message to Application eventlog
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="type"></param>
    /// <param name="fullLogging"></param>
    /// <param name="guid"></param>
    public static void WriteToApplicationLog(string msg, EventLogEntryType type, bool fullLogging, string guid = "")
    {
      // Errors and warnings are always logged. Information entries are written only when
      // fullLogging is true.
      if (type == EventLogEntryType.Error || type == EventLogEntryType.Warning || fullLogging)
      {
        EventLog Log = new EventLog();
        Log.Source = "CyviRel";

        // Each entry type has its own full event ID, chosen here, with Information and Warning
        // overriding the default.
        long eventLogId = 3221487619L;
        if (type == EventLogEntryType.Information)
        {
          eventLogId = 262148L;
        }
        else if (type == EventLogEntryType.Warning)
        {
          eventLogId = 2147745797L;
        }

        // Only the low 16 bits of the chosen ID are used as the event ID, and the message is the
        // single replacement string.
        Log.WriteEvent(new EventInstance(eventLogId & 0xFFFF, 0, type), null, msg);
      }
    }

    /// <summary>
    /// Generate full error message to write to event log
    /// </summary>
    /// <param name="error">Exception</param>
    /// <returns>Error Message</returns>
    public static string FormatExceptionDetailsForEventLog(RESTError error, string errorReferenceId = "", string exMessage = "")
    {
      // A new GUID is used as the reference ID unless the caller gave one, so each logged error
      // can be tied to what the user saw.
      if (errorReferenceId == "")
        errorReferenceId = Guid.NewGuid().ToString();


      StringBuilder sb = new StringBuilder();
      HttpRequest request = HttpContext.Current.Request;

      // A null error gives an empty string. The request is read before this check.
      if (error == null)
        return string.Empty;

      // Labels come from localized resources, and each value is appended directly after its label.
      sb.AppendLine(I18n.GetString("EventLog.CyviRelVersion") + I18n.MFVersion);
      sb.AppendLine();

      sb.AppendLine(string.Format(I18n.GetString("EventLog.ErrorDescription"), errorReferenceId));
      sb.AppendLine();

      sb.AppendLine(I18n.GetString("EventLog.ExceptionInformation"));
      sb.AppendLine();

      sb.AppendLine(I18n.GetString("EventLog.Name") + error.ExceptionName ?? String.Empty);
      sb.AppendLine(I18n.GetString("EventLog.Message") + exMessage + error.Message ?? String.Empty);

      if (error.URL != null)
          sb.AppendLine(I18n.GetString("EventLog.URL") + error.URL);
      if (error.Method != null)
          sb.AppendLine(I18n.GetString("EventLog.Method") + error.Method);

      sb.AppendLine(I18n.GetString("EventLog.StatusCode") + error.Status);
      sb.AppendLine();

      sb.AppendLine(I18n.GetString("EventLog.StackTrace"));
      sb.AppendLine();
      sb.AppendLine(error.Stack);

      if (request != null && request.Browser != null)
      {
        sb.AppendLine(I18n.GetString("EventLog.BrowserInformation"));
        sb.AppendLine();
        // The user agent is checked for Edge and Opera first. The version shown is the text after
        // the last "Edge/" or "OPR/" marker, and other browsers use the browser capabilities
        // object.
        if (request.UserAgent != null && request.UserAgent.IndexOf("Edge") > -1)
        {
          sb.AppendLine(I18n.GetString("EventLog.BrowserName") + "Edge");
          sb.AppendLine(I18n.GetString("EventLog.MajorVersion") + request.UserAgent.Split(new string[] { "Edge/" }, StringSplitOptions.None).Last());
        }
        else if (request.UserAgent != null && request.UserAgent.IndexOf("OPR") > -1)
        {
          sb.AppendLine(I18n.GetString("EventLog.BrowserName") + "Opera");
          sb.AppendLine(I18n.GetString("EventLog.MajorVersion") + request.UserAgent.Split(new string[] { "OPR/" }, StringSplitOptions.None).Last());
        }
        else
        {
            sb.AppendLine(I18n.GetString("EventLog.BrowserName") + request.Browser.Browser);
            sb.AppendLine(I18n.GetString("EventLog.MajorVersion") + request.Browser.MajorVersion);
        }
        // Capability lines are written for every browser, after the name and version block.
        sb.AppendLine(I18n.GetString("EventLog.SupportsFrames") + request.Browser.Frames.ToString());
        sb.AppendLine(I18n.GetString("EventLog.SupportsTables") + request.Browser.Tables.ToString());
        sb.AppendLine(I18n.GetString("EventLog.SupportsCookies") + request.Browser.Cookies.ToString());
        if (request.Browser.EcmaScriptVersion != null)
        {
          sb.AppendLine(I18n.GetString("EventLog.SupportsJavascript") + request.Browser.EcmaScriptVersion.ToString());
        }
        sb.AppendLine(I18n.GetString("EventLog.SupportsJavaApplets") + request.Browser.JavaApplets.ToString());
        sb.AppendLine();
        sb.AppendLine(I18n.GetString("EventLog.SystemInformation"));
        sb.AppendLine();
        sb.AppendLine(I18n.GetString("EventLog.OperatingSystemPlatform") + request.Browser.Platform);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Generate full error message to write to event log
    /// </summary>
    /// <param name="error">Exception</param>
    /// <returns>Error Message</returns>
    public static string FormatExceptionDetailsForEventLog(Exception error, string errorReferenceId = "", string exMessage = "")
    {
      // The exception is wrapped as a REST error, so both overloads produce the same report
      // layout.
      RESTError restError = new RESTError(null, null, error);

      // exMessage is put in front of the message here, so the delegated call gets no separate
      // prefix.
      restError.Message = exMessage + restError.Message;

      return FormatExceptionDetailsForEventLog(restError);
    }

    /// <summary>
    /// Checks if the redirection url is one of the valid values
    /// </summary>
    /// <param name="request">HttpRequest</param>
    /// <returns>returns true if the redirection url is valid otherwise false</returns>
    public static bool HasValidRedirectURL(HttpRequest request)
    {
      // These are the only page names kept as a "url" redirect target, compared in lowercase.
      List<string> validUrlValues = new List<string>();
      validUrlValues.Add("default.aspx");
      validUrlValues.Add("openfile.aspx");
      validUrlValues.Add("configuration.aspx");
      validUrlValues.Add("listing.aspx");

      // With no "url" parameter, there is nothing to check.
      string redirectionUrlValue = request.QueryString["url"];
      if (string.IsNullOrEmpty(redirectionUrlValue))
      {
        return true;
      }
      
      redirectionUrlValue = redirectionUrlValue.ToLower();

      // The query string collection is read-only by default. Its internal IsReadOnly flag is
      // cleared through reflection so that the parameter can be removed below.
      typeof(NameValueCollection).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(request.QueryString, false, null);

      if (!validUrlValues.Contains(redirectionUrlValue))
      {
        request.QueryString.Remove("url");
      }

      
      // Every path returns true. The check's effect is the removal of an unlisted "url" from the
      // query string.
      return true;
    }

    /// <summary>
    /// Retrieves IP Address of the machine trying to access the service provider
    /// </summary>
    /// <param name="Request">
    /// HttpRequest
    /// </param>
    public static string GetUserIPAddress(HttpRequest Request)
    {
      string szUserHostAddress = "";

      // The forwarded header is preferred when present and returned as is. The direct peer address
      // is used only when the header is missing or empty.
      szUserHostAddress = Request.Headers["X-Forwarded-For"];
      if (string.IsNullOrEmpty(szUserHostAddress))
        szUserHostAddress = Request.UserHostAddress;

      return szUserHostAddress;
    }

    /// <summary>
    /// Set the tokens in the application to be used for Cross Site Request Forgery protection
    /// </summary>
    public static void SetApplicationSessionTokens()
    {
      try
      {
        // Three random 32-character hex values are stored in application state under keys built
        // from the session ID. The first is the cookie name and the second the cookie value.
        HttpContext CurrentContext = HttpContext.Current;

        string AntiForgeryGUID, cookieContent;

        // The chained assignment stores each GUID and also keeps it in a local, which the cookie
        // below uses.
        CurrentContext.Application[CurrentContext.Session.SessionID + AntiForgeToken_KEY]
          = AntiForgeryGUID = Guid.NewGuid().ToString("N");

        CurrentContext.Application[CurrentContext.Session.SessionID + AntiForgeToken_Value]
          = cookieContent = Guid.NewGuid().ToString("N");

        CurrentContext.Application[CurrentContext.Session.SessionID + Helper.CSRF_Token]
          = Guid.NewGuid().ToString("N");


        // The anti-forgery cookie lives for one year, is site-wide and HttpOnly. It is marked
        // Secure only when the request came over HTTPS, directly or through a proxy.
        DateTime cookieExpiration = DateTime.Now.AddYears(1);

        // If there is no session or context, the code throws and the catch below discards it, so
        // the method can be called anywhere.
        if (IsSecureURL(CurrentContext.Request))
          CurrentContext.Response.SetCookie(new System.Web.HttpCookie(AntiForgeryGUID, cookieContent)
          {
            Path = "/",
            Expires = cookieExpiration,
            HttpOnly = true,
            Secure = true
          });
        else
          CurrentContext.Response.SetCookie(new System.Web.HttpCookie(AntiForgeryGUID, cookieContent)
          {
            Path = "/",
            Expires = cookieExpiration,
            HttpOnly = true
          });
      }
      catch (Exception)
      {
        //ignore the exceptions in this method,
      }
    }

    /// <summary>
    /// Clears the tokens in the application after logout.
    /// </summary>
    public static void ClearAntiForgeToken()
    {
      try
      {
        HttpContext CurrentContext = HttpContext.Current;

        if (CurrentContext != null)
        {

          // The cookie name is the value stored under the session's AFT_KEY entry. Without it no
          // cookie is expired, but the state entries are still removed.
          var cookieKey = CurrentContext.Application[CurrentContext.Session.SessionID + AntiForgeToken_KEY];

          // Sending the cookie again with an expiry in the past makes the browser delete it.
          DateTime cookieExpiration = DateTime.Now.AddDays(-1);

          if (cookieKey != null)
            System.Web.HttpContext.Current.Response.SetCookie(new System.Web.HttpCookie(cookieKey.ToString())
            {
              Expires = cookieExpiration
            });

          // All four per-session entries are removed, including the Validate_CSRF_Token one, and a
          // key that is missing is skipped.
          CurrentContext.Application.Remove(CurrentContext.Session.SessionID + AntiForgeToken_KEY);
          CurrentContext.Application.Remove(CurrentContext.Session.SessionID + AntiForgeToken_Value);
          CurrentContext.Application.Remove(CurrentContext.Session.SessionID + Helper.CSRF_Token);
          CurrentContext.Application.Remove(CurrentContext.Session.SessionID + Helper.Validate_CSRF_Token);

        }
      }
      catch (Exception)
      {
        //ignore the exceptions in this method,
      }
    }

    /// <summary>
    /// Encodes html tags string which is fetched from the Object Type, Class Names etc.
    /// </summary>
    /// <param name="unencodedString">Wioith HTML tags</param>
    /// <returns>Encoded  string</returns>
    public static string HtmlEncode(string unencodedString)
    {
      // The EncodeAllCharacters setting is read again on every call and written to the shared
      // static field. A missing or invalid value gives false.
      Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["EncodeAllCharacters"], out IsAllCharactersEncodeEnabled);
      if (IsAllCharactersEncodeEnabled)
      {
        StringBuilder encodedString = new StringBuilder();

        int length = unencodedString.Length;

        // In encode-all mode every UTF-16 unit becomes a decimal character reference, so "<a"
        // becomes "&#60;&#97;".
        for (int counter = 0; counter < length; counter++)
        {
          char ch = unencodedString[counter];
          encodedString.Append("&#");
          encodedString.Append((int)ch);
          encodedString.Append(";");
        }

        return encodedString.ToString();
      }
      else
        return HttpUtility.HtmlEncode(unencodedString);

    }

    /// <summary>
    /// Encodes html tags string which is fetched from the Object Type, Class Names etc. that will be send to the attributes in HTML page.
    /// </summary>
    /// <param name="unencodedString">objecttype with HTML tags</param>
    /// <returns> Encoded  string</returns>
    public static string HtmlAttributeEncode(string unencodedString)
    {
      // Attribute encoding uses the same rules as HtmlEncode.
      return HtmlEncode(unencodedString);
    }

    /// <summary>
    /// Encodes url before send it to a request
    /// </summary>
    /// <param name="unencodedUri"> Url to be encoded based on the requirement</param>
    /// <returns>URl Encoded format</returns>
    public static string UrlEncode(string unencodedUri)
    {
      // The same setting toggles full encoding here, and the static field is updated on every
      // call.
      Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["EncodeAllCharacters"], out IsAllCharactersEncodeEnabled);
      if (IsAllCharactersEncodeEnabled)
      {
        StringBuilder encodedUri = new StringBuilder();

        int length = unencodedUri.Length;

        for (int counter = 0; counter < length; counter++)
        {
          int ch = unencodedUri[counter];
          // Units 16 to 255 become '%' plus uppercase hex, always two digits in this range, so "A"
          // becomes "%41". Units below 16 produce no output.
          if (ch > 15 && ch < 256)
          {
            encodedUri.Append("%");
            encodedUri.Append(ch.ToString("X"));
          }
          else if (ch >= 256)
          {
            // Units of 256 and above go through HttpUtility.UrlEncode as UTF-8. A surrogate pair
            // is encoded as one character, and the loop skips its second half.
            int count = char.IsSurrogatePair(unencodedUri, counter) ? 2 : 1;
            encodedUri.Append(HttpUtility.UrlEncode(unencodedUri.Substring(counter, count)));
            counter += count - 1;
          }
        }

        return encodedUri.ToString();
      }
      else
        return HttpUtility.UrlEncode(unencodedUri);
    }

    /// <summary>
    /// Creates an CyviRel version object from a dotted version string.
    /// </summary>
    /// <param name="version"></param>
    /// <returns></returns>
    public static CyviRelAPI.CyviRelVersion CreateCyviRelVersionFromString(string version)
    {
      string[] versionParts = version.Split('.');

      CyviRelAPI.CyviRelVersion mfversion = new CyviRelAPI.CyviRelVersion();

      mfversion.Major = Int32.Parse(versionParts[0]);
      mfversion.Minor = Int32.Parse(versionParts[1]);
      mfversion.Build = Int32.Parse(versionParts[2]);
      mfversion.Patch = Int32.Parse(versionParts[3]);

      return mfversion;
    }

    /// <summary>
    /// In a secure protocol connection use <b>IsSecureURL</b> to determine if the request of the server is being made from a secure protocol scheme and does not requires any specific parameter from the Http Browser.
    /// </summary>
    /// <param name="httpRequest">Checks the protocol is secure or not</param>
    /// <returns></returns>
    public static bool IsSecureURL(HttpRequest httpRequest)
    {
      var result = false;
      if (httpRequest != null)
      {
        // A request counts as secure if its own scheme is https, if X-Forwarded-Proto is "https",
        // or if the Forwarded header contains "proto=https". All checks ignore case, and a null
        // request is not secure.
        if (httpRequest.Url.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.CurrentCultureIgnoreCase) ||
            (httpRequest.Headers["X-Forwarded-Proto"] != null && string.Equals(httpRequest.Headers["X-Forwarded-Proto"], "https", StringComparison.OrdinalIgnoreCase)) ||
            ((httpRequest.Headers["Forwarded"] != null && httpRequest.Headers["Forwarded"].IndexOf("proto=https", StringComparison.OrdinalIgnoreCase) >= 0)))
        {
          result = true;
        }
      }
      return result;
    }

    /// <summary>
    /// Currently only used for client certificates. Builds the additional information JSON for the session
    /// from the client certificate of the request or from the accepted client certificate header.
    /// </summary>
    /// <returns>The additional information as JSON, or an empty string if no client certificate is present.</returns>
    public static string GetAdditionalInfoAsJSON()
    {
      string additionalInfo = string.Empty;
      // Without an HTTP context the result is an empty string.
      if(HttpContext.Current != null && HttpContext.Current.Request != null)
      {
        bool isCertificateExists = false;
        bool isValidClientCertificate = false;

        // Read the client certificate of the request.
        HttpClientCertificate clientCert = HttpContext.Current.Request.ClientCertificate;
        // A certificate on the TLS connection itself takes precedence, and its own validity flag
        // is used.
        if (clientCert != null && clientCert.IsPresent)
        {
          isCertificateExists = true;
          isValidClientCertificate = clientCert.IsValid;
        }

        // Check if there's a certificate header and is it valid
        else if (!string.IsNullOrEmpty(MivaLia.Options.Default.AcceptedClientCertificateHeader))
        {
          // Otherwise a configured header may carry the certificate. The header is only read when
          // its name is configured and not empty.
          string headerValue = HttpContext.Current.Request.Headers[MivaLia.Options.Default.AcceptedClientCertificateHeader];
          if (!string.IsNullOrEmpty(headerValue))
          {
            try
            {
              // header value is the Base64-encoded binary value of the X509v3 certificate.
              X509Certificate2 fileCert = new X509Certificate2(Convert.FromBase64String(headerValue));
              // The certificate counts as found only if the Base64 decoded and parsed without
              // throwing.
              isCertificateExists = true;
              isValidClientCertificate = IsValidClientCertificate(fileCert);
            }
            catch (Exception ex)
            {
              // A header that cannot be decoded or parsed is logged as an Information entry with
              // full logging, and the certificate is then treated as absent.
              WriteToApplicationLog(FormatExceptionDetailsForEventLog(ex), EventLogEntryType.Information, true);
            }
          }
        }

        // Report the validation result only when a certificate was found.
        if (isCertificateExists)
        {
          // Only the validation result is reported, for example { "clientCertificate":{
          // "validated":true } }.
          string validated = isValidClientCertificate ? "true" : "false";
          additionalInfo = "{ \"clientCertificate\":{ \"validated\":" + validated + " } }";
        }
      }

      return additionalInfo;
    }


    /// <summary>
    /// These are the query parameters that may be carried across a redirect.
    /// GetRedirectableParamsForURL copies them in this order.
    /// </summary>
    private static string[] REDIRECTABLE_PARAMETERS =
      {
        "vault", "vaultid", "fileid", "filever", "objtype", "docid", "docver", "V", "LayOut",
        "Topmenu", "Breadcrumb", "UseUtc", "Applet", "Metadatacard", "Taskpane", "Searchpane", "ShowOpenDialog"
      };


    //This method will validate client certificate for issuers in the certificate chain
    private static bool IsValidClientCertificate(X509Certificate2 certificate)
    {
      // A null certificate, or a current time outside the NotBefore to NotAfter window, fails
      // before any chain is built.
      if (certificate == null)
      {
        return false;
      }

      //date validation
      if (DateTime.Compare(DateTime.Now, certificate.NotBefore) < 0 ||
          DateTime.Compare(DateTime.Now, certificate.NotAfter) > 0)
      {
        return false;
      }

      //chain validation
      X509ChainPolicy chainPolicy = new X509ChainPolicy
      {
        RevocationMode = X509RevocationMode.Online,
        RevocationFlag = X509RevocationFlag.EntireChain
      };

      // The chain uses the machine certificate store, and revocation of every certificate in it is
      // checked online.
      X509Chain chain = new X509Chain(true);
      chain.ChainPolicy = chainPolicy;
      // The Build result is not used. Validity is decided from the overall and per-element status
      // flags below.
      chain.Build(certificate);

      bool valid = true;

      //validation of each certificate in cchain
      foreach (X509ChainStatus status in chain.ChainStatus)
      {
        // Any overall chain status other than NoError, such as a revocation that could not be
        // checked, makes the certificate invalid.
        if (status.Status != X509ChainStatusFlags.NoError)
        {
          valid = false;
        }
      }

      //validationg different certificate in the certificate chain
      foreach (X509ChainElement element in chain.ChainElements)
      {
        // Each element's own status is checked as well, so a problem with any single issuer fails
        // the whole check.
        foreach (X509ChainStatus status in element.ChainElementStatus)
        {
          if (status.Status != X509ChainStatusFlags.NoError)
          {
            valid = false;
          }
        }
      }

      // The certificate is accepted only if the date window, the overall chain status and every
      // element status all passed.
      if (!valid)
      {
        return false;
      }

      return true;
    }
  }
}
