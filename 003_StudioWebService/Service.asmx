<%@ WebService Language="C#" Class="StudioWebService.Service" %>
