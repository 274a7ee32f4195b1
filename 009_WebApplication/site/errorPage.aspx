<%@ Page Language="C#" Inherits="GARTANO.ErrorPage" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>CyviRel Web - Error</title></head>
<body>
    <div id="messageDiv" runat="server"><h1 id="message" runat="server">Error</h1></div>
    <div id="errorDiv" runat="server"></div>
    <p><a href="login.aspx">Log in</a></p>
</body>
</html>
