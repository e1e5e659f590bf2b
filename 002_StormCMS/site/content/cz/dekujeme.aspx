<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Děkujeme za objednávku</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <cms:CMTemplateControl ID="dekujeme" runat="server"><Template>##!NVelocity
      <h1>Děkujeme za objednávku</h1>
      <p>O hodnocení nákupu Vás požádá Heureka (Ověřeno zákazníky).</p>$!CMS.CMSHelper.HeurekaOvereno("objednavka", "heureka-test-key")
    </Template></cms:CMTemplateControl>
  </form>
</body>
</html>
