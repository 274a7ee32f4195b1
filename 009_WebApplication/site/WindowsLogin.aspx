<%@ Page Language="C#" Inherits="GARTANO.WindowsLogin" %>
<!DOCTYPE html>
<html>
<head><title>CyviRel Web - Windows login</title></head>
<body>
    <form id="form2" runat="server">
        <asp:ScriptManager ID="ScriptManager2" runat="server" EnablePageMethods="true" />
    </form>
    <h1>Windows login</h1>
    <p id="InvalidVaultError" runat="server"></p>
    <div id="vaults"><%= VaultListAsHtmlWithEncodedValue %></div>
    <p><a id="LinkToLoginPage" runat="server" href="login.aspx?redirectToLoginPage=true">Log in with a user name</a></p>
</body>
</html>
