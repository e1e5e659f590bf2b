<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title></title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="languages"><cms:CMLanguagesControl ID="languages" runat="server" /></nav>
    <cms:CMMenuSelectControl ID="homeSelect" ModuleKey="main" MenuId="20" runat="server" />
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" CreateSubMenu="true" runat="server" /></nav>
    <div id="contentDiv"><cms:CMContentControl ID="homeContent" ModuleKey="main" runat="server" /></div>
    <footer><cms:CMDictionaryControl ID="footer" ModuleKey="footer" runat="server" /> <cms:CMSystemLinkControl ID="adminLink" runat="server" /></footer>
  </form>
</body>
</html>
