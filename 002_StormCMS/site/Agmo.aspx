<%@ Page Language="C#" Inherits="StormCMS.AGMOPage" %>
<script runat="server">
    // Příchozí SMS z brány AGMO (methName=NewSMS): odpověď potvrdí přijetí odesílateli.
    protected void Page_Load(object sender, EventArgs e)
    {
        if (MethodName == "NewSMS")
            responseMsg("Děkujeme, přijali jsme Vaši zprávu: " + Data);
        else
            responseError(400, "Neznámá metoda: " + MethodName);
    }
</script>
