<%@ Page Language="C#" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="milaVan.Configuration" %>
<%@ Register TagPrefix="mv" Namespace="milaVan.CoreControls" Assembly="milaVan.CoreControls" %>
<script runat="server">
	// The tests' page: the Login gets a Config made behind the licence check, before it builds its children
	Config cfg;

	void Page_Init(object sender, EventArgs e)
	{
		cfg = (Config)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Config));
		cfg.CfgDbType = "SQLCLIENT";
		cfg.CfgDbString = ConfigurationManager.AppSettings["TestDb"] + (Request.QueryString["db"] ?? "cfg");
		typeof(milaVan.CoreControls.Login).GetField("cc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Login1, cfg);
	}

	string State()
	{
		return "key=" + cfg.EncryptionKey + " dir=" + cfg.AppDir + " user=" + Login1.UserId + " login=" + Login1.IsLogin + " adminlogin=" + Login1.IsAdminLogin
			+ " isadmin=" + Login1.IsAdmin() + " user-right=" + Login1.CheckAccess("User") + " admin-right=" + Login1.CheckAccess("Admin");
	}
</script>
<html>
<body>
	<form runat="server">
		<mv:Login id="Login1" runat="server" />
		<p><%= State() %></p>
	</form>
</body>
</html>
