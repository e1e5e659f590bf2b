<%@ Page Language="C#" Inherits="StormCMS.DSystem" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Úprava záznamu</title>
</head>
<body>
  <!-- The detail of a record that the edit menus of the site's pages open (setting AdminDetailPage) -->
  <form id="form1" runat="server">
    <div id="dSystemMainDiv" runat="server"></div>
  </form>
</body>
</html>
