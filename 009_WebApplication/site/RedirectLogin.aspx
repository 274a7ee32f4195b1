<%@ Page Language="C#" %>
<%-- The master page transfers here without a vault login: log in, then back to the page (the "url" parameter). --%>
<%-- Mono's Request.QueryString gives its values back unencoded: a collection of HttpUtility encodes them, as IIS's does. --%>
<% var query = HttpUtility.ParseQueryString(""); query.Add(Request.QueryString); Response.Redirect("login.aspx?" + query); %>
