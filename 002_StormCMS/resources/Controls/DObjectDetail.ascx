<div id="dObjectDetailHolder" runat="server" class="dObjectDetail"></div>
