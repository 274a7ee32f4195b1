<%@ Page Language="C#" Inherits="GARTANO.Vaults" %>
<!DOCTYPE html>
<html>
<head><title>CyviRel Web - Vaults</title></head>
<body>
    <h1>Vaults</h1>
    <p><asp:Label ID="username" runat="server" /></p>
    <p><%: Message %></p>
    <p><%: ErrorMessage %></p>
    <div id="vaults"><asp:PlaceHolder ID="vaultList" runat="server" /></div>
</body>
</html>
