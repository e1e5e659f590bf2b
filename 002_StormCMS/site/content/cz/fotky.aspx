<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Pošlete fotky</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <cms:CMNewObjectControl ID="photo" ObjectName="WM03_Gallery" ModuleKey="fotky" CreateObject="true" SaveControlsIds="photos"
      AntispamTimeout="0" AlertMessage="Děkujeme, fotky jsou uložené." TemplateFile="fotky.html" runat="server" />
  </form>
</body>
</html>
