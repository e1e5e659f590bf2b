<div id="dObjectTaskDiv" runat="server" class="dObjectTask"></div>
