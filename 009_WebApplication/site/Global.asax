<%@ Application Language="C#" Inherits="GARTANO.Global" %>
