<%@ Page Language="C#" MasterPageFile="~/GARTANOMaster.master" Inherits="GARTANO.CustomNavigator" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>CustomNavigator</h1>
</asp:Content>
