<div id="DObjectListDiv" runat="server" class="dObjectList"></div>
