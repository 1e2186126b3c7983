/*
 * Checks that each file found by walking an assembly's references recursively has an Authenticode
 * certificate whose public key equals the configured one, and gathers every mismatching or
 * unreadable file into one failure message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace AX.Verifier.Win
{
	[ExcludeFromCodeCoverage]
	internal class WinVerifier : IVerifier
	{
		private readonly string _publicKey;

		public WinVerifier(string publicKey)
		{
			_publicKey = publicKey;
		}

		/// <summary>
		/// Compares the public key of each file's Authenticode certificate, written as the
		/// configuration writes it, with the configured key.
		/// </summary>
		public (bool, string) CheckReferencedAssembliesAreSignedWithCorrectCertificate(Assembly assembly)
		{
			var failed = new List<string>();
			foreach (var file in (assembly ?? typeof(WinVerifier).Assembly).GetReferencedAssembliesRecursive())
			{
				try
				{
#pragma warning disable SYSLIB0057 // X509CertificateLoader reads no Authenticode signature of a file
					var certificate = X509Certificate.CreateFromSignedFile(file);
#pragma warning restore SYSLIB0057
					// The bytes 0A 1F become "0A-1F" and then "0a 1f"; the comparison with
					// _publicKey is ordinal, so the configured key has to be lowercase and
					// space-separated.
					var key = BitConverter.ToString(certificate.GetPublicKey()).Replace('-', ' ').ToLowerInvariant();
					if (key != _publicKey)
					{
						failed.Add(file);
					}
				}
				catch (Exception)
				{
					// A file that has no signature or can't be opened throws, and is reported as
					// failing.
					failed.Add(file);
				}
			}
			return failed.Count == 0 ? (true, string.Empty) : (false, "Not signed with the correct certificate: " + string.Join(", ", failed));
		}
	}
}
