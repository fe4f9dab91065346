namespace Pribedex.License.Data
{
	/// <summary>
	/// Constants are baked into every assembly that references them at compile time, so those
	/// assemblies need a rebuild after a change.
	/// </summary>
	public static class GeneratedData
	{
		/// <summary>
		/// The version of the given assembly, used as the version everywhere so no mismatches happen between assemblies
		/// Note that this property will be overwritten by a post build event
		/// </summary>
		public const string Version = "2.3.20";
		
		/// <summary>
		/// The date and time this build was generated (local time), the CS file is generated before each build
		/// </summary>
		public const string BuildDate = "2023-03-21 13:44";
		
		/// <summary>
		/// Its required that we reinstall flexera pretty often, but we rather want 7.0.2 installed once so we
		/// only care about LmAdmin version, to re-install when the version here is greater than what is currently installed
		/// </summary>
		public const string LatestLmAdminVersion = "7";
		
		/// <summary>
		/// The last git commit at the time of generation
		/// </summary>
		public static string BuildHash = "40ab82288ef41d00096978b6b069476d5b7cb5bc";
	}
}
