<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<script runat="server">
  // The answer of the card gateway (GP webpay) that WebPay.PayOrder sent the visitor to: its signature is
  // checked and an accepted payment marks the order paid.
  protected bool paid;
  protected override void OnLoad(EventArgs e)
  {
    base.OnLoad(e);
    paid = StormCMS.WebPay.CheckResponse(this);
  }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Platba kartou</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <h1>Platba kartou</h1>
    <% if (paid) { %><p class="payment-ok">Platba byla přijata, děkujeme.</p><% } else { %><p class="payment-error">Platba nebyla přijata.</p><% } %>
  </form>
</body>
</html>
