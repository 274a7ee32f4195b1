<%@ Page Language="C#" MasterPageFile="~/GARTANOMaster.master" Inherits="GARTANO.SearchListing" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>SearchListing</h1>
</asp:Content>
