<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Hledání</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <cms:CMSearchControl ID="search" runat="server" />
    <cms:CMSearchResultControl ID="searchResults" runat="server">
      <cms:CMSearchContent SearchType="Content" />
      <cms:CMSearchContent SearchType="Article" ModuleKey="tipy" TargetUrlFormat="/cz/aktuality.html?articleId={id}" />
      <cms:CMSearchContent SearchType="Category" ModuleKey="catalog" TargetUrl="/content/cz/katalog.aspx" TargetKey="catalog" />
      <cms:CMSearchContent SearchType="Catalog" ModuleKey="catalog" TargetUrl="/content/cz/katalog.aspx" TargetKey="productId" />
      <cms:CMSearchContent SearchType="Gallery" ModuleKey="galerie" TargetUrl="/content/cz/galerie.aspx" TargetKey="galleryId" />
      <cms:CMSearchContent SearchType="Files" ModuleKey="soubory" />
    </cms:CMSearchResultControl>
  </form>
</body>
</html>
