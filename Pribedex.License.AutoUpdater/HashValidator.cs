using System.Collections.Generic;
using System.Linq;

namespace Pribedex.License.AutoUpdater
{
	/// <summary>
	/// Checks that a program was built together with the parts the service runs on.
	/// </summary>
	public static class HashValidator
	{
		/// <summary>
		/// True when the given build hash equals the build hash of License.Data and of Core.
		/// </summary>
		public static bool IsValid(string buildHash)
		{
			return GetHashes().All(x => x == buildHash);
		}

		private static IEnumerable<string> GetHashes()
		{
			yield return Data.GeneratedData.BuildHash;
			yield return Core.GeneratedData.BuildHash;
		}
	}
}
