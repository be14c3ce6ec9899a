<%@ Application Codebehind="Global.asax.cs" Inherits="Web911.WebApp.MvcApplication" Language="C#" %>
