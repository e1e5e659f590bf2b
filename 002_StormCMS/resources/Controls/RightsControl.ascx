<div id="rightsControlDiv" runat="server" class="rightsControl">
  <div id="rightsMenuDiv" runat="server" class="rightsMenu"></div>
  <div id="rightsSelectsDiv" runat="server" class="rightsSelects"></div>
  <div id="rightsRightsDiv" runat="server" class="rightsRights">
    <table>
      <tr><th></th><th colspan="2">Práva uživatele</th><th colspan="2">Výsledná práva (se skupinami)</th></tr>
      <tr><th></th><th>Povolit</th><th>Zakázat</th><th>Povolit</th><th>Zakázat</th></tr>
      <tr><th>Čtení</th><td><input type="checkbox" id="checkObjReadAllow" runat="server" /></td><td><input type="checkbox" id="checkObjReadDeny" runat="server" /></td><td><input type="checkbox" id="checkFullReadAllow" runat="server" disabled="disabled" /></td><td><input type="checkbox" id="checkFullReadDeny" runat="server" disabled="disabled" /></td></tr>
      <tr><th>Zápis</th><td><input type="checkbox" id="checkObjWriteAllow" runat="server" /></td><td><input type="checkbox" id="checkObjWriteDeny" runat="server" /></td><td><input type="checkbox" id="checkFullWriteAllow" runat="server" disabled="disabled" /></td><td><input type="checkbox" id="checkFullWriteDeny" runat="server" disabled="disabled" /></td></tr>
      <tr><th>Nový</th><td><input type="checkbox" id="checkObjNewAllow" runat="server" /></td><td><input type="checkbox" id="checkObjNewDeny" runat="server" /></td><td><input type="checkbox" id="checkFullNewAllow" runat="server" disabled="disabled" /></td><td><input type="checkbox" id="checkFullNewDeny" runat="server" disabled="disabled" /></td></tr>
      <tr><th>Mazání</th><td><input type="checkbox" id="checkObjDelAllow" runat="server" /></td><td><input type="checkbox" id="checkObjDelDeny" runat="server" /></td><td><input type="checkbox" id="checkFullDelAllow" runat="server" disabled="disabled" /></td><td><input type="checkbox" id="checkFullDelDeny" runat="server" disabled="disabled" /></td></tr>
      <tr><th>Speciální</th><td><input type="checkbox" id="checkObjSpecAllow" runat="server" /></td><td><input type="checkbox" id="checkObjSpecDeny" runat="server" /></td><td><input type="checkbox" id="checkFullSpecAllow" runat="server" disabled="disabled" /></td><td><input type="checkbox" id="checkFullSpecDeny" runat="server" disabled="disabled" /></td></tr>
    </table>
  </div>
</div>
