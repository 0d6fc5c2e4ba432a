/*
 * Enumerates the global assembly cache of the runtime it runs on, for LoadAssemblies.Load, which
 * loads this DLL by path and calls these static members through reflection. The cache is read as
 * the folders it is kept in: <gac>\<Name>\<version>_<culture>_<token>\ (under .NET the version
 * folder starts with "v4.0_"). Mono keeps it beside its framework folder (e.g. /usr/lib/mono/gac),
 * .NET under %WINDIR%\Microsoft.NET\assembly\GAC_MSIL, GAC_32 and GAC_64.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace MyGAC
{
	public interface IAssemblyName
	{
		string Name { get; }
		string Version { get; }
		string Culture { get; }
		string PublicKeyToken { get; }
	}

	internal class GacAssemblyName : IAssemblyName
	{
		private string name, version, culture, token;

		public GacAssemblyName(string name, string folder)
		{
			// folder: "4.0.0.0__b77a5c561934e089" or "v4.0_4.0.0.0_de_b77a5c561934e089"
			if (folder.StartsWith("v") && folder.IndexOf('_') > 0)
				folder = folder.Substring(folder.IndexOf('_') + 1);
			string[] parts = folder.Split('_');
			this.name = name;
			version = parts[0];
			culture = parts.Length > 1 ? parts[1] : "";
			token = parts.Length > 2 ? parts[2] : "";
		}

		public string Name { get { return name; } }
		public string Version { get { return version; } }
		public string Culture { get { return culture; } }
		public string PublicKeyToken { get { return token; } }
	}

	public class AssemblyCache
	{
		private static string[] GetCacheFolders()
		{
			if (Type.GetType("Mono.Runtime") != null)
			{
				// mscorlib lives in <prefix>/lib/mono/4.5; the cache is <prefix>/lib/mono/gac.
				string framework = Path.GetDirectoryName(typeof(object).Assembly.Location);
				return new string[] { Path.Combine(Path.GetDirectoryName(framework), "gac") };
			}
			string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Microsoft.NET\assembly");
			return new string[] { Path.Combine(root, "GAC_MSIL"), Path.Combine(root, "GAC_32"), Path.Combine(root, "GAC_64") };
		}

		public static IEnumerator CreateGACEnum()
		{
			ArrayList names = new ArrayList();
			foreach (string cache in GetCacheFolders())
			{
				if (!Directory.Exists(cache))
					continue;
				foreach (string nameFolder in Directory.GetDirectories(cache))
				{
					string name = Path.GetFileName(nameFolder);
					foreach (string versionFolder in Directory.GetDirectories(nameFolder))
						if (File.Exists(Path.Combine(versionFolder, name + ".dll")))
							names.Add(new GacAssemblyName(name, Path.GetFileName(versionFolder)));
				}
			}
			return names.GetEnumerator();
		}

		/// <summary>0 (S_OK) with the next name, 1 (S_FALSE) at the end.</summary>
		public static int GetNextAssembly(IEnumerator assemblyEnum, out IAssemblyName name)
		{
			name = null;
			if (!assemblyEnum.MoveNext())
				return 1;
			name = (IAssemblyName)assemblyEnum.Current;
			return 0;
		}

		public static string GetName(IAssemblyName name)
		{
			return name.Name;
		}

		public static Version GetVersion(IAssemblyName name)
		{
			return new Version(name.Version);
		}

		public static CultureInfo GetCulture(IAssemblyName name)
		{
			return name.Culture.Length == 0 || name.Culture == "neutral" ? CultureInfo.InvariantCulture : new CultureInfo(name.Culture);
		}

		public static byte[] GetPublicKeyToken(IAssemblyName name)
		{
			if (name.PublicKeyToken.Length == 0 || name.PublicKeyToken == "null")
				return null;
			byte[] token = new byte[name.PublicKeyToken.Length / 2];
			for (int iter = 0; iter < token.Length; iter++)
				token[iter] = Convert.ToByte(name.PublicKeyToken.Substring(iter * 2, 2), 16);
			return token;
		}
	}
}
