<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>SMS</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <cms:CMTemplateControl ID="sms" runat="server"><Template>
      {#eval#if (context.Request.HttpMethod == "POST") StormCMSSystem.SendSMS((SMSServiceType)Enum.Parse(typeof(SMSServiceType), context.Request["sluzba"]), context.Request["telefon"], context.Request["text"], true, -1); return "";#}
      <h1>Odeslat SMS</h1>
      <p><select name="sluzba"><option>SMSKA_CZ</option><option>SMS_SLUZBA_CZ</option><option>ELROTEC</option><option>ELROTEC_INTERNAL</option></select></p>
      <p><input name="telefon" /> (více čísel oddělte středníkem)</p>
      <p><textarea name="text"></textarea></p>
      <p><input type="submit" value="Odeslat" /></p>
      <p class="statistika">SMS odeslané přes Elrotec tento měsíc: {#eval#return new SMSService(SMSServiceType.ELROTEC).GetStatistics().TotalSms.ToString();#}</p>
    </Template></cms:CMTemplateControl>
  </form>
</body>
</html>
