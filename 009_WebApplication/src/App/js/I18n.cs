/*
 * Emits a JavaScript file that passes the translated resources from I18n.GetTranslations() to
 * MFNamespace('GARTANO.I18n', ...). Json.NET serializes them straight into the response, indented
 * unless the Minified app setting is "true".
 */
using CyviRel.Web.Service;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Web;
using System.Web.Configuration;
using System.Web.Services;

namespace GARTANO.js
{
    [WebService(Namespace = "http://velderix.com/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]

    public class I18nJs : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/javascript";

            var output = context.Response.Output;
            output.Write("MFNamespace('GARTANO.I18n', ");

            var serializer = new JsonSerializer();
            var writer = new JsonTextWriter(context.Response.Output);
            if (!Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Minified"]))
            {
                writer.Formatting = Formatting.Indented;
            }
            // This write sits between the "MFNamespace(" prefix and the closing ");", and the
            // three writes together form one call.
            serializer.Serialize(writer, I18n.GetTranslations().TranslatedResources);

            output.Write(");");
        }

       public bool IsReusable
       {
            get { return false; }
       }
    }
}
