using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace DBInstall.Tests
{
	public class InstallTests
	{
		private static readonly string data = Folder();
		private static readonly int port = SqlServer.Server.Start(0, data, "pw");
		private static readonly string entry = data + "localhost/W3SVC/1/ROOT/site/Properties";
		private static readonly string assembly = typeof(InstallDb).Assembly.Location;
		private static readonly string stateFile = Path.ChangeExtension(assembly, ".InstallState");
		private const string Settings = "<!--c--><add key=\"strConn\" value=\"{0}\" /><add key=\"k\" value=\"v\" />";
		private StringWriter output = new StringWriter();

		static InstallTests()
		{
			Console.OutputEncoding = Encoding.UTF8;
			Environment.SetEnvironmentVariable("IIS_METABASE", data);
			Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../../../stubs:") + Environment.GetEnvironmentVariable("PATH"));
		}

		public InstallTests()
		{
			Console.SetOut(output);
			File.Delete(stateFile);
		}

		private static string Folder() => Directory.CreateDirectory(Path.GetTempPath() + Path.GetRandomFileName()).FullName + "/";

		private static string Site(bool config = true)
		{
			string targetdir = Folder() + "o'k/";
			Directory.CreateDirectory(targetdir + "Data");
			Directory.CreateDirectory(targetdir + "UpLoadFiles/sub");
			File.WriteAllText(targetdir + "Data/EasyExam.bak", "backup");
			if(config)
				File.WriteAllText(targetdir + "web.config", "<configuration><appSettings>" + string.Format(Settings, "") + "</appSettings></configuration>");
			return targetdir;
		}

		private static int Install(string targetdir, string dbname = "db") => Setup.Program.Main((assembly + " /iis=localhost /virtualdir=site /targetdir=" + targetdir +
				" /dbserver=127.0.0.1," + port + " /user=sa /pwd=pw /dbname=" + dbname).Split(' '));

		[Fact]
		public void InstallPublishesTheSite()
		{
			string targetdir = Site();
			Assert.Equal(0, Install(targetdir, "a]b"));
			Assert.Equal("KeyType=IIsWebVirtualDir\nAppRoot=/LM/W3SVC/1/ROOT/site\nAppIsolated=2\nPath=" + targetdir + "\nDefaultDoc=Login.aspx\n" +
				"AccessRead=True\nContentIndexed=False\nAppFriendlyName=site\nAccessScript=True\nDontLog=True\n", File.ReadAllText(entry));
			Assert.Equal("backup", File.ReadAllText(data + "a]b.mdf"));
			Assert.True(File.Exists(data + "a]b_Log.ldf"));
			XmlDocument config = new XmlDocument();
			config.Load(targetdir + "web.config");
			Assert.Equal(string.Format(Settings, "server=127.0.0.1," + port + ";database=a]b;uid=sa;pwd=pw;"), config["configuration"]["appSettings"].InnerXml);
			Assert.Equal("775\n", Process.Start(new ProcessStartInfo("stat", "-c%a \"" + targetdir + "UpLoadFiles/sub\"")
				{ UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd());
		}

		[Fact]
		public void InstallReplacesTheVirtualDirectory()
		{
			Assert.Equal(0, Install(Site()));
			File.AppendAllText(entry, "Old=1\n");
			Assert.Equal(0, Install(Site()));
			Assert.DoesNotContain("Old", File.ReadAllText(entry));
		}

		[Fact]
		public void InstallWithoutConfigurationRollsBack()
		{
			Assert.Equal(1, Install(Site(false)));
			Assert.Contains("缺少配置文件", output.ToString());
			Assert.False(File.Exists(stateFile));
		}

		[Fact]
		public void UninstallNeedsSavedState()
		{
			Assert.Equal(0, Install(Site()));
			Assert.Equal(0, Setup.Program.Main(new[] { "/u", assembly }));
			Assert.False(File.Exists(stateFile));
			Assert.Equal(1, Setup.Program.Main(new[] { "/u", assembly }));
			Assert.Contains("未能卸载！", output.ToString());
		}
	}
}
