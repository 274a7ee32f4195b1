using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Web.Service.Structs;
using CyviRel.Web.Service.Structs.CyviRelAPIJSON;

namespace PRIVITOR.Utils
{
    /// <summary>
    /// UI data that the web client stores per user in the vault's named-value storage, one namespace per kind.
    /// </summary>
    public abstract class UIDataBase
    {
        protected readonly MivaLia.LogicContext context;
        private readonly string kind;

        protected UIDataBase(MivaLia.LogicContext context, string kind)
        {
            this.context = context;
            this.kind = kind;
        }

        private string Namespace { get { return "CyviRel.Web.UIData." + kind + "." + context.Vault.CurrentLoggedInUserID; } }

        public object GetValue(string key)
        {
            var values = context.Vault.NamedValueStorageOperations.GetNamedValues(CyviRelAPI.MFNamedValueType.MFUserDefinedValue, Namespace);
            return values.Contains(key) ? values[key] : "";
        }

        protected void SetValue(string key, object value)
        {
            var values = new CyviRelAPI.NamedValuesClass();
            values[key] = value;
            context.Vault.NamedValueStorageOperations.SetNamedValues(CyviRelAPI.MFNamedValueType.MFUserDefinedValue, Namespace, values);
        }

        public object GetUIData(string key)
        {
            object value = GetValue(key);
            bool flag;
            return bool.TryParse(Convert.ToString(value), out flag) ? (object)flag : null;
        }

        public void WriteUIData(string key, bool state) { SetValue(key, state.ToString()); }
    }

    /// <summary>The metadata card's stored states (e.g. which sections are open).</summary>
    public class UIDataForMetadatacard : UIDataBase
    {
        public UIDataForMetadatacard(MivaLia.LogicContext context) : base(context, "MetadataCard") { }
    }

    /// <summary>The user's stored settings of the web client.</summary>
    public class UIDataForUserSetting : UIDataBase
    {
        public UIDataForUserSetting(MivaLia.LogicContext context) : base(context, "UserSetting") { }
    }

    /// <summary>The annotation viewer's state and type.</summary>
    public class UIDataForAnnotations : UIDataBase
    {
        public UIDataForAnnotations(MivaLia.LogicContext context) : base(context, "Annotations") { }

        public object GetAnnotationState() { return GetValue("State"); }

        public void CreateKeyForAnnotationState(string key, string state) { SetValue(key, state); }
    }

    /// <summary>The template dialog's recent and default templates of each object type, kept in the session.</summary>
    public class TemplateDialogState
    {
        private readonly MivaLia.LogicContext context;

        public TemplateDialogState(MivaLia.LogicContext context)
        {
            this.context = context;
        }

        public List<ObjectTemplateSelectorItem> GetRecentTemplates(int objectType)
        {
            return context.Session["RecentTemplates:" + objectType] as List<ObjectTemplateSelectorItem> ?? new List<ObjectTemplateSelectorItem>();
        }

        /// <summary>Class to default template.</summary>
        public Dictionary<int, int> GetDefaultTemplates(int objectType)
        {
            return context.Session["DefaultTemplates:" + objectType] as Dictionary<int, int> ?? new Dictionary<int, int>();
        }

        /// <summary>The folder of the blank file templates of an object type (Templates\&lt;type&gt; in the application).</summary>
        public static string GetTemplatePath(int objectType)
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", objectType.ToString());
        }
    }
}

namespace PRIVITOR
{
    /// <summary>The server asks for an electronic signature before the operation; the client shows the request and retries with the answers.</summary>
    public class ESignException : Exception
    {
        /// <summary>The text by which the server's error is known as a signature request.</summary>
        public const string ErrorMessage = "Electronic signature required";

        public ESignException(string request, MivaLia.LogicContext context, List<CyviRel.Web.Service.Structs.CyviRelAPIJSON.ESignResponse> responses = null)
            : base(ErrorMessage + (request == null ? "" : ": " + request))
        {
            Request = request;
            Responses = responses;
        }

        public string Request { get; private set; }
        public List<CyviRel.Web.Service.Structs.CyviRelAPIJSON.ESignResponse> Responses { get; private set; }
    }
}
