<%@ Application Codebehind="Global.asax.cs" Inherits="EvreRio.Global" %>
