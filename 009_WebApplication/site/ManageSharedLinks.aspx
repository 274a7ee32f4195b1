<%@ Page Language="C#" Inherits="GARTANO.ManageSharedLinks" %>
<!DOCTYPE html>
<html>
<head><title><%: Title %></title></head>
<body>
    <form id="form1" runat="server">
        <h1><%: ShareTitle %></h1>
        <ul>
        <% if (SharedLinks != null) foreach (var link in SharedLinks) { %>
            <li><%: link.AccessKey %></li>
        <% } %>
        </ul>
    </form>
</body>
</html>
