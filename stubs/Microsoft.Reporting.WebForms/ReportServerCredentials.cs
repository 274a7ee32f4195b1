// Stand-in for Microsoft.Reporting.WebForms (the ReportViewer web control, a third-party
// assembly that is not served here). Only what 009's ReportAuthentication.cs uses: the
// credentials contract that a ReportViewer asks of its report server credentials.
using System.Net;
using System.Security.Principal;

namespace Microsoft.Reporting.WebForms
{
    public interface IReportServerCredentials
    {
        WindowsIdentity ImpersonationUser { get; }

        ICredentials NetworkCredentials { get; }

        bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority);
    }
}
