<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Katalog</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="basketInfo"><cms:CMBasketInfoControl ID="basketInfo" ModuleKey="catalog" runat="server" /> <a href="/content/cz/kosik.aspx">Košík</a></div>
    <div id="action"><cms:CMCatalogActionControl ID="action" ActionName="novinka" runat="server" /></div>
    <div id="filter"><cms:CMUserFieldsFilterControl ID="filter" TreeRequestName="catalog" runat="server" /></div>
    <div id="products"><cms:CMCatalogControl ID="catalog" ModuleKey="catalog" TreeParamName="catalog" AllowRoot="true" PageSize="2"
      BasketButtonId="basketAdd_{id}" BasketCountId="basketCount_{id}" RedirectUrl="/content/cz/kosik.aspx"
      ItemTemplateFile="produkt-seznam.html" DetailTemplateFile="produkt.html" runat="server" /></div>
    <div id="navigation"><cms:CMCatalogNavigationControl ID="navigation" ModuleKey="catalog" DataFilter="WM05_Visibility=1" runat="server" /></div>
  </form>
</body>
</html>
