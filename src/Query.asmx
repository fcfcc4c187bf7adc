<%@ WebService Language="c#" Codebehind="Query.asmx.cs" Class="EvreRio.QueryService" %>
