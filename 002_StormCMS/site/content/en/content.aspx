<%@ Page Language="C#" Inherits="StormCMS.Content" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title></title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="languages"><cms:CMLanguagesControl ID="languages" runat="server" /></nav>
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" RequestContentId="id" CreateSubMenu="true" runat="server" /></nav>
    <nav id="breadcrumb"><cms:CMNavigationControl ID="navigation" MenuModuleKey="main" MenuParamName="id" TreeParamName="treeParent" runat="server" /></nav>
    <div id="contentDiv" runat="server"></div>
    <footer><cms:CMDictionaryControl ID="footer" ModuleKey="footer" runat="server" /> <cms:CMSystemLinkControl ID="adminLink" runat="server" /></footer>
  </form>
</body>
</html>
