<div class="login">
  <div id="loginErrorDiv" runat="server" class="login-error" style="visibility:hidden"></div>
  <label for="loginUserName">Uživatelské jméno</label> <input type="text" id="loginUserName" runat="server" />
  <label for="loginPassword">Heslo</label> <input type="password" id="loginPassword" runat="server" />
  <input type="submit" id="loginButton" value="Přihlásit" runat="server" />
</div>
