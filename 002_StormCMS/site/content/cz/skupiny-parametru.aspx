<%@ Page Language="C#" Inherits="StormCMS.AdminPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Skupiny parametrů kategorie</title>
</head>
<body>
  <form id="form1" runat="server">
    <%-- skupiny-parametru.aspx?catalog=<WM04 id>: which parameter groups (WM29) the category offers (WM38) --%>
    <cms:CMNewObjectControl ID="category" ObjectName="WM04_Tree" ModuleKey="catalog" RequestIdName="catalog" SaveControlsIds="groups"
      AntispamTimeout="0" TemplateFile="skupiny-parametru.html" AlertMessage="Skupiny parametrů kategorie {Title} jsou uloženy." runat="server">
    </cms:CMNewObjectControl>
  </form>
</body>
</html>
