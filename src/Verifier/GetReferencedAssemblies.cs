using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AX.Verifier
{
	[ExcludeFromCodeCoverage]
	internal static class GetReferencedAssemblies
	{
		/// <summary>
		/// Returns every DLL below the folder of the given assembly, including subfolders. The name
		/// filter below is case-sensitive.
		/// </summary>
		public static IEnumerable<string> GetReferencedAssembliesRecursive(this Assembly assembly)
		{
			if (assembly == null)
			{
				throw new ArgumentNullException(nameof(assembly));
			}

			var assemblyList = Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(assembly.Location), "*.dll",
				SearchOption.AllDirectories);

			// workaround: these dlls are referenced by our api and have the same public key. They do not have the paths 
			// of the other api dlls (only the file name), so there is a check to only get the dlls of our apis.
			return assemblyList.Where(fullpath =>
			{
				var filename = Path.GetFileName(fullpath);
				// Files whose names start with "api", "Microsoft" or "System" are left out of the
				// signature check.
				return !filename.StartsWith("api") && !filename.StartsWith("Microsoft") && !filename.StartsWith("System");
			});
		}
	}
}
