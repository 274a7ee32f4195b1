/*
 * Serves shared links to anonymous callers: one endpoint returns a link's file info and another
 * streams the file itself. Each request opens a CyviRelAnonymousConnection without login, sends
 * the client IP as a named value, and disconnects when the using block ends. GetSharedFileInfo
 * caches the info in the ASP.NET session under the access key. DownloadPublicFile reads that cache
 * first and fetches the info again only when the session holds nothing for the key. The download
 * answers 304 for a fresh If-Modified-Since date; otherwise it writes headers and copies the file
 * block by block to an unbuffered response.
 */
using CyviRel.Web.Service;
using CyviRelAPI;
using PRIVITOR.RestFilters;
using System;
using System.Linq;
using System.Text;
using System.Web;

namespace PRIVITOR.RestHandlers
{
    public class SharedLinksPublicHandlers : RestHandler
    {
        /// <summary>
        /// Localized once per type load and used as the message of the exception thrown by
        /// ValidateVaultGUIDAndAccessKey.
        /// </summary>
        private static string InvalidSharedLinkErrorMsg = I18n.GetString("SharedLinkInvalid");

        /// <summary>
        /// Gets the shared file information.
        /// This call is done always before accessing the actual content.
        /// </summary>
        /// <param name="vaultGUID">The vault GUID.</param>
        /// <param name="accessKey">The access key.</param>
        /// <returns></returns>
        [RestMethod("/sharedlinks/(guid)/(:path)/sharedfileinfo", RawOutput = true, Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public CyviRel.Web.Service.Structs.SharedFileInfo GetSharedFileInfo(string vaultGUID, string accessKey)
        {

            // Fails before connecting when either value is null, empty or whitespace; a non-GUID
            // string still passes here and throws later at new Guid.
            ValidateVaultGUIDAndAccessKey(vaultGUID, accessKey);

            using (var Connection = new CyviRelAnonymousConnection(LogicContext.Options))
            {
                NamedValues v = new NamedValues();
                TypedValue c_ip = new TypedValue();
                string clientIP = GetClientIP();
                c_ip.SetValue(MFDataType.MFDatatypeText, clientIP);
                // The client IP is passed to the server under the CLIENT_IP key with each
                // shared-link call.
                v["CLIENT_IP"] = clientIP;

                var sharedLinkInfo = new CyviRel.Web.Service.Structs.SharedFileInfo(
                        Connection.Application.SharedLinkPublicOperations.GetSharedLinkInfo(
                        new Guid(vaultGUID)
                        , accessKey
                        ,v));
                //Added to check session value 
                System.Web.HttpContext.Current.Session[accessKey] = sharedLinkInfo;
                //END: Added to check session value 
                return sharedLinkInfo;
            }
        }

        /// <summary>
        /// Gets the content for a shared file.
        /// </summary>
        /// <param name="vaultGUID">The vault GUID.</param>
        /// <param name="accessKey">The access key.</param>
        [RestMethod("/sharedlinks/(guid)/(:path)/content", RawOutput = true, Method = "GET")]
        [MethodSecurity(MethodSecurity.None)]
        public void GetSharedFileContent(string vaultGUID, string accessKey)
        {
            // Empty arguments are not checked on this path; a malformed GUID makes new Guid throw
            // inside DownloadPublicFile.
            DownloadPublicFile(vaultGUID, accessKey);
        }

        /// <summary>
        /// Actually downloads the public file.
        /// </summary>
        /// <param name="vaultGUID">The vault GUID.</param>
        /// <param name="accessKey">The access key.</param>
        private void DownloadPublicFile(string vaultGUID, string accessKey)
        {
            using (var Connection = new CyviRelAnonymousConnection(LogicContext.Options))
            {
                NamedValues v = new NamedValues();
                TypedValue c_ip = new TypedValue();
                string clientIP = GetClientIP();
                c_ip.SetValue(MFDataType.MFDatatypeText, clientIP);
                v["CLIENT_IP"] = clientIP;

                Guid vaultGuid = new Guid(vaultGUID);
                SharedLinkPublicOperations sharedLinkPublicOperations = Connection.Application.SharedLinkPublicOperations;

                //Added to check token
                CyviRel.Web.Service.Structs.SharedFileInfo sharedLink = (CyviRel.Web.Service.Structs.SharedFileInfo)System.Web.HttpContext.Current.Session[accessKey];
                // Falls back to a fresh server lookup when the info call was not made earlier in
                // this session or the session entry is gone.
                if (sharedLink == null)
                {
                    sharedLink = new CyviRel.Web.Service.Structs.SharedFileInfo(sharedLinkPublicOperations.GetSharedLinkInfo(vaultGuid, accessKey, v));
                }
                //END : Added to check token

                HttpContext.Response.BufferOutput = false;
                // With buffering off, each flushed block goes to the client as soon as it is read,
                // instead of the whole file being held first.
                HttpContext.Response.Buffer = false;

                // The title is encoded for the header, and the extension, when present, is
                // appended after a dot.
                string filename = PRIVITOR.Utils.Helper.EncodeDocumentFileName(sharedLink.Title);
                if (!string.IsNullOrEmpty(sharedLink.Extension))
                    filename = string.Format("{0}.{1}", filename, sharedLink.Extension);

                var reqDate = HttpContext.Request.Headers["If-Modified-Since"];
                var reqContentHash = HttpContext.Request.Headers["If-None-Match"];



                // The conditional check runs when either header is present, but only the
                // If-Modified-Since date decides the outcome.
                if (!string.IsNullOrEmpty(reqDate) || !string.IsNullOrEmpty(reqContentHash))
                {
                    // check if the server content has changed
                    bool hasModifications = true;


                    DateTime dt;
                    // One second of slack absorbs the sub-second part the header date lacks. With
                    // a change time of 10:00:00.4 UTC, a header of 10:00:00 is at least
                    // 09:59:59.4, so the reply is 304. An unparsable date keeps hasModifications
                    // true.
                    if (DateTime.TryParse(reqDate, out dt)
                        &&
                        dt.ToUniversalTime() >= sharedLink.ChangeTimeUtc.AddSeconds(-1)
                        )
                    {
                        hasModifications = false;
                    }

                    if (hasModifications == false)
                    {
                        // not modified -> return status 304 and no content
                        HttpContext.Response.StatusCode = 304;
                        HttpContext.Response.SuppressContent = true;
                        return;
                    }
                }

                var format = GetParameter("format", "native");

                // Decide if content is shown in browser (inline) or downloaded (attachment)
                var contentDisposition = "attachment";

                // The content type comes from the extension's MIME mapping, with a generic binary
                // type when no mapping is found.
                HttpContext.Response.ContentType = CyviRel.Web.Service.Utils.MimeMapping.GetMimeMapping(sharedLink.Extension) ?? "application/octet-stream";

                HttpContext.Response.AppendHeader("Content-Disposition", contentDisposition +
                    "; filename=\"" + filename + "\""
                    );

                CyviRelAPI.FileDownloadSession downloadSession =
                    sharedLinkPublicOperations.DownloadSharedFileInBlocks_Begin(
                        vaultGuid, accessKey,
                        v);

                long numReadBytes = 0;
                long fileLength = downloadSession.FileSize;

                var fileLength2 = downloadSession.FileSize;
                // The length is declared up front from the session's file size, so the streamed
                // blocks must add up to exactly this many bytes.
                HttpContext.Response.AppendHeader("Content-Length", fileLength2.ToString());

                HttpContext.Response.Cache.SetLastModified(sharedLink.ChangeTimeUtc);

                // Although Last-Modified is set, these headers ask clients and proxies not to
                // store the content.
                HttpContext.Response.AppendHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                HttpContext.Response.AppendHeader("Pragma", "no-cache");
                HttpContext.Response.AppendHeader("Expires", "0");

                while (true)
                {
                    // The loop ends once the bytes read reach the file size, so a zero-length file
                    // sends no blocks.
                    if (downloadSession.FileSize - numReadBytes <= 0)
                        break;

                    long bytesToRead = downloadSession.FileSize - numReadBytes;
                    int _readBytes = 1024 * 500;
                    // Blocks are 512000 bytes, shorter only for the tail. A 1,200,000-byte file is
                    // read as 512000, 512000 and 176000 bytes at offsets 0, 512000 and 1024000.
                    if (bytesToRead < int.MaxValue && bytesToRead > 0)
                        _readBytes = Math.Min(1024 * 500, (int)bytesToRead);

                    byte[] data = (byte[])sharedLinkPublicOperations.DownloadSharedFileInBlocks_ReadBlock(
                        vaultGuid, accessKey,
                        downloadSession.DownloadID,
                         _readBytes,
                        numReadBytes);
                   
                    HttpContext.Response.OutputStream.Write(data, 0, data.Length);
                    HttpContext.Response.Flush();

                    // Advances by the number of bytes actually returned, which becomes the offset
                    // of the next read.
                    numReadBytes += data.Length;
                }

                // Send final block (should be an empty block) (not required, but it's done like this in other components)
                sharedLinkPublicOperations.DownloadSharedFileInBlocks_ReadBlock(
                    vaultGuid, accessKey,
                    downloadSession.DownloadID,
                    1,
                    numReadBytes);
            }
        }

        private string GetClientIP()
        {
            // A forwarded-for header wins over the socket address, and only the first entry of its
            // comma-separated list is used.
            string ip = HttpContext.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (!string.IsNullOrEmpty(ip))
            {
                var ipRange = ip.Split(',');
                if (ipRange.Length > 0)
                    ip = ipRange[0];
            }
            else
            {
                ip = HttpContext.Request.ServerVariables["REMOTE_ADDR"];
                // An absent REMOTE_ADDR becomes an empty string, so the CLIENT_IP value is never
                // null.
                if (ip == null)
                    ip = string.Empty;			
            }

            return ip;
        }

        private void ValidateVaultGUIDAndAccessKey(string vaultGUID, string accessKey)
        {
            if (string.IsNullOrWhiteSpace(vaultGUID) || string.IsNullOrWhiteSpace(accessKey))
                throw new Exception(InvalidSharedLinkErrorMsg);
        }

        /// <summary>
        /// Holds a server application connected without user login for the life of one using block;
        /// disposing it disconnects once.
        /// </summary>
        private class CyviRelAnonymousConnection : IDisposable
        {
            private bool closed = false;

            public CyviRelAnonymousConnection(MivaLia.Options options)
            {
                Application = new CyviRelServerApplicationClass();
                var additionalInfo = PRIVITOR.Utils.Helper.GetAdditionalInfoAsJSON();

                // Connects in the constructor, so a failed connection throws before the using
                // block gets an object and there is nothing to dispose.
                Application.ConnectWithoutLoginEx2(null, options.ProtocolSequence, options.Server, options.Endpoint, "", "", "", additionalInfo,PRIVITOR.Utils.Helper.IMLCompatibility);
            }

            public CyviRelServerApplication Application
            {
                get;
                set;
            }

            public void Dispose()
            {
                Dispose(true);
            }

            protected virtual void Dispose(bool disposing)
            {
                // This guard makes repeated Dispose calls no-ops, so Disconnect runs at most once.
                if (closed)
                    return;

                if (disposing)
                {
                    DisconnectAnonymous();
                }

                closed = true;
            }

            private void DisconnectAnonymous()
            {
                Application.Disconnect();
            }
        }
    }
}
