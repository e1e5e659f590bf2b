<%@ Page Language="C#" Inherits="StormCMS.AGMOTestPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Test příchozí SMS (AGMO)</title>
</head>
<body>
  <form id="form1" runat="server">
    <div id="contentDiv" runat="server"></div>
  </form>
</body>
</html>
