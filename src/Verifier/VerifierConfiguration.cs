/*
 * Holds fixed settings that AxVerifier and VerifierFactory read. They include flags that switch
 * the public key check and the usage period check on or off, debug output on failure, and the
 * public build flag. They also include the key text passed to the Windows verifier and the base
 * time for the usage period.
 */
namespace AX.Verifier
{
	internal static class VerifierConfiguration
	{
		public static readonly bool CheckPublicKey = true;
		public static readonly bool CheckUsagePeriod = true;
		public static readonly bool CheckLicense = false;
		public static readonly string PublicKey = "30 82 01 0a 02 82 01 01 00 b4 c9 71 45 53 db e3 17 58 55 30 72 79 46 e2 57 47 e8 21 8e f4 34 c7 f2 9d a6 24 22 58 c1 cc 45 81 f4 a6 78 97 a3 e6 3f 7c df ee b7 08 1f 24 fb 8c 5e 21 65 bf f6 c0 5b 09 6a a7 27 10 ab a7 a7 1c 23 36 87 30 c3 d9 0b 1d 31 3b d5 c5 b7 8a 0f c4 69 96 08 1e ee b9 f0 64 54 0d c2 06 db 5f 3a 17 16 d9 82 92 82 c8 51 e4 0b 73 84 95 98 73 2b 5b af e7 a1 42 0f 47 9f 99 a7 af 92 9e 98 c2 85 77 3f 07 76 df 06 23 a3 a6 2c f3 ea e6 38 a4 51 a4 c5 f1 72 b2 57 0b f3 43 0c 3d 43 94 9a a9 33 25 5e 9b 6b ef 26 4a d8 1f 3e a9 0c dd 02 4d 57 42 77 2a 7c 73 4d bc f4 ff e0 40 16 bd ce c2 cd b0 d0 e5 ff 0e b8 55 c2 c5 64 f1 f3 bd db 71 37 aa 9f 68 49 80 a3 c4 cf be f3 cf a7 b1 01 c3 15 01 64 98 f8 fb fd b7 d4 4e 7b 06 46 e5 11 c0 ac 9a 1c f9 c8 d5 33 ce 78 5c 15 3b a4 25 55 56 81 02 03 01 00 01";
		/// <summary>
		/// AxVerifier parses this with the invariant culture and adds 182 days to it to get the
		/// cutoff.
		/// </summary>
		public static readonly string UsagePeriodValidTill = "03/17/2022 06:07:30";
		public static readonly bool RuntimeDebugInfo = false;
		/// <summary>
		/// Returned unchanged by AxVerifier.CheckIsPublicBuild.
		/// </summary>
		public static readonly bool IsPublicBuild = true;
	}
}
