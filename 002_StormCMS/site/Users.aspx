<%@ Page Language="C#" Inherits="StormCMS.Users" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Uživatelé</title>
</head>
<body>
  <form id="form1" runat="server">
    <cms:CMUserControl ID="user" runat="server" />
  </form>
</body>
</html>
