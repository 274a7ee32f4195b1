<%@ Page Language="C#" MasterPageFile="~/GARTANOMaster.master" Inherits="GARTANO.ManageListing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>ManageListing</h1>
</asp:Content>
