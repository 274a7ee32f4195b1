using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.JScript;
using Newtonsoft.Json;
using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Utils;
using CyviRel.Web.Resources;
using PRIVITOR.Utils;


namespace PRIVITOR.RestHandlers
{
    /// <summary>
	/// A handler for requests for object-specific functions.
	/// </summary>
	public partial class ObjectHandler: RestHandler
	{
        /// <summary>
		/// Gets the automatic metadata.
		/// </summary>
		/// <returns>An array with automatic metadata suggestions.</returns>
        [RestMethod("/objects/automaticmetadata", Method = "POST")]
		public PropertyValueSuggestion[] GetAutomaticMetadata(CyviRel.Web.Service.Structs.Input.AutomaticMetadataRequestInfo requestInfo)
		{
            // Get the parameters from the request.
            CyviRelAPI.ObjVer objVer = requestInfo.ObjVer == null ? new CyviRelAPI.ObjVer() : requestInfo.ObjVer.toMFType();

            // Make sure that the version is the latest if the object is checked out (and has checked-in versions).
            if (requestInfo.ObjVer != null)
            {
                // Get object info.
                CyviRelAPI.ObjectVersion checkedOutObjVersion = this.LogicContext.Vault.ObjectOperations.GetObjectInfo(objVer, true, false);

                // If the object is checked out, then use the latest checked-in version.
                // Note: we want to check if the object is checked out, sincewe don't necessarily
                //       have the correct version information e.g. from client requests.
                if (checkedOutObjVersion != null
                    && checkedOutObjVersion.ThisVersionCheckedOut
                    && checkedOutObjVersion.LatestCheckedInVersion != 0)
                {
                    // The version number from the request is not used here; the object's latest
                    // version is fetched by ID instead.
                    objVer = this.LogicContext.Vault.ObjectOperations.GetLatestObjVer(objVer.ObjID, false, false);
                }
            }

            // Fetch the given IDs.
            CyviRelAPI.IDs uploadIDs = new CyviRelAPI.IDs();
            // With no upload IDs the collection is passed empty rather than null. Each ID is added
            // at index 0.
            if (requestInfo.UploadIds != null)
                foreach (int id in requestInfo.UploadIds)
                    uploadIDs.Add(0, id);

            // Convert the property values.
            CyviRelAPI.PropertyValues propertyValues = requestInfo.PropertyValues == null ? new CyviRelAPI.PropertyValues() : PropertyValue.ParseProperties(requestInfo.PropertyValues);

            // Pass the metadata provider IDs.
            CyviRelAPI.Strings metadataProviderIds = new CyviRelAPI.Strings();
            if (requestInfo.MetadataProviderIds != null)
            {
                // Only non-empty provider IDs are added, and each keeps its index from the request
                // list, so the indices have gaps wherever blank entries were skipped.
                for (int metadataProviderIndex = 0; metadataProviderIndex < requestInfo.MetadataProviderIds.Count; metadataProviderIndex++)
                    if (requestInfo.MetadataProviderIds[metadataProviderIndex] != "")
                        metadataProviderIds.Add(metadataProviderIndex, requestInfo.MetadataProviderIds[metadataProviderIndex]);
            }

            // Pass the CustomData as is or use an empty value.
            string CustomData = (requestInfo.CustomData != null) ? (requestInfo.CustomData) : ("");

            // Get the result.
            return PropertyValueSuggestion.ParseSuggestions(this.LogicContext.Vault.AutomaticMetadataOperations.GetAutomaticMetadata(
                uploadIDs,
                requestInfo.ObjectType,
                objVer,
                propertyValues,
                metadataProviderIds,
                CustomData).PropertyValueSuggestions).ToArray();
		}

