namespace GARTANO
{
	public partial class login
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm frmClose;

		protected global::System.Web.UI.ScriptManager ScriptManager;
	}
}
