<%@ WebHandler Language="C#" Class="GARTANO.SetPresharedKeyHandler" %>
