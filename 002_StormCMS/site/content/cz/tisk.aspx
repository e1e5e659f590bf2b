<%@ Page Language="C#" Inherits="StormCMS.PrintPage" ObjectName="WM05_Catalog" ObjectRequestId="produkt" ReportFile="~/content/cz/tisk/produkt.pdf" OutputFile="~/content/cz/tisk/produkt-{Code}.pdf" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Produktový list</title>
</head>
<body></body>
</html>
