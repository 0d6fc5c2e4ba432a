/*
 * Gathers the public, non-abstract Control subclasses from assemblies into static lists that every
 * caller shares. Load reads the global assembly cache through types in MyGAC.dll called by
 * reflection, keeps only the newest version of each name and public key token, loads those
 * assemblies and wraps each qualifying type in a MyComponent. AddAssembly adds one assembly from a
 * file with the same type tests and appends its controls to the shared list. Load must run first,
 * since it creates both lists, and it does so only once per process. Failures are traced and
 * skipped per assembly or per type.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace HostDotNETManager
{
	internal partial class LoadAssemblies
	{
		private static ArrayList arrayAssemblies;
		private static ArrayList arrayComponents;

		/// <summary>
		/// Fills a name from four static members called by name; if any of them throws, it returns
		/// null and the caller skips that entry.
		/// </summary>
		private static AssemblyName GetAssemblyName(Type typeAssemblyCache, object nameRef)
		{
			try
			{
				AssemblyName assemblyName = new AssemblyName();

				object[] invokeArray = { nameRef };
				assemblyName.Name = (string)typeAssemblyCache.InvokeMember("GetName",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null,
					invokeArray);
				object[] versionArgs = { nameRef };
				assemblyName.Version = (Version)typeAssemblyCache.InvokeMember("GetVersion",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null,
					versionArgs);
				object[] cultureArgs = { nameRef };
				assemblyName.CultureInfo = (System.Globalization.CultureInfo)typeAssemblyCache.InvokeMember("GetCulture",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null,
					cultureArgs);
				object[] publicKeyTokenArgs = { nameRef };
				assemblyName.SetPublicKeyToken((byte[])typeAssemblyCache.InvokeMember("GetPublicKeyToken",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null,
					publicKeyTokenArgs));

				return assemblyName;
			}
			catch (Exception ex) { Trace.WriteLine(ex.Message); }
			return null;
		}

		public static void Load(ProgressBar progressBar)
		{
			if (!Module1.gacLoaded)
			{
				// The flag is set before the scan, so a failed scan is never retried and the lists
				// stay empty.
				Module1.gacLoaded = true;
				arrayAssemblies = new ArrayList();
				arrayComponents = new ArrayList();

				try
				{
					Assembly   myGacDLL = Assembly.LoadFrom(GetPath() + "MyGAC.dll");
					Type       myGACTyp = null;
					Type       assemblyNameTyp = null;
					Type[]     arrayTypes = myGacDLL.GetTypes();
					foreach (Type type in arrayTypes)
					{
						if (type.Name.Equals("AssemblyCache"))
							myGACTyp = type;
						if (type.Name.Equals("IAssemblyName"))
							assemblyNameTyp = type;
					}

					if (myGACTyp != null && assemblyNameTyp != null)
					{
						object gacEnum = myGACTyp.InvokeMember("CreateGACEnum",
							BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null,
							null, null);
						Hashtable newestNames = new Hashtable();
						while (true)
						{
							// GetNextAssembly fills the second slot as an out argument, which
							// InvokeMember writes back into this array.
							object[] parameterInvoke = { gacEnum, null };
							object ret;
							try	{ ret = myGACTyp.InvokeMember("GetNextAssembly", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
								null, null, parameterInvoke); }
							catch (Exception ex) { Trace.WriteLine(ex.Message); break; }

							// The walk ends at the first result other than a boxed int 0, or when
							// the call throws.
							if (ret == null || !ret.GetType().Equals(typeof(int)) || (int)ret != 0)
								break;

							try
							{
								AssemblyName tmpName = GetAssemblyName(myGACTyp, parameterInvoke[1]);
								if (tmpName == null)
									continue;
										
								if (!tmpName.Name.StartsWith("Microsoft.VisualStudio", true, null)
									&& !tmpName.Name.StartsWith("Microsoft.VSDesigner", true, null)
									&& !tmpName.Name.StartsWith("Microsoft.SqlServer", true, null)
									&& !tmpName.Name.StartsWith("mscorcfg", true, null)
									&& !tmpName.Name.StartsWith("System.Design", true, null))
								{
									string key = tmpName.Name;
									if (tmpName.GetPublicKeyToken() != null)
									{
										byte[] publicKeyToken = tmpName.GetPublicKeyToken();
										for (int iter = 0; iter < publicKeyToken.Length; iter++)
										{
											// For example, name "Foo" with token bytes 183 and 122
											// gives key "Foo,183,122"; an assembly without a token
											// is keyed by its name alone.
											key += ",";
											key += publicKeyToken[iter].ToString();
										}
									}

									AssemblyName storedName = (AssemblyName)newestNames[key];
									if (storedName == null)
										newestNames.Add(key, tmpName);
									else
										if (storedName.Version < tmpName.Version)
											newestNames[key] = tmpName;
								}
							}
							catch (Exception e) { Trace.WriteLine(e.Message); }
						}

						// One step per assembly; the form sets the step to 1, and a step is taken
						// even when loading fails, so the bar ends full.
						progressBar.Maximum = newestNames.Count;

						foreach (AssemblyName tmpName in newestNames.Values)
						{
							Assembly fileAssembly = null;
							try
							{
								fileAssembly = Assembly.Load(tmpName);
								arrayAssemblies.Add(fileAssembly);

								try
								{
									Type[] tmpArrayTypes = fileAssembly.GetTypes();
									for (int iter = 0; iter < tmpArrayTypes.Length; iter++)
									{
										Type type = tmpArrayTypes[iter];

										try
										{
											if (!type.IsAbstract && type.IsPublic && type.IsSubclassOf(typeof(Control)))
											{
												// A type with no namespace throws here and is
												// skipped by the catch below.
												if (!type.Namespace.StartsWith("Microsoft.VisualStudio", true, null)
													&& !type.Namespace.StartsWith("Microsoft.VSDesigner", true, null)
													&& !type.Namespace.StartsWith("Microsoft.Aspnet", true, null)
													&& !type.Namespace.StartsWith("System.Design", true, null))
												{
													bool isComponent = true;
													Image image = null;
													object[] attributes = type.GetCustomAttributes(true);
													if (attributes != null)
													{
														for (int iter2 = 0; iter2 < attributes.Length; iter2++)
														{
															ToolboxItemAttribute toolboxAtribute = attributes[iter2] as ToolboxItemAttribute;
															// A ToolboxItem attribute whose item type is null
															// hides the type from the toolbox, so it is not
															// listed.
															if (toolboxAtribute != null && toolboxAtribute.ToolboxItemType == null)
																isComponent = false;

															ToolboxBitmapAttribute bitmapAtribut = attributes[iter2] as ToolboxBitmapAttribute;
															if (bitmapAtribut != null)
																image = bitmapAtribut.GetImage(type);
														}
														if (!isComponent)
															continue;
													}
													// With no usable bitmap attribute, the image is
													// looked up among the type's own resources.
													if (image == null)
														image = ToolboxBitmapAttribute.GetImageFromResource(type, null, false);

													arrayComponents.Add(new MyComponent(tmpName, type.Name, type.Namespace, fileAssembly.GlobalAssemblyCache, image));
												}
												else
													continue;
											}
										}
										catch (Exception e) { Trace.WriteLine(e.Message); }
									}
								}
								catch (Exception ex) { Trace.WriteLine(ex.Message); }
							}
							catch (Exception ex) { Trace.WriteLine(ex.Message); }

							progressBar.PerformStep();
							progressBar.Update();
						}

						return;
					}
				}
				catch (Exception ex) { Trace.WriteLine(ex.Message); }
			}
		}

		public static ArrayList AddAssembly(string assemblyPath, out string errorMessage)
		{
			errorMessage = null;
			ArrayList newComponents = new ArrayList();
			Assembly assembly = null;
			AssemblyName loadedAssemblyName = null;
			try
			{
				// Unlike Load, no namespace filter is applied to types from a file the user chose.
				assembly = Assembly.LoadFrom(assemblyPath);
				loadedAssemblyName = assembly.GetName();
				for (int iter = 0; iter < arrayAssemblies.Count; iter++)
				{
					Assembly tmpAssembly = (Assembly)arrayAssemblies[iter];
					// Assemblies are recognised by CodeBase, so the same file loaded twice yields
					// an empty list rather than duplicates.
					if (tmpAssembly.CodeBase != null && assembly.CodeBase != null
						&& tmpAssembly.CodeBase == assembly.CodeBase)
					return newComponents;
				}

				arrayAssemblies.Add(assembly);

				Type[] tmpArrayTypes = assembly.GetTypes();
				for (int iter = 0; iter < tmpArrayTypes.Length; iter++)
				{
					Type tmpType = tmpArrayTypes[iter];

					try
					{
						if (!tmpType.IsAbstract && tmpType.IsPublic && tmpType.IsSubclassOf(typeof(Control)))
						{
							bool isComponent = true;
							Image image = null;
							object[] attributes = tmpType.GetCustomAttributes(true);
							if (attributes != null)
							{
								for (int iter2 = 0; iter2 < attributes.Length; iter2++)
								{
									ToolboxItemAttribute toolboxAtribute = attributes[iter2] as ToolboxItemAttribute;
									if (toolboxAtribute != null && toolboxAtribute.ToolboxItemType == null)
										isComponent = false;

									ToolboxBitmapAttribute bitmapAtribut = attributes[iter2] as ToolboxBitmapAttribute;
									if (bitmapAtribut != null)
										image = bitmapAtribut.GetImage(tmpType);
								}
								if (!isComponent)
									continue;
							}
							if (image == null)
								image = ToolboxBitmapAttribute.GetImageFromResource(tmpType, null, false);

							newComponents.Add(new MyComponent(loadedAssemblyName, tmpType.Name, tmpType.Namespace, assembly.GlobalAssemblyCache, image));
						}
					}
					catch (Exception e) { Trace.WriteLine(e.Message); }
				}
			}
			catch (Exception ex)
			{
				// Any load failure, including calling this before Load has created the lists,
				// returns null together with the message.
				errorMessage = ex.Message;
				Trace.WriteLine(ex.Message);
				return null;
			}

			// Components are added to the shared list only after every type has been examined.
			if (newComponents != null)
				for (int iter = 0; iter < newComponents.Count; iter++)
					arrayComponents.Add(newComponents[iter]);

			return newComponents;
		}

		// The folder this assembly was installed in (CodeBase: a shadow copy's Location lacks MyGAC.dll).
		private static string GetPath()
		{
			string path = new Uri(typeof(LoadAssemblies).Assembly.CodeBase).LocalPath;
			return System.IO.Path.GetDirectoryName(path) + System.IO.Path.DirectorySeparatorChar;
		}

		public static ArrayList GetAssemblies()
		{
			// Returns the shared list itself, which is null until Load runs.
			return arrayAssemblies;
		}

		public static ArrayList GetComponents()
		{
			return arrayComponents;
		}
	}
}
