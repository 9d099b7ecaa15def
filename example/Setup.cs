// InstallUtil's part: Setup.exe [/u] <assembly> /name=value ...
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Setup
{
	public class Program
	{
		public static int Main(string[] args)
		{
			if(Console.OutputEncoding.CodePage != 65001)
				Console.OutputEncoding = new UTF8Encoding(false);
			bool uninstall = args[0] == "/u";
			string assembly = args[uninstall ? 1 : 0];
			string stateFile = Path.ChangeExtension(assembly, ".InstallState");
			Installer[] installers = Assembly.LoadFrom(assembly).GetExportedTypes()
				.Where(t => TypeDescriptor.GetAttributes(t).Contains(RunInstallerAttribute.Yes))
				.Select(t => (Installer)Activator.CreateInstance(t)).ToArray();
			foreach(Installer installer in installers)
			{
				installer.Context = new InstallContext();
				foreach(string arg in args.Skip(uninstall ? 2 : 1))
					installer.Context.Parameters[arg.Substring(1, arg.IndexOf('=') - 1)] = arg.Substring(arg.IndexOf('=') + 1);
			}
			BinaryFormatter formatter = new BinaryFormatter();
			Hashtable state = new Hashtable();
			try
			{
				if(uninstall)
				{
					IDictionary saved = File.Exists(stateFile) ? (IDictionary)formatter.Deserialize(new MemoryStream(File.ReadAllBytes(stateFile))) : null;
					Array.ForEach(installers, i => i.Uninstall(saved));
					File.Delete(stateFile);
					return 0;
				}
				try
				{
					Array.ForEach(installers, i => i.Install(state));
				}
				catch
				{
					Array.ForEach(installers, i => i.Rollback(state));
					throw;
				}
				Array.ForEach(installers, i => i.Commit(state));
				using(Stream file = File.Create(stateFile))
					formatter.Serialize(file, state);
				Console.WriteLine("Installed.");
				return 0;
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
