<%@ WebService Language="c#" Codebehind="RegistrationFS.asmx.cs" Class="EvreRio.RaldeTecRegistration" %>
