<%@ Page Language="C#" %>
<%-- The home page: the listing of the vault, with the request's parameters. --%>
<% Response.Redirect("listing.aspx" + Request.Url.Query); %>
