using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AX.Verifier.Linux
{
	/// <summary>
	/// Linux has no Authenticode check, so the strong-name public keys are compared: the checked
	/// assembly must carry one and every referenced file the same one.
	/// </summary>
	internal class LinuxVerifier : IVerifier
	{
		public (bool, string) CheckReferencedAssembliesAreSignedWithCorrectCertificate(Assembly assembly)
		{
			assembly ??= typeof(LinuxVerifier).Assembly;
			var publicKey = assembly.GetName().GetPublicKey();
			if (publicKey == null || publicKey.Length == 0)
			{
				return (false, "Assembly has no strong name: " + assembly.GetName().Name);
			}

			var failed = new List<string>();
			foreach (var file in assembly.GetReferencedAssembliesRecursive())
			{
				try
				{
					if (!publicKey.SequenceEqual(AssemblyName.GetAssemblyName(file).GetPublicKey() ?? Array.Empty<byte>()))
					{
						failed.Add(file);
					}
				}
				catch (Exception)
				{
					failed.Add(file);
				}
			}
			return failed.Count == 0 ? (true, string.Empty) : (false, "Not signed with the same key: " + string.Join(", ", failed));
		}
	}
}
