<div id="slavesControlDiv" runat="server" class="slavesControl"></div>
