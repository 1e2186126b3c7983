using System.Reflection;

namespace AX.Verifier
{
	internal interface IVerifier
	{
		/// <summary>
		/// Returns false with the names of the failing files; a null assembly means the program's
		/// own assembly.
		/// </summary>
		(bool, string) CheckReferencedAssembliesAreSignedWithCorrectCertificate(Assembly assembly);
	}
}
