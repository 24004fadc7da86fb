/*
 * Serves one test site, set up once, whose configuration database names separate member and log
 * databases, then drives it over HTTP. Each test signs in, is refused or presses buttons, and
 * checks the redirect and the page text. The page prints a line of Login's properties, such as
 * user=, login= and isadmin=, and the tests read the session state from it. The last test calls
 * the private ValidateUserSqlClient by reflection instead of through a page.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using milaVan.Configuration;
using milaVan.CoreControls;
using Xunit;

namespace milaVan.Tests
{
	// The Login and PushButton controls in pages served by mono-fastcgi-server4 behind nginx
	[Collection("servers")]
	public class LoginTests
	{
		/// <summary>
		/// Static because xUnit builds a new instance for each test. The first test to run sets up
		/// and serves the site, and every later test reuses it. The assembly turns off parallel
		/// runs, so two tests never race on this check.
		/// </summary>
		static string site;
		readonly Servers servers;
		readonly Browser browser;

		public LoginTests(Servers s)
		{
			servers = s;
			if (site == null) site = Setup(s);
			// A new Browser has an empty cookie container, so each test starts with no session and
			// signed out.
			browser = new Browser(site);
		}

		static string Setup(Servers s)
		{
			// nomod gets the full schema and then loses its Modules table, so that
			// MissingModulesTableIsShown can point the page at it.
			foreach (string db in new[] { "cfg", "members", "log", "nomod" }) s.Create(db);
			s.Sql("nomod", "drop table Modules");

			// Name, value pairs for the Login table. Passwords are stored in plain text
			// (EncryptPassword is no). bob's access equals InactiveId and root's equals AdminId.
			string[] login = { "DbType", "SQLCLIENT", "MemberDb", s.Db("members"), "LogDb", s.Db("log"), "EncryptDb", "no",
				"EncryptPassword", "no", "PreLoginState", "Out", "PostLoginState", "In", "LoginCommand", "login",
				"LogoutCommand", "logout", "InactiveId", "Inactive", "AdminId", "Admin", "Admin", "100", "User", "10" };
			for (int i = 0; i < login.Length; i += 2) s.Sql("cfg", "insert into Login values (@p0, @p1)", login[i], login[i + 1]);
			// The user expression allows letters only. RegularExpressionValidator needs the whole
			// value to match, so alice1 fails it.
			string[] ui = { "UserValidationRequired", "yes", "LoginValidationRequired", "yes", "UserValidationExpression", "[a-z]+",
				"PasswordValidationExpression", "\\w+", "UserValidationError", "Letters only" };
			for (int i = 0; i < ui.Length; i += 2) s.Sql("cfg", "insert into ui values (@p0, @p1)", ui[i], ui[i + 1]);

			// @p0 fills both the first and the seventh column. @p2 is ModuleEnabled (the column
			// the Draft insert names third), @p5 the login state in which the module shows, @p6
			// the access it needs and @p7 its tag order.
			string modules = "insert into Modules values (@p0, @p1, @p2, @p3, 'out.png', 'over.png', @p0, @p4, @p5, @p6, @p7)";
			// Register has tag order 1 and SignIn 2, so Register is expected first in the
			// signed-out form. Help is disabled and must not show.
			s.Sql("cfg", modules, "SignIn", "login", 1, 0, "Default.aspx?in", "Out", "", 2);
			s.Sql("cfg", modules, "Register", "Register", 1, 0, "Register.aspx", "Out", "", 1);
			s.Sql("cfg", modules, "Help", "help", 0, 0, "Help.aspx", "Out", "", 3);
			s.Sql("cfg", modules, "Picture", "picture", 1, 1, "Picture.aspx", "Out", "", 4);
			s.Sql("cfg", modules, "SignOut", "logout", 1, 0, "Default.aspx?out", "In", "User", 1);
			s.Sql("cfg", modules, "Reports", "reports", 1, 0, "Reports.aspx", "In", "User", 2);
			s.Sql("cfg", modules, "Setup", "setup", 1, 0, "Setup.aspx", "In", "Admin", 3);
			// Draft is enabled but has no state or access, and is expected to show in neither
			// state.
			s.Sql("cfg", "insert into Modules (ModuleName, CommandName, ModuleEnabled, TagOrder) values ('Draft', 'draft', 1, 5)");

			// bob has the inactive access and dave a NULL one. ValidateUserDb turns NULL into
			// empty text, so both sign-ins are expected to be refused.
			s.Sql("members", "insert into Members values (1, 'alice', 'pw1', 'User'), (2, 'root', 'pw2', 'Admin'), (3, 'bob', 'pw3', 'Inactive'), (4, 'dave', 'pw4', NULL)");

			// EncryptionKey is stored protected, and the signed-out page is expected to print it
			// decrypted as key=k3y.
			return s.Serve("tests/site", "<?xml version=\"1.0\"?><configuration><appSettings>"
				+ "<add key=\"TestDb\" value=\"" + s.Db("") + "\" />"
				+ "<add key=\"EncryptionKey\" value=\"" + Servers.Protect("k3y") + "\" />"
				+ "<add key=\"milaVanDir\" value=\"C:\\milaVan\\\" />"
				+ "</appSettings></configuration>");
		}

		/// <summary>
		/// The first Get gives the session cookie and the form's hidden fields, which Post sends
		/// back. The image button is found by part of its generated name and posted with the module
		/// name as its value.
		/// </summary>
		void SignIn(string user, string password)
		{
			browser.Get("Default.aspx");
			browser.Post("Default.aspx", "Login1$User", user, "Login1$Pass", password, browser.Button("ImgBtnSignIn"), "SignIn");
		}

		[Fact]
		public void SignedOutFormShowsTheEnabledPreLoginModulesInTagOrder()
		{
			string page = browser.Get("Default.aspx").Body;
			Assert.Contains("name=\"Login1$User\"", page);
			Assert.Contains("type=\"password\"", page);
			// InRange(x, 0, y) passes only when Register is present and comes before SignIn.
			Assert.InRange(page.IndexOf("value=\"Register\""), 0, page.IndexOf("value=\"SignIn\""));
			Assert.Contains("src=\"out.png\"", page);
			Assert.DoesNotContain("Help", page);
			Assert.DoesNotContain("Reports", page);
			Assert.Contains("key=k3y dir=C:\\milaVan user= login=False adminlogin=False isadmin=False user-right=False admin-right=False", page);
			Assert.DoesNotContain("Draft", page);
		}

		[Fact]
		public void SignInFillsTheSessionWritesTheLogAndShowsTheMenuWithinTheAccessLevel()
		{
			SignIn("alice", "pw1");
			// A good sign-in replies 302 to the SignIn module's link. The log row stores the user
			// name, not the number, in its MemberId column.
			Assert.Equal(302, browser.Status);
			Assert.EndsWith("Default.aspx?in", browser.Location);
			Assert.Equal(1, servers.Sql("log", "select count(*) from SessionLog where MemberId = 'alice' and Access = 'User'"));

			string page = browser.Get("Default.aspx?in").Body;
			Assert.Contains("user=alice login=True adminlogin=False isadmin=False user-right=True admin-right=False", page);
			Assert.InRange(page.IndexOf("value=\"SignOut\""), 0, page.IndexOf("value=\"Reports\""));
			Assert.DoesNotContain("Setup", page);

			// Pressing SignOut clears the session and redirects to that module's link.
			browser.Post("Default.aspx?in", browser.Button("ImgBtnSignOut"), "SignOut");
			Assert.EndsWith("Default.aspx?out", browser.Location);
			page = browser.Get("Default.aspx?out").Body;
			Assert.Contains("user= login=False", page);
			Assert.Contains("name=\"Login1$User\"", page);
		}

		[Fact]
		public void AdminIdMemberIsAdminLogin()
		{
			SignIn("root", "pw2");
			string page = browser.Get("Default.aspx?in").Body;
			Assert.Contains("user=root login=True adminlogin=True isadmin=True user-right=True admin-right=True", page);
			Assert.Contains("value=\"Setup\"", page);
		}

		[Fact]
		public void WrongPasswordUnknownUserAndInactiveMemberAreRefused()
		{
			// Four refusals: wrong password, unknown user, inactive access and NULL access.
			// Without an ErrorPage, each shows the same message on the page and leaves the user
			// signed out.
			foreach (string[] refused in new[] { new[] { "alice", "bad" }, new[] { "nobody", "pw1" }, new[] { "bob", "pw3" }, new[] { "dave", "pw4" } })
			{
				SignIn(refused[0], refused[1]);
				Assert.Contains("Invalid UserID or Password", browser.Body);
				Assert.Contains("user= login=False", browser.Get("Default.aspx").Body);
			}

			// With ErrorPage set, a refusal redirects there with the message URL-encoded in
			// ErrMsg. The row is removed in finally because the site is shared with the other
			// tests.
			servers.Sql("cfg", "insert into ui values ('ErrorPage', 'Error.aspx')");
			try
			{
				SignIn("alice", "bad");
				Assert.Equal(302, browser.Status);
				Assert.EndsWith("Error.aspx?ErrMsg=Invalid+UserID+or+Password", browser.Location);
			}
			finally
			{
				servers.Sql("cfg", "delete from ui where ItemName = 'ErrorPage'");
			}
		}

		// The required field validator, and the expression and message that the ui table sets
		[Fact]
		public void ValidatorsStopTheLogin()
		{
			// An empty user name stops at the required field validator, so the page comes back
			// (200) without trying the database.
			SignIn("", "pw1");
			Assert.Equal(200, browser.Status);
			Assert.DoesNotContain("Invalid UserID", browser.Body);
			Assert.Contains("user= login=False", browser.Body);

			SignIn("alice1", "pw1");
			Assert.Equal(200, browser.Status);
			Assert.Contains("Letters only", browser.Body);
			Assert.Contains("user= login=False", browser.Body);
		}

		[Fact]
		public void OtherModuleRedirectsToItsLink()
		{
			browser.Get("Default.aspx");
			// Register is expected to redirect to its link even with both fields empty.
			browser.Post("Default.aspx", "Login1$User", "", "Login1$Pass", "", browser.Button("ImgBtnRegister"), "Register");
			Assert.Equal(302, browser.Status);
			Assert.EndsWith("Register.aspx", browser.Location);
		}

		[Fact]
		public void MissingModulesTableIsShown()
		{
			// ?db=nomod points the page at the database without a Modules table, and the
			// database's error text is expected on the page.
			Assert.Contains("no such table: Modules", browser.Get("Default.aspx?db=nomod").Body);
		}

		[Fact]
		public void PushButtonRaisesCommandWithItsCommandName()
		{
			string page = browser.Get("Button.aspx").Body;
			Assert.Matches("value=\"Press me\" title=\"A tip\" style=\"background-color:Navy;.*;color:Yellow;.*width:[1-9][0-9]*px", page);
			string width = ";width:([0-9]+)px";
			Assert.Matches("name=\"Push2\\$.*font-size:30pt;", page);
			// Push2 sets 30pt text and is expected to be wider. The first width match on the page
			// belongs to Push1.
			Assert.True(int.Parse(Regex.Match(page, "Push2\\$.*" + width).Groups[1].Value) > int.Parse(Regex.Match(page, width).Groups[1].Value));
			// Posting Push1's name with its text raises its Command, and the page prints the
			// command name.
			browser.Post("Button.aspx", browser.Button("Push1"), "Press me");
			Assert.Contains("command=pressed", browser.Body);
		}

		// EncryptPassword=yes: the stored password is DPAPI-protected
		[Fact]
		public void EncryptedPasswordIsComparedDecrypted()
		{
			servers.Create("encrypted");
			servers.Sql("encrypted", "insert into Members values (7, 'carol', @p0, 'User')", Servers.Protect("pw"));
			Config c = servers.Config("encrypted");
			// There is no page and no Init here, so EncryptPassword is set directly and the
			// private cc field is filled by reflection.
			c.EncryptPassword = true;
			// Outside a request the constructor stores a null HttpContext. The validation path
			// reads only cc, so that does no harm.
			Login login = new Login();
			typeof(Login).GetField("cc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(login, c);
			MethodInfo validate = typeof(Login).GetMethod("ValidateUserSqlClient", BindingFlags.NonPublic | BindingFlags.Instance);

			// An object array is used so that the ref MemberId comes back in args[3], here 7 for
			// carol.
			object[] args = { servers.Db("encrypted"), "carol", "pw", 0 };
			Assert.Equal("User", validate.Invoke(login, args));
			Assert.Equal(7, args[3]);
			// The stored value is decrypted before the comparison, so the protected text itself
			// does not match.
			Assert.Equal("", validate.Invoke(login, new object[] { servers.Db("encrypted"), "carol", Servers.Protect("pw"), 0 }));
		}
	}
}
