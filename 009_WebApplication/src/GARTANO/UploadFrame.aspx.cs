/*
 * Handles a file upload posted from an upload frame, in one of three modes chosen by the type
 * request value. Store uploads files for a new object, add attaches files to an existing object
 * version, and replace overwrites one file of a version. On POST the page builds a REST path and
 * method and hands them, with the page's HttpContext, to RestHandlerFactory.GetObject. The results
 * go into public properties that the page reads: FileUpload for store; for add and replace, the
 * returned ObjectVersion as JSON with HTML-encoded names; and for add, also a JSON list of
 * duplicates. Handler failures are shown through errorText, and a GET request only validates the
 * type.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using CyviRel.Web.Service.Structs;
using PRIVITOR.RestHandlers;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;
using System.Web;
using PRIVITOR.Utils;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace GARTANO
{
    public partial class UploadFrame : System.Web.UI.Page
    {
        /// <summary>
        /// Matched against the lowercased type value; an unknown value throws ArgumentException in
        /// Page_Load.
        /// </summary>
        enum UploadType
        {
            Store,
            Add,
            Replace,
        }

        /// <summary>
        /// Set only by a store upload, and always as an array, even when the handler returns a
        /// single UploadInfo.
        /// </summary>
        public UploadInfo[] FileUpload { get; protected set; }
        /// <summary>
        /// JSON of the ObjectVersion returned by add or replace, with its title and file names
        /// HTML-encoded.
        /// </summary>
        public string SerializedObjectVersion { get; protected set; }
        public string UploadTypeParameter { get; protected set; }
        public int Index { get; protected set; }
        public bool IsSingleFile { get; set; }
        /// <summary>
        /// JSON array built from DuplicateFilesUploadFailed; set only in add mode and only when the
        /// call succeeded.
        /// </summary>
        public string SerializedduplicateFiles { get; set; }

        protected System.Web.UI.HtmlControls.HtmlGenericControl errorText;
        protected System.Web.UI.HtmlControls.HtmlInputFile file;

        protected void Page_Load(object sender, EventArgs e)
        {
            this.UploadTypeParameter = this.Request["type"];
            // Convert.ToBoolean turns a missing value into false. Any text other than true or
            // false, in any letter case, throws FormatException.
            this.IsSingleFile = Convert.ToBoolean(Request["isSingleFile"]);
            if (String.IsNullOrEmpty(this.UploadTypeParameter))
                this.UploadTypeParameter = "store";

            // Lowercasing makes the type case-insensitive, so Store and ADD are both accepted.
            this.UploadTypeParameter = this.UploadTypeParameter.ToLower();
            
            UploadType type;
            switch (this.UploadTypeParameter)
            {
                case "store":   // new object
                    type = UploadType.Store;
                    break;
                case "add":     // new source file for existing object
                    type = UploadType.Add;
                    break;
                case "replace":     // new version for existing object
                    type = UploadType.Replace;
                    break;
                default:
                    throw new ArgumentException("Bad upload type argument");
            }
         
            // Only a POST carries the upload; any other method stops after the type check.
            if (this.Request.HttpMethod.ToUpper() == "POST")
            {
                PRIVITOR.RestHandlerFactory handlerFactory = new PRIVITOR.RestHandlerFactory();
                if (type == UploadType.Store)
                {
                    try
                    {
                        // The store endpoint returns a Union that holds either one UploadInfo or
                        // an array of them. Both shapes are normalized into the FileUpload array.
                        var rv = (Union)handlerFactory.GetObject("/filesws", "POST", this.Context);
                        if (rv.ValueType.IsArray)
                            this.FileUpload = (UploadInfo[])rv.Value;
                        else
                        {
                            this.FileUpload = new UploadInfo[1];
                            this.FileUpload[0] = (UploadInfo)rv.Value;
                        }

                    }
                    catch (Exception ex)
                    {
                        errorText.InnerText = ex.InnerException.Message;
                    }
                }
                else
                {
                    // GetQueryString throws when a value is missing or empty. These calls sit
                    // outside any try, so the exception leaves Page_Load.
                    var objectType = this.GetQueryString("objectType");
                    var objectId = this.GetQueryString("objectID");
                    var objectVersion = this.GetQueryString("objectVersion");
                    string phpName;
                    string strMethod;
                    // Add posts to the version's files collection, and replace puts to a single
                    // file. For example, type 0, id 12, version 3 and file 7 give
                    // /objects/0/12/3/files/7 with PUT.
                    if (type == UploadType.Add)
                    {
                        phpName = string.Format("/objects/{0}/{1}/{2}/files", objectType, objectId, objectVersion);
                        strMethod = "POST";
                    }
                    else
                    {
                        var fileId = this.GetQueryString("fileID");
                        phpName = string.Format("/objects/{0}/{1}/{2}/files/{3}", objectType, objectId, objectVersion, fileId);
                        strMethod = "PUT";
                    }
                    ObjectVersion rv = null;
                    List<string> duplicateList = null;
                    try
                    {
                        if (type == UploadType.Add)
                        {
                            phpName = string.Format("/objects/{0}/{1}/{2}/files", objectType, objectId, objectVersion);
                            strMethod = "POST";
                            duplicateList = new List<string>();
                            // Add returns an ExtendedObjectVersion, which carries the names of
                            // files refused as duplicates alongside the updated version.
                            var objectVersions = (ExtendedObjectVersion)handlerFactory.GetObject(phpName, strMethod, this.Context);
                            duplicateList = objectVersions.DuplicateFilesUploadFailed.ToList();
                            rv = objectVersions;
                        }
                        else
                        {
                            var fileId = this.GetQueryString("fileID");
                            phpName = string.Format("/objects/{0}/{1}/{2}/files/{3}", objectType, objectId, objectVersion, fileId);
                            strMethod = "PUT";
                            rv = (ObjectVersion)handlerFactory.GetObject(phpName, strMethod, this.Context);
                        }
                    }
                    catch (Exception)
                    {
                        // The localized alert is HTML-decoded because InnerText encodes it again
                        // when rendering. The file input is hidden after a failed add or replace.
                        errorText.InnerText = HttpUtility.HtmlDecode(CyviRel.Web.Service.I18n.GetString("Alerts.OperationFailed"));
                        file.Visible = false;
                    }

                    // Have to encode the returned object info before we serialize it: the strings we get directly from
                    // CyviRel are not encoded.
                    if (rv != null)
                    {
                        rv.Title = Helper.HtmlEncode(rv.Title);
                        foreach (var oFile in rv.Files)
                        {
                            oFile.Name = Helper.HtmlEncode(oFile.Name);
                        }

                        var tw = new StringWriter();
                        // The serializer comes from RestHandlerFactory rather than a default
                        // JsonSerializer, so its settings are the factory's.
                        var serializer = PRIVITOR.RestHandlerFactory.GetJsonSerializer();
                        JsonWriter jw = new JsonTextWriter(tw);
                        // Output is indented unless Minified is true. A missing setting converts
                        // to false, so the default is indented.
                        if (!Convert.ToBoolean(ConfigurationManager.AppSettings["Minified"]))
                        {
                            jw.Formatting = Newtonsoft.Json.Formatting.Indented;
                        }
                        serializer.Serialize(jw, rv);
                        this.SerializedObjectVersion = tw.ToString();

                        //Serialize titles of physical files having duplicate name
                        if (duplicateList != null)
                        {
                            // A fresh writer is needed because tw already holds the version JSON.
                            // This second writer keeps default formatting even when the first one
                            // was indented.
                            tw = new StringWriter();
                            jw = new JsonTextWriter(tw);
                            serializer.Serialize(jw, duplicateList);
                            this.SerializedduplicateFiles = tw.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Request[key] searches the query string, then form fields, cookies and server variables,
        /// so a posted field also satisfies it. A missing or empty value throws ArgumentException
        /// naming the key.
        /// </summary>
        protected string GetQueryString(string key)
        {
            var rv = this.Request[key];
            if (String.IsNullOrEmpty(rv))
            {
                throw new ArgumentException(string.Format("The parameter '{0}' must be set.", key));
            }
            return rv;
        }
    }
}
