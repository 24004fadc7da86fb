/*
 * Checks two things against the shared hosts: that the example site refuses to run without its
 * licence file, and how Config.GetConfigItem reads the Login table.
 */
using milaVan.Configuration;
using Xunit;

namespace milaVan.Tests
{
	[Collection("servers")]
	public class ConfigTests
	{
		readonly Servers servers;

		public ConfigTests(Servers s)
		{
			servers = s;
		}

		[Fact]
		public void ExampleSiteShowsTheLicenceRefusal()
		{
			string page = new Browser(servers.Serve("site", null)).Get("Default.aspx").Body;
			Assert.Matches("License file .*milaVan.lic does not exist.", page);
		}

		[Fact]
		public void GetConfigItemReadsTheLoginTableAndDecrypts()
		{
			servers.Create("cfgread");
			servers.Sql("cfgread", "insert into Login values (@p0, @p1), (@p2, @p3)", "MemberDb", "plain", "LogDb", Servers.Protect("secret"));
			Config c = servers.Config("cfgread");

			// The lookup is expected to ignore case, since the row was stored as MemberDb.
			Assert.Equal("plain", c.GetConfigItem("memberdb"));
			Assert.Equal("secret", c.GetConfigItem("LogDb", true));
			// Asking to decrypt a value that was never protected is expected to give empty text,
			// not an exception.
			Assert.Equal("", c.GetConfigItem("MemberDb", true));
			Assert.Equal("", c.GetConfigItem("Missing"));
		}
	}
}
