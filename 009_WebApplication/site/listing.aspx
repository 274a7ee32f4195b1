<%@ Page Language="C#" MasterPageFile="~/GARTANOMaster.master" Inherits="GARTANO.Listing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Listing</h1>
    <ul id="listing"></ul>
    <script>
        // The vault's objects.
        send('GET', 'REST/objects', null, function (xhr) {
            var list = document.getElementById('listing');
            (JSON.parse(xhr.responseText).Items || []).forEach(function (item) {
                var li = document.createElement('li');
                li.textContent = item.Title;
                list.appendChild(li);
            });
        });
    </script>
</asp:Content>
