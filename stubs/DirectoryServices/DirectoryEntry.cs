// Stand-in for IIS's ADSI metabase: IIS://<path> is the folder <path> under $IIS_METABASE.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		private string path;
		private string folder;

		public DirectoryEntry(string path)
		{
			this.path = path;
			folder = Path.Combine(Environment.GetEnvironmentVariable("IIS_METABASE"), path.Substring(6));
			if(File.Exists(folder + "/Properties"))
				foreach(string line in File.ReadAllLines(folder + "/Properties"))
					Properties[line.Remove(line.IndexOf('='))][0] = line.Substring(line.IndexOf('=') + 1);
		}

		public string Name => Path.GetFileName(path);

		public PropertyCollection Properties { get; } = new PropertyCollection();

		public DirectoryEntries Children => new DirectoryEntries(path, folder);

		public object Invoke(string methodName, params object[] args)
		{
			if(methodName == "Delete")
				Directory.Delete(folder + "/" + args[1], true);
			else if(methodName == "AppCreate")
			{
				Properties["AppRoot"][0] = "/LM" + path.Substring(path.IndexOf('/', 6));
				Properties["AppIsolated"][0] = (bool)args[0] ? 0 : 1;
			}
			return null;
		}

		public void CommitChanges()
		{
			Directory.CreateDirectory(folder);
			File.WriteAllLines(folder + "/Properties", Properties.Select(p => p.Key + "=" + p.Value[0]));
		}
	}

	public class DirectoryEntries : List<DirectoryEntry>
	{
		private string path;

		internal DirectoryEntries(string path, string folder)
		{
			this.path = path;
			if(Directory.Exists(folder))
				AddRange(Directory.GetDirectories(folder).Select(child => new DirectoryEntry(path + "/" + Path.GetFileName(child))));
		}

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			DirectoryEntry entry = new DirectoryEntry(path + "/" + name);
			entry.Properties["KeyType"][0] = schemaClassName;
			return entry;
		}
	}

	public class PropertyCollection : Dictionary<string, PropertyValueCollection>
	{
		public new PropertyValueCollection this[string name] => ContainsKey(name) ? base[name] : (base[name] = new PropertyValueCollection());
	}

	public class PropertyValueCollection : Dictionary<int, object>
	{
	}
}
