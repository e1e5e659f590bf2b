<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Našeptávač produktů</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <cms:CMTemplateControl ID="naseptavac" runat="server"><Template>
      <p><input name="hledat" /> <input type="submit" value="Hledat" /></p>
      <p class="navrhy">{#eval#object[] args = new object[2]; args[0] = context.Request["hledat"] ?? ""; args[1] = 10; return string.Join("; ", (string[])new DynamicWebService("http://" + context.Request.Url.Authority + "/WebService.asmx").CallWebService("GetCodeCompletion", ref args));#}</p>
    </Template></cms:CMTemplateControl>
  </form>
</body>
</html>
