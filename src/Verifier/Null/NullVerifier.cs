using System.Reflection;

namespace AX.Verifier.Null
{
	/// <summary>
	/// The verifier of platforms other than Windows and Linux: it checks nothing.
	/// </summary>
	internal class NullVerifier : IVerifier
	{
		public (bool, string) CheckReferencedAssembliesAreSignedWithCorrectCertificate(Assembly assembly)
		{
			return (true, string.Empty);
		}
	}
}
