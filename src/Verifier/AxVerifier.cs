/*
 * Runs startup checks that end the process with a separate exit code for each failed check. The
 * signature check of the referenced assemblies runs first, then the usage period check. Flags in
 * VerifierConfiguration can switch each check off.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace AX.Verifier
{
	[ExcludeFromCodeCoverage]
	internal static class AxVerifier
	{
		private const int DaysPerWeek = 7;
		private const int UsagePeriodInWeeks = 26;

		public static void RunChecksOnStartup()
		{
			CheckReferencedFilesAreSignedWithCorrectCertificate();
			CheckUsagePeriod();
		}

		public static void CheckReferencedFilesAreSignedWithCorrectCertificate(Assembly assembly = null)
		{
			if (VerifierConfiguration.CheckPublicKey == false)
			{
				return;
			}
			var checkResult = VerifierFactory.Create()
				.CheckReferencedAssembliesAreSignedWithCorrectCertificate(assembly);

			var success = checkResult.Item1;
			var errorMessage = checkResult.Item2;

			if (success == false)
			{
			  // verifier failed, print out what happned and stop application
				if (VerifierConfiguration.RuntimeDebugInfo)
				{
					Console.Error.WriteLine("public key check failed");
					Console.Error.WriteLine(errorMessage);
				}
				// Exit code -1000 marks a failed signature check; error details are printed only
				// when RuntimeDebugInfo is set.
				Environment.Exit(-1000);
			}
		}

		public static void CheckUsagePeriod()
		{
			if (VerifierConfiguration.CheckUsagePeriod == false)
			{
				return;
			}
			// The limit is the configured time, parsed with the invariant culture, plus 26 × 7 =
			// 182 days; it is compared with the current UTC time, and passing it exits with -1001.
			if (DateTime.UtcNow > DateTime.Parse(VerifierConfiguration.UsagePeriodValidTill,
				System.Globalization.CultureInfo.InvariantCulture).AddDays(UsagePeriodInWeeks * DaysPerWeek))
			{
				// verifier failed, print out what happned and stop application
				Console.Error.WriteLine("The usage period for this package has expired. Please install a newer version.");
				Environment.Exit(-1001);
			}
		}

		public static bool CheckIsPublicBuild()
		{
			return VerifierConfiguration.IsPublicBuild;
		}
	}
}
