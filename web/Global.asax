<%@ Application Language="C#" Inherits="BravaLia.CrmWeb.Prom.Global" %>
