<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Objednávka</title>
</head>
<body>
  <form id="form1" runat="server">
    <asp:ScriptManager runat="server" />
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <h1>Objednávka</h1>
    <cms:CMNewOrderControl ID="order" ModuleKey="catalog" OrderDefinitionFile="/content/cz/templates/objednavka.xml"
      OrderNumberPrefix="OBJ-" OrderNumberLength="6" LoadUserFields="Name;Email;Phone" MuzoPaymentType="2"
      AdminMailAddress="obchod@stormcms.test" SenderMailAddress="obchod@stormcms.test"
      AdminMailSubject="Nová objednávka {Number}" ClientMailSubject="Objednávka {Number}"
      RedirectUrl="/content/cz/dekujeme.aspx?objednavka={id}" runat="server" />
  </form>
</body>
</html>
