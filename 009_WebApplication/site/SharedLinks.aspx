<%@ Page Language="C#" Inherits="GARTANO.SharedLinks" %>
<!DOCTYPE html>
<html>
<head runat="server"><title></title></head>
<body>
    <h1><%: ShareTitle %></h1>
    <p><%: ErrorMessage %></p>
    <% if (canDownload) { %><a id="download" href="<%: fileDowloadUrl %>">Download</a><% } %>
</body>
</html>
