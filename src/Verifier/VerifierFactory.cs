/*
 * Chooses a verifier by operating system: Windows gets one built with the configured public key,
 * Linux one built without arguments, and any other platform a NullVerifier.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using AX.Verifier.Linux;
using AX.Verifier.Null;
using AX.Verifier.Win;

namespace AX.Verifier
{
	[ExcludeFromCodeCoverage]
	internal static class VerifierFactory
	{
		public static IVerifier Create()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return new WinVerifier(VerifierConfiguration.PublicKey);
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				return new LinuxVerifier();
			}

			return new NullVerifier();
		}
	}
}
