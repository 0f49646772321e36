<%@ WebHandler Language="C#" Class="BravaLia.CrmWeb.Prom.InterFaceHandler" %>
