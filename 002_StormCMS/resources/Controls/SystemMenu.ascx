<div id="systemMenuControlDiv" runat="server" class="systemMenuControl"></div>
