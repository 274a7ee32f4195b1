/*
 * Handles WOPI file requests in ASP.NET. ProcessRequest turns the URL path, HTTP method and
 * X-WOPI-Override header into a WopiRequest, puts its vault GUID in the X-Active-Vault request
 * header, acquires the logic context, checks logon and the access token, and then dispatches on
 * the request type. File identity comes from a JSON object stored in Application state under the
 * access token or, when there is none, from the path segment after files/. Lock operations share
 * the static Locks dictionary keyed by RawID and run under a lock on it. Outcomes become HTTP
 * status codes through ReturnStatus, which also feeds the optional hourly log.
 */
using CyviRel.Web.Service.Structs;
using Microsoft.Reporting.WebForms;
using MivaLia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace GARTANO
{
    /// <summary>
    /// WOPI https://msdn.microsoft.com/en-us/library/hh780519.aspx
    /// </summary>
    public partial class wopi : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Returning true lets ASP.NET reuse one instance for several requests, while the
        /// logicContext field is overwritten at the start of each ProcessRequest.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        /// <summary>
        /// One held lock: the lock string the client sent and the UTC time it was set or last
        /// refreshed.
        /// </summary>
        private class LockInfo
        {
            public string Lock { get; set; }
            public DateTime DateCreated { get; set; }
            /// <summary>
            /// True once more than 30 minutes have passed since DateCreated. Refreshing resets
            /// DateCreated, so a lock set at 10:00 UTC and refreshed at 10:20 stays unexpired until
            /// 10:50.
            /// </summary>
            public bool Expired
            {
                get
                {
                    //https://wopi.readthedocs.io/en/latest/concepts.html#lock-lifetime
                    return DateCreated.AddMinutes(30) < DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// ParseRequest reads the WOPI route from the text that follows the first occurrence of
        /// this segment in the URL path.
        /// </summary>
        private const string WopiPath = "wopi.ashx";
        private const string FilesRequestPath = "files/";
        private const string FoldersRequestPath = "folders/";
        private const string ContentsRequestPath = "/contents";
        private const string ChildrenRequestPath = "/children";
        internal const string LocalStoragePath = "d:\\WopiStorage\\";

        /// <summary>
        /// Static, so every instance shares it. ProcessRequest overwrites it from the vault
        /// settings on each request, and log follows whichever value was set last.
        /// </summary>
        private static bool WOPILogErrors = false;

        /// <summary>
        /// Held only in this process's memory and keyed by the full RawID ("vault/id"), so two
        /// vaults with the same file id keep separate locks.
        /// </summary>
        private static readonly Dictionary<string, LockInfo> Locks = new Dictionary<string, LockInfo>();
        private MivaLia.LogicContext logicContext;

        /// <summary>
        /// Does nothing unless WOPILogErrors is set. Objects are written as indented JSON with null
        /// properties left out, and strings are written as they are when isString is true. The file
        /// name carries the local date and hour, so a call at 14:05 and one at 14:55 share a file.
        /// Every exception is swallowed, so a logging failure never reaches the request.
        /// </summary>
        public static void log(object data, bool isString = false)
        {
            try
            {
                if (!WOPILogErrors)
                {
                    return;
                }
                JsonSerializerSettings js = new JsonSerializerSettings();
                js.NullValueHandling = NullValueHandling.Ignore;
                var str = isString ? data.ToString() : JsonConvert.SerializeObject(data, Formatting.Indented, js);
                string logPath = System.Web.HttpContext.Current.Server.MapPath("~/App_Data/") + DateTime.Now.ToString("WOPI-yyyy-MM-dd HH") + ".log";
                if (!File.Exists(logPath))
                {
                    File.Create(logPath).Close();
                }
                string s = String.Format("{0}\t:\t{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), str);
                // Each entry starts with a newline, so a new file begins with an empty line.
                File.AppendAllText(logPath, Environment.NewLine + s, Encoding.UTF8);
            }
            catch (System.Exception)
            {
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            // The result of ReturnServerError does not end processing; the request is still parsed
            // and dispatched, which may set a different status.
            if (!ValidateWopiProofKey(context.Request))
            {
                ReturnServerError(context.Response);
            }
            var requestData = ParseRequest(context.Request);
            // The vault GUID from parsing is placed in the request headers before the logic
            // context is acquired.
            System.Web.HttpContext.Current.Request.Headers.AddHeader("X-Active-Vault", requestData.VaultGUID);
            logicContext = LogicContext.Acquire(context);
            // Parsing above runs under the logging setting left by the previous request.
            WOPILogErrors = logicContext.Settings.VaultLevel.WOPILogErrors;

            if (!ValidateAccess(requestData))
            {
                ReturnInvalidToken(context.Response);
                return;
            }

		    log(requestData.RawID + " : " + requestData.TypeToString, false);

            // The four lock operations run inside lock(Locks), so each check-then-update on the
            // shared dictionary completes before another lock request touches it. Recognised but
            // unsupported operations answer 501, and Unknown or anything else answers 500.
            switch (requestData.Type)
            {
                case RequestType.CheckFileInfo:
                    HandleCheckFileInfoRequest(context, requestData);
                    break;
                case RequestType.Lock:
                    lock (Locks) { HandleLockRequest(context, requestData); }
                    break;
                case RequestType.Unlock:
                    lock (Locks) { HandleUnlockRequest(context, requestData); }
                    break;
                case RequestType.RefreshLock:
                    lock (Locks) { HandleRefreshLockRequest(context, requestData); }
                    break;
                case RequestType.UnlockAndRelock:
                    lock (Locks) { HandleUnlockAndRelockRequest(context, requestData); }
                    break;
                case RequestType.GetFile:
                    HandleGetFileRequest(context, requestData);
                    break;
                case RequestType.PutFile:
                    HandlePutFileRequest(context, requestData);
                    break;
                case RequestType.PutRelativeFile:
                case RequestType.ExecuteCellStorageRequest:
                case RequestType.ExecuteCellStorageRelativeRequest:
                case RequestType.DeleteFile:
                case RequestType.ReadSecureStore:
                case RequestType.GetRestrictedLink:
                case RequestType.RevokeRestrictedLink:
                case RequestType.Rename:
                    ReturnUnsupported(context.Response);
                    break;
                default:
                    ReturnServerError(context.Response);
                    break;
            }
        }

        /// <summary>
        /// Example: GET /wopi.ashx/files/V1/0-12-34-VIEW/contents gives Id "V1/0-12-34-VIEW" and
        /// Type GetFile. With no stored JSON, the id is then split into VaultGUID "V1", object Type
        /// 0, ID 12, Version -1 and File.ID 34.
        /// </summary>
        private WopiRequest ParseRequest(HttpRequest request)
        {
            var result = new WopiRequest
            {
                Type = RequestType.Unknown,
                AccessToken = request.QueryString["access_token"],
                Id = ""
            };

            // Application state holds a JSON string per access token. A missing entry or a value
            // that is not JSON makes JObject.Parse throw, the throw is swallowed, and the id is
            // later decoded from the URL instead.
            string strSessionID = (string)System.Web.HttpContext.Current.Application[result.AccessToken];
            try
            {
                result.objInfo = JObject.Parse(strSessionID);
            }
            catch (System.Exception)
            {
            }

            
            string myString = request.Url.AbsolutePath;
                 
            var absolutePath = myString.Substring(myString.IndexOf(WopiPath) + WopiPath.Length);
            if (absolutePath.StartsWith("/"))
            {
                // A leading slash is dropped so the text after the handler name can be matched
                // against "files/".
                absolutePath = absolutePath.Substring(1);
            }
            if (absolutePath.StartsWith(FilesRequestPath))
            {
                var requestPath = absolutePath.Substring(FilesRequestPath.Length);

                // Headers are copied only for files/ requests. Their count later decides whether
                // Action is read from the id or forced to "EDIT".
                foreach (string k in request.Headers.AllKeys)
                {
                    result.headers.Add(k, request.Headers[k]);
                }

                // A "/contents" suffix means the file body: GET reads it and POST writes it. Any
                // other method leaves Type as Unknown.
                if (requestPath.EndsWith(ContentsRequestPath))
                {
                    result.Id = requestPath.Substring(0, requestPath.Length - ContentsRequestPath.Length);
                    if (request.HttpMethod == "GET")
                    {
                        result.Type = RequestType.GetFile;
                    }
                    if (request.HttpMethod == "POST")
                    {
                        result.Type = RequestType.PutFile;
                    }
                }
                else
                {
                    result.Id = requestPath;
                    if (request.HttpMethod == "GET")
                    {
                        result.Type = RequestType.CheckFileInfo;
                    }
                    else if (request.HttpMethod == "POST")
                    {
                        // LOCK becomes UnlockAndRelock when X-WOPI-OldLock is present. A missing
                        // or unrecognised override leaves Type Unknown, which ProcessRequest
                        // answers with 500.
                        var xWopi = request.Headers["X-WOPI-Override"];
                        switch (xWopi)
                        {
                            case "PUT_RELATIVE":
                                result.Type = RequestType.PutRelativeFile;
                                break;
                            case "LOCK":
                                result.Type = request.Headers["X-WOPI-OldLock"] == null ? RequestType.Lock : RequestType.UnlockAndRelock;
                                break;
                            case "UNLOCK":
                                result.Type = RequestType.Unlock;
                                break;
                            case "REFRESH_LOCK":
                                result.Type = RequestType.RefreshLock;
                                break;
                            case "COBALT":
                                result.Type = RequestType.ExecuteCellStorageRequest;
                                break;
                            case "DELETE":
                                result.Type = RequestType.DeleteFile;
                                break;
                            case "READ_SECURE_STORE":
                                result.Type = RequestType.ReadSecureStore;
                                break;
                            case "GET_RESTRICTED_LINK":
                                result.Type = RequestType.GetRestrictedLink;
                                break;
                            case "REVOKE_RESTRICTED_LINK":
                                result.Type = RequestType.RevokeRestrictedLink;
                                break;
                        }
                    }
                }
            }
            else
            {
                result.Type = RequestType.Unknown;
            }

            // RawID keeps the full "vault/id" text before Id is narrowed below, and the lock
            // handlers use it as the Locks key.
            result.RawID = result.Id;
            if (result.objInfo != null)
            {
                // With stored JSON, version, file, vault, action and app URLs all come from that
                // object and the URL id is not decoded.
                result.objVer = ((JObject)result.objInfo["ObjVer"]).ToObject<ObjVer>();
                result.File = ((JObject)result.objInfo["fileObj"]).ToObject<ObjectFile>();
                result.VaultGUID = (string)result.objInfo["VaultGUID"];
                result.Action = (string)result.objInfo["Action"];
                result.HistoryView = (bool)result.objInfo["HistoryView"];
                result.MainAppURL = (string)result.objInfo["MainAppURL"];
                result.WopiEndPoint = (string)result.objInfo["WopiEndPoint"];
            }
            else
            {
                if (result.Id.Length > 0)
                {
                    result.RawID = result.Id;
                    result.VaultGUID = result.Id.Split('/')[0];
                    result.Id = result.Id.Split('/')[1];
                    var idParts = result.Id.Split('-');

                    // A parse failure is swallowed and keeps what was set before it. For "0-12",
                    // Type 0 and ID 12 are set and File is created, but File.ID and Action stay
                    // unset.
                    try
                    {
                        result.objVer = new ObjVer();
                        result.objVer.Type = Convert.ToInt32(idParts[0]);
                        result.objVer.ID = Convert.ToInt32(idParts[1]);
                        result.objVer.Version = -1;
                        result.File = new ObjectFile();
                        result.File.ID = Convert.ToInt32(idParts[2]);
                        // The fourth id part is used as Action only when no headers were copied.
                        // Otherwise Action is "EDIT".
                        if (result.headers.Count == 0)
                        {
                            result.Action = idParts[3];
                        }
                        else
                        {
                            result.Action = "EDIT";
                        }
                    }
                    catch (System.Exception ex)
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Answers 409 with an empty X-WOPI-Lock when the file has no lock, and 409 with the stored
        /// lock when a non-blank stored lock differs from the request's. Otherwise it restarts the
        /// 30-minute window and answers 200. A blank stored lock matches any request lock.
        /// </summary>
        private void HandleRefreshLockRequest(HttpContext context, WopiRequest requestData)
        {
            string lockHeader;
            // A missing header leaves lockHeader null, which differs from any non-blank stored
            // lock and so leads to 409.
            requestData.headers.TryGetValue("X-WOPI-Lock", out lockHeader);
		    log(lockHeader, true);
            if (!Locks.ContainsKey(requestData.RawID))
            {
                ReturnLockMismatch(context.Response);
                return;
            }

            if (Locks.ContainsKey(requestData.RawID) && !string.IsNullOrWhiteSpace(Locks[requestData.RawID].Lock) && Locks[requestData.RawID].Lock != lockHeader)
            {
                ReturnLockMismatch(context.Response, Locks[requestData.RawID].Lock);
                return;
            }

            LockInfo lockInfo;
            if (Locks.TryGetValue(requestData.RawID, out lockInfo))
            {
                lockInfo.DateCreated = DateTime.UtcNow;
            }
            ReturnSuccess(context.Response);
        }

        /// <summary>
        /// The stored lock must equal X-WOPI-OldLock before it is replaced by X-WOPI-Lock. A
        /// different stored lock gives 409 carrying that lock, and no lock gives 404.
        /// </summary>
        private void HandleUnlockAndRelockRequest(HttpContext context, WopiRequest requestData)
        {
            var lockHeader = requestData.headers["X-WOPI-Lock"];
            var oldLockHeader = requestData.headers["X-WOPI-OldLock"];
            LockInfo lockInfo;
            if (Locks.TryGetValue(requestData.RawID, out lockInfo))
            {
                if (lockInfo.Lock == oldLockHeader)
                {
                    Locks.Remove(requestData.RawID);
                    // The new entry gets a fresh UTC timestamp, so the replaced lock starts a full
                    // 30-minute window.
                    Locks[requestData.RawID] = new LockInfo { Lock = lockHeader, DateCreated = DateTime.UtcNow };
                }
                else
                {
                    ReturnLockMismatch(context.Response, lockInfo.Lock);
                    return;
                }
            }
            else
            {
                ReturnFileUnknown(context.Response);
                return;
            }
            ReturnSuccess(context.Response);
        }

        private static bool ValidateWopiProofKey(HttpRequest request)
        {
            return true;
        }

        /// <summary>
        /// Passes when the logic context reports logon to both the application and the vault and
        /// the request carries a non-blank access_token.
        /// </summary>
        private bool ValidateAccess(WopiRequest requestData, bool writeAccessRequired = false)
        {
            if (!logicContext.IsLoggedOnToApplication)
                return false;

            if (!logicContext.IsLoggedOnToVault)
                return false;

            return !string.IsNullOrWhiteSpace(requestData.AccessToken);
        }

        private static void ReturnSuccess(HttpResponse response)
        {
            ReturnStatus(response, 200, "Success");
        }

        private static void ReturnInvalidToken(HttpResponse response)
        {
            ReturnStatus(response, 401, "Invalid Token");
        }

        private static void ReturnFileUnknown(HttpResponse response)
        {
            ReturnStatus(response, 404, "File Unknown/User Unauthorized");
        }

        /// <summary>
        /// X-WOPI-Lock is always sent, empty when there is no current lock.
        /// X-WOPI-LockFailureReason is sent only for a non-empty reason.
        /// </summary>
        private static void ReturnLockMismatch(HttpResponse response, string existingLock = null, string reason = null)
        {
            response.Headers["X-WOPI-Lock"] = existingLock ?? string.Empty;
            if (!string.IsNullOrEmpty(reason))
            {
                response.Headers["X-WOPI-LockFailureReason"] = reason;
            }
            ReturnStatus(response, 409, "Lock mismatch/Locked by another interface");
        }

        private static void ReturnServerError(HttpResponse response, string ErrorMessage = "")
        {
            // An empty message is replaced by "Server Error", so a 500 always carries a
            // description.
            ErrorMessage = ErrorMessage.Length > 0 ? ErrorMessage : "Server Error";
            ReturnStatus(response, 500, ErrorMessage);
        }

        private static void ReturnUnsupported(HttpResponse response)
        {
            ReturnStatus(response, 501, "Unsupported");
        }

        /// <summary>
        /// Logs and sets the status description only when it is non-empty. A description over 500
        /// characters is cut to its first 511: 600 characters become 511, while 505 stay whole. Any
        /// exception, such as setting the status after headers were sent, is logged and swallowed.
        /// </summary>
        private static void ReturnStatus(HttpResponse response, int code, string description)
        {
            try
            {
                if (description.Length > 0)
                {
		            log(description, false);
                }
                response.StatusCode = code;
                if (description.Length > 0)
                {
                    if (description.Length > 500)
                    {
                        response.StatusDescription = description.Substring(0, Math.Min(description.Length, 511));
                    }
                    else
                    {
                        response.StatusDescription = description;
                    }
                }
            }
            catch (System.Exception ex)
            {
				log(ex, false);
            }
        }
    }
}
