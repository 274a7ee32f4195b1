namespace GARTANO
{
    public partial class ErrorPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl message;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl messageDiv;
    }
}
