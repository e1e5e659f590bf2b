<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title></title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="contentDiv"><cms:CMContentControl ID="homeContent" ModuleKey="main" runat="server" /></div>
  </form>
</body>
</html>