        /// <summary>
        /// Handles a request for an object file preview.
        /// </summary>
        /// <param name="objVer">The object to show the preview for.</param>
        /// <param name="fileVer">The file to show the preview for.</param>
        protected void GetObjectFilePreview(CyviRelAPI.ObjVer objVer, CyviRelAPI.FileVer fileVer)
        {
            string widthParam = this.GetParameter("width", "");
            string heightParam = this.GetParameter("height", "");
            string sizeParam = this.GetParameter("size", "32");
            // An explicit width or height wins over size, and size fills whichever is missing. For
            // example, size=64&height=20 gives 64x20, and no parameters at all gives 32x32.
            int width = Parser.ParseInteger(widthParam != "" ? widthParam : sizeParam, "width");
            int height = Parser.ParseInteger(heightParam != "" ? heightParam : sizeParam, "height");
            // Icons are allowed only when allowIcon is "true" in any letter case; any other value,
            // or none, means no icon.
            bool getIcon = GetParameter("allowIcon", "false").ToLower() == "true";

            byte[] data = (byte[])this.LogicContext.Vault.ObjectOperations.GetThumbnailAsBytes(objVer, fileVer, width, height, getIcon);
            
            this.HttpContext.Response.BinaryWrite(data);
            this.HttpContext.Response.ContentType = "image/png";
        }

        /// <summary>
        /// Shows an empty preview file with either size of 1x1 or the defined width and height parameters.
        /// </summary>
        protected void GetEmptyPreview()
        {
            int width;
            int height;

            // If "force" is "size", then take a size from the request.
            if (this.GetParameter("force", "false").ToLower() == "size")
            {
                // This uses the same width/height/size fallback as the file preview, so
                // force=size&size=48 gives a 48x48 image. The force value is lower-cased first, so
                // "Size" also matches.
                string widthParam = this.GetParameter("width", "");
                string heightParam = this.GetParameter("height", "");
                string sizeParam = this.GetParameter("size", "32");
                width = Parser.ParseInteger(widthParam != "" ? widthParam : sizeParam, "width");
                height = Parser.ParseInteger(heightParam != "" ? heightParam : sizeParam, "height");
            }
            else
            {
                // Unless the default is overridden, we'll serve a 1x1 empty image.
                width = 1;
                height = 1;
            }

            // Create the actual empty file.
            Bitmap bm = new Bitmap(width, height);
            using (Graphics gfx = Graphics.FromImage(bm))
            {
                // Every pixel is set to fully transparent, so the image shows nothing over any
                // background.
                gfx.Clear(Color.Transparent);
            }
            MemoryStream ms = new MemoryStream();
            // PNG keeps the transparency and matches the content type set below.
            bm.Save(ms, ImageFormat.Png);

            // Return the content.
            HttpContext.Response.BinaryWrite(ms.GetBuffer());
            HttpContext.Response.ContentType = "image/png";
        }

        /// <summary>
        /// Gets an object version and its properties.
        /// </summary>
        /// <param name="typeIDParam">The type of the object.</param>
        /// <param name="objectIDParam">The object ID.</param>
        /// <param name="versionParam">The object version (or "latest" or "").</param>
        /// <returns>The object version and its properties.</returns>
        protected CyviRelAPI.ObjectVersionAndProperties GetObjectVersionAndProperties(string typeIDParam, string objectIDParam, string versionParam)
        {
            CyviRelAPI.ObjVer objVer = Parser.GetObjVer(typeIDParam, objectIDParam, versionParam, true);
            
            CyviRelAPI.ObjectVersionAndProperties result = null;
            if (objVer.IsLatest())
            {
                // Get the version information (as the get by object call expects specific version).
                CyviRelAPI.ObjID objID = objVer.ObjID;
                // The second argument is true here, while the by-version call below passes false.
                result = LogicContext.Vault.ObjectOperations.GetLatestObjectVersionAndProperties(objID, true, false);
            }
            else
            {
                // Get the object properties by version.
                result = LogicContext.Vault.ObjectOperations.GetObjectVersionAndProperties(objVer, false);
            }

            return result;
        }
    }
}
