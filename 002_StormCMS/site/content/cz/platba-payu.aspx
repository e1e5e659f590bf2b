<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<script runat="server">
  // Payment of an order through PayU (PayUService): the order's payment form goes to the gateway. The order is
  // given by its id and number (objednavka, cislo); the account is in web.config (PayU.PosId, PayU.PosAuthKey).
  protected string message = "";
  protected override void OnLoad(EventArgs e)
  {
    base.OnLoad(e);
    int id;
    DynamicObjects.DObject order = int.TryParse(Request["objednavka"], out id) ? StormCMS.StormCMSSystem.Binder.GetObject("WM07_Order", id) : null;
    if (order == null || order["Number"].AsStringN != Request["cislo"])
    {
      message = "Objednávka nebyla nalezena.";
      return;
    }
    System.Collections.Specialized.NameValueCollection settings = System.Web.Configuration.WebConfigurationManager.AppSettings;
    message = "Přesměrování na platební bránu PayU.";
    StormCMS.PayUService.RedirectToPayment(this, int.Parse(settings["PayU.PosId"]), settings["PayU.PosAuthKey"], order, "Objednávka " + order["Number"].AsStringN);
  }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Platba PayU</title>
</head>
<body>
  <form id="form1" runat="server">
    <h1>Platba PayU</h1>
    <p class="payment-message"><%= message %></p>
  </form>
</body>
</html>
