<%@ Page Language="C#" Inherits="StormCMS.AdminPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Hodnoty parametrů</title>
</head>
<body>
  <form id="form1" runat="server">
    <%-- hodnoty.aspx?productId=<WM05 id>: the parameter values of a product (WM31), each edited by its field's type --%>
    <cms:CMNewObjectControl ID="product" ObjectName="WM05_Catalog" ModuleKey="catalog" RequestIdName="productId" SaveControlsIds="values"
      AntispamTimeout="0" TemplateFile="hodnoty.html" AlertMessage="Hodnoty parametrů produktu {Name} jsou uloženy." runat="server">
    </cms:CMNewObjectControl>
  </form>
</body>
</html>
