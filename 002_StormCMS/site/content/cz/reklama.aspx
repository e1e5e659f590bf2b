<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Reklama a štítky</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="banners"><cms:CMBannerControl ID="topBanner" BannerType="top" runat="server" /></div>
    <div id="tags"><cms:CMCloudControl ID="tagCloud" ModuleKey="tagy" runat="server" /></div>
  </form>
</body>
</html>
