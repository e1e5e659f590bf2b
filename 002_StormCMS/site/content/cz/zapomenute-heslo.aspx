<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Zapomenuté heslo</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="contentDiv">
      <h1>Zapomenuté heslo</h1>
      <cms:CMLostPasswordControl ID="lostPassword" SenderMailAddress="cms@stormcms.test"
        ClientMailTemplateFile="LostPasswordMail.html" RedirectUrl="/content/cz/prihlaseni.aspx"
        AlertMessage="Přihlašovací údaje jsme poslali na váš e-mail." runat="server" />
    </div>
  </form>
</body>
</html>
