<%@ Page Language="C#" Inherits="GARTANO.ResourceNotFoundErrorPage" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><title>CyviRel Web - Not found</title></head>
<body>
    <div id="errorDiv" runat="server"><h1>The resource was not found.</h1></div>
</body>
</html>
