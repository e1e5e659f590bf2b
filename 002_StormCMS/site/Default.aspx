<%@ Page Language="C#" %>
<% Response.Redirect("~/" + StormCMS.StormCMSSystem.DefaultLanguage + "/index.html" + Request.Url.Query); %>
