<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Plánovač</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <cms:CMTemplateControl ID="planovac" runat="server"><Template>
      {#eval#if (context.Request.HttpMethod == "POST") CMSServiceProxy.RunHttpRequest("http://" + context.Request.Url.Authority + context.Request["adresa"], true); return "";#}
      <h1>Spustit stránku službou plánovače</h1>
      <p><input name="adresa" value="/cz/uvod.html" /> <input type="submit" value="Spustit" /></p>
    </Template></cms:CMTemplateControl>
  </form>
</body>
</html>
