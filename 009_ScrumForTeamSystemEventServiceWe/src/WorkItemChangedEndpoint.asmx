<%@ WebService Language="C#" Class="ScrumForTeamSystem.EventService.WebService.WorkItemChangedEndpoint, ScrumForTeamSystem.EventService.WebService" %>
