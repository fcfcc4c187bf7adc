<%@ WebService Language="c#" Codebehind="Registration.asmx.cs" Class="EvreRio.RaldeTecRegistration" %>
