<%@ Page Language="C#" Inherits="StormCMS.AdminPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Objednávky</title>
</head>
<body>
  <form id="form1" runat="server">
    <h1>Objednávky</h1>
    <div id="orders"><cms:CMObjectListControl ID="orders" ObjectName="WM07_Order" ModuleKey="catalog" DataSort="WM07_Date DESC" DataCount="20" runat="server">
      <Template><div class="order"><a href="?id={id}">{Number}</a> {Date:d.M.yyyy HH:mm} {Name} {Email} {PriceTotal:N2} Kč, stav <span class="order-state">{OrderState}</span>, zaplaceno <span class="order-paid">{PayState}</span></div></Template>
    </cms:CMObjectListControl></div>
    <div id="order"><cms:CMNewObjectControl ID="order" ObjectName="WM07_Order" ModuleKey="catalog" AntispamTimeout="0" TemplateFile="objednavka-stav.html"
      AlertMessage="Objednávka {Number} je uložena." runat="server" /></div>
  </form>
</body>
</html>
