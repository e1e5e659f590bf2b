<div id="taskMenuControlDiv" runat="server" class="taskMenuControl"></div>
