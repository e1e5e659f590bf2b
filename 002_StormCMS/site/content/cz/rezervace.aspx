<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Rezervace míst</title>
  <style>.rezervace-objekt a { color: green; } .reserved { background: #ccc; } .selected { background: #9c9; }</style>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="basketInfo"><cms:CMBasketInfoControl ID="basketInfo" ModuleKey="catalog" runat="server" /> <a href="/content/cz/objednavka.aspx">Objednat</a></div>
    <cms:CMReservationControl ID="reservation" CatalogId="3020" ModuleKey="catalog" runat="server">
      <Template><div class="reservation"><h1>{Name}</h1>
        <p>Vstupné: {PricesList}</p>
        {ItemTabs}
        <div class="reservation-map">{Items}</div>
        <script>
          $(document).on('click', '.rezervace-level-1 a', function () {{
            $.getJSON('/CMSSystem.aspx?cm_action=ajax_addtobasket&ModuleKey=catalog&Id={id}&Count=1&PriceId=' + $('select[id$=dropDownPrices]').val()
              + '&Reservation=' + $(this).parent().attr('id'), function () {{ location.reload(); }});
            return false;
          }});
        </script></div></Template>
      <ItemTemplate><div class="reservation-hall"><h2>{Title}</h2>{Items}</div></ItemTemplate>
    </cms:CMReservationControl>
  </form>
</body>
</html>
