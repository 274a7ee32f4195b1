<%@ Page Language="C#" Inherits="GARTANO.login" %>
<!DOCTYPE html>
<html>
<head>
    <title>CyviRel Web</title>
    <meta name="gartano-csrftoken" content="<%= gartano_csrf_token %>" />
</head>
<body>
    <form id="frmClose" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" EnablePageMethods="true" />
    </form>
    <h1>Log in</h1>
    <p id="error" style="<%= showError == "true" ? "" : "display:none" %>"><%= errorMessageAsHtmlEncoded %></p>
    <form id="loginForm" onsubmit="logIn(); return false;">
        <label>User name <input id="username" autocomplete="username" /></label>
        <label>Password <input id="password" type="password" autocomplete="current-password" /></label>
        <button type="submit">Log in</button>
    </form>
    <script>
        // Log in through the REST service (PUT /session), then pick a vault (Vaults.aspx) unless the request names one.
        var targetVault = '<%= HttpUtility.JavaScriptStringEncode(targetVault ?? "") %>';
        var target = '<%= HttpUtility.JavaScriptStringEncode(targetSiteAfterLogin) %>';
        function logIn() {
            var xhr = new XMLHttpRequest();
            xhr.open('PUT', 'REST/session');
            xhr.setRequestHeader('Content-Type', 'application/json');
            var token = document.querySelector('meta[name=gartano-csrftoken]').content;
            if (token) xhr.setRequestHeader('gartano-csrftoken', token);
            xhr.onload = function () {
                if (xhr.status == 200)
                    location.href = targetVault ? target : 'Vaults.aspx?url=' + target;  // target is URL-encoded already
                else {
                    var error = document.getElementById('error');
                    try { error.textContent = JSON.parse(xhr.responseText).Message; } catch (e) { error.textContent = xhr.statusText; }
                    error.style.display = '';
                }
            };
            var login = { Username: document.getElementById('username').value, Password: document.getElementById('password').value };
            if (targetVault) login.VaultGuid = targetVault;
            xhr.send(JSON.stringify(login));
        }
    </script>
</body>
</html>
