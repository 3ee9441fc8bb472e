<%-- Stand-in for the SharePoint page that hosts the web part: its title as chrome, the part, and the tool pane in edit mode (?wp=..). --%>
<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="System.Web.UI.WebControls.WebParts" Assembly="EvtaRen" %>
<%@ Register TagPrefix="EvtaRen" Namespace="EvtaRen" Assembly="EvtaRen" %>
<script runat="server">
protected override void OnLoad(EventArgs e) {
    base.OnLoad(e);
    if (Request.QueryString["wp"] != null)
        foreach (Control editorPart in rates.CreateEditorParts()) toolPane.Controls.Add(editorPart);
}
</script>
<html>
<body>
<form id="form1" runat="server">
<WebPartPages:WebPartManager ID="manager" runat="server" />
<h3 class="ms-WPTitle"><%= HttpUtility.HtmlEncode(rates.Title) %></h3>
<EvtaRen:SytaRen ID="rates" Title="AE Currency Rates" runat="server" />
<asp:Panel ID="toolPane" CssClass="ms-ToolPane" runat="server" />
</form>
</body>
</html>
