<div id="administrationDiv" runat="server" class="administration"></div>
