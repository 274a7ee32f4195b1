<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<script runat="server">
    // Opens (downloads) the file that the request names: V={vault}/object/{type}/{id}/{file}/{version},
    // as the hyperlink handler sends it. Without a login: the login page, which comes back here.
    protected void Page_Load(object sender, EventArgs e)
    {
        var logicContext = MivaLia.LogicContext.Acquire(Context);
        if (!logicContext.IsLoggedOnToApplication)
        {
            Response.Redirect("login.aspx?url=openfile.aspx&" + Request.QueryString);
            return;
        }

        string[] parts = (Request["V"] ?? "").Split('/');
        if (parts.Length != 6 || parts[1] != "object")
            throw new ArgumentException("The link names no file: " + Request["V"]);
        string vault = "{" + parts[0].Trim('{', '}') + "}";
        if (!logicContext.IsLoggedOnToVault || !string.Equals(logicContext.Vault.GetGUID(), vault, StringComparison.OrdinalIgnoreCase))
            logicContext.LogInToVault(vault);

        var objVer = new CyviRelAPI.ObjVer();
        int number; // an empty, "latest" or -1 version is the latest one
        objVer.SetIDs(int.Parse(parts[2]), int.Parse(parts[3]), int.TryParse(parts[5], out number) ? number : -1);
        var version = logicContext.Vault.ObjectOperations.GetObjectInfo(objVer, objVer.Version == -1);
        var file = version.Files.Cast<CyviRelAPI.ObjectFile>().First(f => f.ID == int.Parse(parts[4]));

        var files = logicContext.Vault.ObjectFileOperations;
        var download = files.DownloadFileInBlocks_BeginEx2(version.ObjVer.ObjID, file.FileVer);
        Response.ContentType = "application/octet-stream";
        Response.AddHeader("Content-Disposition", "attachment; filename=\"" + file.Title + (string.IsNullOrEmpty(file.Extension) ? "" : "." + file.Extension) + "\"");
        for (long offset = 0; offset < download.FileSize; offset += 65536)
            Response.BinaryWrite(files.DownloadFileInBlocks_ReadBlock(download.DownloadID, 65536, offset));
    }

    // The file is the whole answer.
    protected override void Render(HtmlTextWriter writer)
    {
        if (Response.ContentType != "application/octet-stream")
            base.Render(writer);
    }
</script>
