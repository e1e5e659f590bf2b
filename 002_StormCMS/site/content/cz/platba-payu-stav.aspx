<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<script runat="server">
  // The state of an order's PayU payment (PayUService.CheckPaymentState), asked of the gateway and kept in the
  // order (PayState); the order is given by its id and number (objednavka, cislo).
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
    StormCMS.PayUService.CheckPaymentState(this, int.Parse(settings["PayU.PosId"]), settings["PayU.Key"], order, ref message);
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
    <p class="payment-message"><%= HttpUtility.HtmlEncode(message) %></p>
  </form>
</body>
</html>
