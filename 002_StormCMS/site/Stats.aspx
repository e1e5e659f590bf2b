<%@ Page Language="C#" Inherits="StormCMS.Stats_aspx" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Statistiky</title>
</head>
<body>
  <form id="form1" runat="server">
    <asp:PlaceHolder ID="templatePlaceHolder" runat="server" />
  </form>
</body>
</html>
