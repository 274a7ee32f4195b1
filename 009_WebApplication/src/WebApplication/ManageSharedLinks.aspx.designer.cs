namespace GARTANO
{
    public partial class ManageSharedLinks
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
