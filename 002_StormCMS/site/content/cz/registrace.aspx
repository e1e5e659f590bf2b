<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Registrace</title>
</head>
<body>
  <form id="form1" runat="server">
    <asp:ScriptManager runat="server" />
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="contentDiv">
      <h1>Registrace</h1>
      <cms:CMRegistrationControl ID="registration" ModuleKey="users" SenderMailAddress="cms@stormcms.test"
        ClientMailTemplateFile="RegistrationMail.html" RedirectUrl="/content/cz/prihlaseni.aspx"
        AlertMessage="Děkujeme za registraci. Na váš e-mail jsme poslali odkaz, kterým ji potvrdíte." runat="server" />
    </div>
  </form>
</body>
</html>
