<%@ Page Language="C#" %>
<%-- The master page transfers here without a vault login: log in, then back to the page (the "url" parameter). --%>
<% Response.Redirect("login.aspx?" + Request.QueryString); %>
