<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Přihlášení</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="contentDiv">
      <h1>Přihlášení</h1>
      <cms:NVLoginControl ID="login" TemplateFile="/content/cz/templates/NVLogin.html" runat="server" />
      <p><a href="registrace.aspx">Registrace</a> | <a href="zapomenute-heslo.aspx">Zapomenuté heslo</a> | <a href="profil.aspx">Můj profil</a></p>
    </div>
  </form>
</body>
</html>
