<%@ Page Language="C#" Inherits="StormCMS.DSystem" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Administrace</title>
</head>
<body>
  <form id="form1" runat="server">
    <div id="dSystemMainDiv" runat="server"></div>
  </form>
</body>
</html>
