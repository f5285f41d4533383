/*
 * Serves assemblies that the runtime fails to find by loading them from resources embedded in this
 * assembly. Initialize builds one instance, and its constructor hooks the current domain's
 * AssemblyResolve event. OnAssemblyResolve then reduces each requested name to its short form and
 * finds a resource named after an MD5 hash of it. It loads those bytes and caches the assembly by
 * short name, so later requests are answered from the cache.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
namespace Bootstrap
{
	internal class EmbeddedAssemblyLoader
	{
		private Hashtable loadedAssemblies;
		private static bool initialized;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EmbeddedAssemblyLoader()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			domain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Initialize()
		{
			if (!initialized)
			{
				initialized = true;
				new EmbeddedAssemblyLoader();
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
		{
			if (loadedAssemblies == null)
			{
				loadedAssemblies = new Hashtable();
			}
			if (loadedAssemblies[GetShortName(args.Name.Trim())] == null)
			{
				try
				{
					RSACryptoServiceProvider.UseMachineKeyStore = true;
					MD5 md5 = new MD5CryptoServiceProvider();
					byte[] nameBytes = Encoding.Unicode.GetBytes(GetShortName(args.Name.Trim()));
					// The resource name is a fixed prefix plus the Base64 of the MD5 of the short
					// name's UTF-16 bytes, so matching is exact and case-sensitive.
					string resourceName = "eJnHnFFEpEmlCQmkVB.e" + Convert.ToBase64String(md5.ComputeHash(nameBytes));
					Stream resourceStream = typeof(EmbeddedAssemblyLoader).Assembly.GetManifestResourceStream(resourceName);
					if (resourceStream != null)
					{
						try
						{
							BinaryReader reader = new BinaryReader(resourceStream);
							reader.BaseStream.Position = 0L;
							byte[] rawAssembly = new byte[resourceStream.Length];
							reader.Read(rawAssembly, 0, rawAssembly.Length);
							reader.Close();
							Assembly assembly = Assembly.Load(rawAssembly);
							// This is keyed by the loaded assembly's own short name; if that
							// differs from the requested one, the lookup below misses and null is
							// returned.
							loadedAssemblies.Add(GetShortName(assembly.FullName.Trim()), assembly);
						}
						catch
						{
						}
					}
				}
				catch (Exception)
				{
				}
			}
			string requestedName = "";
			string shortName = "";
			Assembly result = null;
			try
			{
				requestedName = args.Name.Trim();
				shortName = GetShortName(requestedName);
				if (loadedAssemblies[shortName] != null)
				{
					result = (Assembly)loadedAssemblies[shortName];
				}
			}
			catch
			{
			}
			return result;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetShortName(string fullName)
		{
			string name = fullName.Trim();
			int commaIndex = name.IndexOf(',');
			if (commaIndex >= 0)
			{
				name = name.Substring(0, commaIndex);
			}
			return name;
		}
	}
}
