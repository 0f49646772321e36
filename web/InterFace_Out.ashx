<%@ WebHandler Language="C#" Class="BravaLia.CrmWeb.Prom.InterFace_OutHandler" %>
