<%@ Page Language="C#" Inherits="GARTANO.WebServiceSSO" %>
<!DOCTYPE html>
<html>
<head><title>CyviRel Web - Single sign-on</title></head>
<body>
    <asp:Literal ID="litError" runat="server" Visible="false" />
    <% if (PopupMode) { %><script>window.close();</script><% } %>
</body>
</html>
