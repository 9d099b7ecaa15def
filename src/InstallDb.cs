/*
 * Recreates an IIS virtual directory for the installed web application, restores a bundled SQL
 * Server backup into a new database placed in the folder of master's first file, rewrites the
 * strConn setting in web.config, and grants the NETWORK SERVICE account change rights on the
 * upload folder. Install reads the setup parameters and runs these steps in that order, so a
 * failure in one step stops the later ones. ExecuteSql and GetDbPath each open and close their own
 * connection.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Xml;

namespace DBInstall
{
	/// <summary>
	/// InstallDb 的摘要说明。
	/// </summary>
	[RunInstaller(true)]
	public class InstallDb : System.Configuration.Install.Installer
	{
		  /// <summary>
		  /// Filled by Install from the iis, virtualdir and targetdir setup parameters; empty until
		  /// then.
		  /// </summary>
		  private string iis = "";
		  private string virtualdir = "";
		  private string physicaldir = "";
		/// <summary> 
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public InstallDb()
		{
			// 该调用是设计器安装程序类所必需的。
			InitializeComponent();
		}

		/// <summary>
		/// Switches to DatabaseName before running the statement; the finally block closes the
		/// connection even when the command throws.
		/// </summary>
		private void ExecuteSql(string connStr, string DatabaseName, string Sql)
		{
			SqlConnection cn = new SqlConnection(connStr);
			SqlCommand cm = new SqlCommand(Sql, cn);

			cn.Open();
			cn.ChangeDatabase(DatabaseName);
			try
			{
				cm.ExecuteNonQuery();
			}
			finally
			{
				cn.Close();
			}
		}

		/// <summary>
		/// Returns the first column of the first row as text, or "c:" when the query returns no
		/// rows.
		/// </summary>
		private string GetDbPath(string connStr, string Sql)
		{
			SqlConnection cn = new SqlConnection(connStr);
			SqlCommand cm = new SqlCommand(Sql,cn);
			cn.Open();
			SqlDataReader dr = cm.ExecuteReader();
			try
			{
				if(dr.Read())
					return dr[0].ToString();
				else
					return "c:";
			}
			finally
			{
				cn.Close();
			}
		}

		private static string SqlName(string value)
		{
			// Brackets an identifier and doubles any closing bracket, so a]b becomes [a]]b]; null
			// becomes [].
			return "[" + (value ?? "").Replace("]", "]]") + "]";
		}

		private static string SqlLiteral(string value)
		{
			// Doubles single quotes for use inside a quoted literal, so O'Hara becomes O''Hara;
			// the caller supplies the surrounding quotes.
			return (value ?? "").Replace("'", "''");
		}

		protected override void OnAfterInstall(IDictionary savedState)
		{
			base.OnAfterInstall (savedState);
		}

		public override void Install(IDictionary stateSaver)
		{
			base.Install (stateSaver);

			// Each parameter must be supplied, because a missing key gives null and ToString then
			// throws.
			iis = Context.Parameters["iis"].ToString();
			virtualdir = Context.Parameters["virtualdir"].ToString();
			physicaldir = Context.Parameters["targetdir"].ToString();

			DirectoryEntry root = new DirectoryEntry("IIS://" + iis + "/W3SVC/1/ROOT");  //En la pagina root
			DirectoryEntry virdir;   
			DirectoryEntries myDe = root.Children;   
			// Any existing child with the same name is deleted first, so the Add below does not
			// collide with it.
			foreach(DirectoryEntry de in myDe)   
			{
				if( de.Name == virtualdir)
				{
					virdir = new DirectoryEntry("IIS://" + iis + "/W3SVC/1/ROOT");
					virdir.Invoke("Delete",new Object[]{"IIsVirtualDir",virtualdir});
					virdir.CommitChanges();
				}
			}


			root = new DirectoryEntry("IIS://" + iis + "/W3SVC/1/ROOT");  //En la pagina root
			DirectoryEntry vDirEn = root.Children.Add(virtualdir,"IIsWebVirtualDir");
			
			vDirEn.Invoke("AppCreate",new Object[]{true});
			vDirEn.Properties["Path"][0] = physicaldir; // for example: "c:\\temp";
			vDirEn.Properties["DefaultDoc"][0]="Login.aspx";
			vDirEn.Properties["AccessRead"][0]=true;
			vDirEn.Properties["ContentIndexed"][0]=false;
			vDirEn.Properties["AppFriendlyName"][0]=virtualdir;
			vDirEn.Properties["AppIsolated"][0]=2;//將 Application Protect 設定成 High（Isolated）。
			vDirEn.Properties["AccessScript"][0]=true;//將 Execute Permissions 設定成 Scripts only
			vDirEn.Properties["DontLog"][0]=true;
			
			vDirEn.CommitChanges();
			root.CommitChanges();

			//创建数据库
			string connStr = string.Format(@"data source={0};user id={1};password={2};persist security info=false;packet size=4096",
				Context.Parameters["dbserver"],Context.Parameters["user"],Context.Parameters["pwd"]);
			
			// The folder part is kept, so a master file at C:\Data\master.mdf gives C:\Data.
			string dbPath = GetDbPath(connStr,"select top 1 filename from master.dbo.sysfiles").Trim();
			dbPath = dbPath.Substring(0,dbPath.LastIndexOf("\\"));

			// Moves the logical files EasyExam and EasyExam_Log into dbPath under the new name.
			// Because targetdir is joined directly to "Data\", it must end with a separator: for
			// targetdir C:\App\ and dbname Exam, the backup is read from C:\App\Data\EasyExam.bak
			// and C:\Data\Exam.mdf is written.
			string sql = "restore database " + SqlName(Context.Parameters["dbname"]) + " from disk='" + 
				SqlLiteral(Context.Parameters["targetdir"]) + "Data\\EasyExam.bak' with move 'EasyExam' to '" + 
				SqlLiteral(dbPath) + "\\" + SqlLiteral(Context.Parameters["dbname"]) + ".mdf'," +
				"move 'EasyExam_Log' to '" + SqlLiteral(dbPath) + "\\" + SqlLiteral(Context.Parameters["dbname"]) + "_Log.ldf'";

			// The restore runs in master because the target database does not exist yet.
			ExecuteSql(connStr,"master",sql);

			//修改web.config配置文件
			FileInfo conffile = new FileInfo(Context.Parameters["targetdir"] + "/web.config");
			if(!conffile.Exists)
			{
				throw new InstallException("缺少配置文件 :" + Context.Parameters["targetdir"] + "/web.config");
			}

			XmlDocument cfgdoc = new XmlDocument();
			cfgdoc.Load(conffile.FullName);
			
			foreach(XmlNode node in cfgdoc["configuration"]["appSettings"])
			{
				// Only an add element whose key is strConn is changed; its value is rebuilt from
				// the same server, database and login parameters used for the restore.
				if( node.Name == "add" && node.Attributes.GetNamedItem("key").Value == "strConn")
				{
					XmlNode cfg = node.Attributes.GetNamedItem("value");
					cfg.Value = "server=" + Context.Parameters["dbserver"] + ";database=" + Context.Parameters["dbname"] +
						";uid=" + Context.Parameters["user"] + ";pwd=" + Context.Parameters["pwd"] + ";";
				}
			}

			cfgdoc.Save(conffile.FullName);

			// Starts a hidden shell with redirected streams. The asynchronous reads drain output
			// and error so the shell does not block on full pipes.
			Process cmd = new Process();
			cmd.StartInfo.FileName = "cmd.exe";
			cmd.StartInfo.UseShellExecute=false;
			cmd.StartInfo.RedirectStandardInput=true;  //可以重定向输入 
			cmd.StartInfo.RedirectStandardOutput=true; //重定向的输出 
			cmd.StartInfo.RedirectStandardError=true; //同样，错误也可以被重定向输出 
			cmd.StartInfo.CreateNoWindow=true; //不显示黑色cmd.exe窗口 
			cmd.Start(); 
			cmd.BeginOutputReadLine();
			cmd.BeginErrorReadLine();

			// /t recurses, /e edits the existing list instead of replacing it, /c continues past
			// errors, and /g grants the site's account change rights.
			cmd.StandardInput.WriteLine(string.Format("cacls   \"{0}\\UpLoadFiles\"   /t   /e   /c   /g   \"NETWORK SERVICE\":c",Context.Parameters["targetdir"])); 
			// "exit" ends the shell, which lets WaitForExit return.
			cmd.StandardInput.WriteLine("exit"); 
			cmd.WaitForExit(); 
			cmd.Close(); 
		}

		protected override void OnBeforeInstall(IDictionary savedState)
		{
			base.OnBeforeInstall (savedState);
		}

		public override void Uninstall(IDictionary savedState)
		{
			// Null saved state means no install state was recorded, so uninstall stops with an
			// error.
			if(savedState == null)
				throw new ApplicationException("未能卸载！");

			base.Uninstall (savedState);
		}

		public override void Rollback(IDictionary savedState)
		{
			base.Rollback (savedState);
		}

		/// <summary>
		/// Releases the designer container when disposing is true.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region 组件设计器生成的代码
		/// <summary> 
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
