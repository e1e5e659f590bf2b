<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Poptávka</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <h1>Poptávka zboží</h1>
    <cms:CMOrderControl ID="demand" ModuleKey="poptavka" OrderNumberPrefix="P-" AlertMessage="Poptávka {Number} je odeslána." AdminMailAddress="obchod@stormcms.test" SenderMailAddress="obchod@stormcms.test"
      AdminMailSubject="Poptávka {Number}" ClientMailSubject="Vaše poptávka {Number}" runat="server" />
  </form>
</body>
</html>
