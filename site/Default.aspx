<%@ Page Language="C#" %>
<%@ Register TagPrefix="mv" Namespace="milaVan.CoreControls" Assembly="milaVan.CoreControls" %>
<html>
<body>
	<form runat="server">
		<mv:Login id="Login1" runat="server" AppID="Demo" />
		<mv:PushButton id="Help" runat="server" Text="Help" CommandName="help" AlternateText="About milaVan" />
	</form>
</body>
</html>
