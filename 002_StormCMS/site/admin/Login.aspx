<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<script runat="server">
  // The admin pages (AdminPage) show this page in their place (Server.Transfer): after the login the
  // editor goes back to the page asked for.
  protected override void OnLoad(EventArgs e)
  {
    if (!IsPostBack && Context.Handler != this)
      login.RedirectPage = Request.RawUrl;
    base.OnLoad(e);
  }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Přihlášení do administrace</title>
</head>
<body>
  <form id="form1" runat="server">
    <cms:LoginControl ID="login" ObjectName="SD21_User" UserNameProperty="UserName" PasswordProperty="Password" RedirectPage="/Users.aspx" runat="server" />
  </form>
</body>
</html>
