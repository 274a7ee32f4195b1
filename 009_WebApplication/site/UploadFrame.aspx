<%@ Page Language="C#" Inherits="GARTANO.UploadFrame" %>
<!DOCTYPE html>
<html>
<head><title>Upload</title></head>
<body>
    <form method="post" enctype="multipart/form-data">
        <input id="file" name="file" type="file" runat="server" />
        <button type="submit">Upload</button>
    </form>
    <p id="errorText" runat="server"></p>
    <script>
        var uploadType = '<%= HttpUtility.JavaScriptStringEncode(UploadTypeParameter) %>';
        var objectVersion = <%= SerializedObjectVersion ?? "null" %>;
        var duplicateFiles = <%= SerializedduplicateFiles ?? "null" %>;
        var fileUpload = <%= FileUpload == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(FileUpload, new Newtonsoft.Json.JsonSerializerSettings { StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeHtml }) %>;
    </script>
</body>
</html>
