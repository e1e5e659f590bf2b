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
    <cms:CMBasketControl ID="basket" ModuleKey="catalog" runat="server" />
    <p><a href="/content/cz/katalog.aspx?catalog=3000">Pokračovat v nákupu</a> | <a href="/content/cz/objednavka.aspx">Objednat</a></p>
  </form>
</body>
</html>
