<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Košík</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <h1>Košík</h1>
    <cms:NVBasketControl ID="basket" ModuleKey="catalog" TemplateFile="/content/cz/templates/NVBasket.html" runat="server" />
    <p><a href="/content/cz/objednavka.aspx">Objednat</a></p>
  </form>
</body>
</html>
