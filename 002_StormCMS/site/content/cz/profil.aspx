<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Můj profil</title>
</head>
<body>
  <form id="form1" runat="server">
    <asp:ScriptManager runat="server" />
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="contentDiv">
      <h1>Můj profil</h1>
      <cms:LoginInfo ID="loginInfo" UnLoggedMessage="Nejste přihlášen." runat="server" />
      <cms:NVControl ID="profileForm" TemplateFile="/content/cz/templates/NVProfile.html" runat="server" />
      <cms:NVUserProfileControl ID="passwordForm" TemplateFile="/content/cz/templates/NVPassword.html" runat="server" />
    </div>
  </form>
</body>
</html>
