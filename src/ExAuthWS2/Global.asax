<%@ Application Codebehind="Global.asax.cs" Inherits="MIBELOR.OTX.ExAuthWS2.MvcApplication" Language="C#" %>
