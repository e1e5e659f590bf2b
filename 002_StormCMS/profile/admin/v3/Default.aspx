<%@ Page Language="C#" %>
<%-- The admin home (/admin/, the footer's "Administrace"; web.config urlMappings): the administration of DSystem.aspx with
     the action asked for, else the CMS's objects (tree 100001 of the design), or the login for a visitor --%>
<% Response.Redirect("~/DSystem.aspx" + (Request.Url.Query != "" ? Request.Url.Query
     : EvnoTia.StormSystem.LoggedUser != null ? "?cm_action=system&systemMenu=100001" : "?cm_action=login&backUrl=%2fadmin%2f")); %>
