<%@ Page Language="C#" %>
<%@ Register TagPrefix="mv" Namespace="milaVan.CoreControls" Assembly="milaVan.CoreControls" %>
<script runat="server">
	void Pushed(object sender, CommandEventArgs e)
	{
		Result.Text = "command=" + e.CommandName;
	}
</script>
<html>
<body>
	<form runat="server">
		<mv:PushButton id="Push1" runat="server" Text="Press me" CommandName="pressed" AlternateText="A tip" BackColor="Navy" ForeColor="Yellow" OnCommand="Pushed" />
		<mv:PushButton id="Push2" runat="server" Text="Press me" FontSize="30" />
		<asp:Label id="Result" runat="server" />
	</form>
</body>
</html>
