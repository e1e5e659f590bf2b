<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<script runat="server">
    // Společné číselníky ze služby WebProjects (?seznam=Countries, Currencies, ...).
    protected void Page_Load(object sender, EventArgs e)
    {
        seznam.DataSource = StormCMS.WebProjectsHelper.GetGlobalList(Request["seznam"] ?? "Countries");
        seznam.DataBind();
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Číselníky</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <asp:GridView ID="seznam" runat="server" />
  </form>
</body>
</html>
