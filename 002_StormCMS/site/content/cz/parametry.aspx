<%@ Page Language="C#" Inherits="StormCMS.AdminPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Parametry produktu</title>
</head>
<body>
  <form id="form1" runat="server">
    <%-- parametry.aspx?productId=<WM05 id>: the parameters of a product (of its category's groups); their values one by one: hodnoty.aspx --%>
    <cms:CMNewObjectControl ID="product" ObjectName="WM05_Catalog" ModuleKey="catalog" RequestIdName="productId" SaveControlsIds="fields"
      AntispamTimeout="0" TemplateFile="parametry.html" AlertMessage="Parametry produktu {Name} jsou uloženy." runat="server">
    </cms:CMNewObjectControl>
  </form>
</body>
</html>
