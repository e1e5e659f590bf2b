<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Galerie</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="image"><cms:CMImageControl ID="image" ModuleKey="galerie" DisplayWidth="320" DisplayHeight="240" Watermark="StormCMS" runat="server" /></div>
    <div id="gallery"><cms:CMGalleryControl ID="gallery" ModuleKey="galerie" AllowRoot="true" MaxUploadWidth="400" MaxUploadHeight="300" runat="server" /></div>
    <div id="folder"><cms:FileGalleryControl ID="folder" FileRoot="/images/galerie" runat="server" /></div>
    <div id="files"><cms:CMFileControl ID="files" ModuleKey="soubory" runat="server" /></div>
  </form>
</body>
</html>
