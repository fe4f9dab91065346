using System.Reflection;
using System.Runtime.InteropServices;

// Allmän information om en sammansättning lämnas i följande uppsättning attribut. Ändra värdena för 
// dessa attribut för att ändra informationen som är associerad med en sammansättning.
[assembly: AssemblyTitle("AutoUpdaterServer")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("AutoUpdaterServer")]
[assembly: AssemblyCopyright("Copyright ©  2015")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Om du sätter ComVisible till false blir typerna i den här sammansättningen osynliga
// i Com. Sätt ComVisible till true för att göra en typ i den här sammansättningen synlig
// i Com.
[assembly: ComVisible(false)]

// Följande GUID används för ett ID för typbiblioteket om detta projekt exponeras i Com.
[assembly: Guid("6f711633-620d-4dd7-a499-cb987c624f9f")]

namespace Pribedex.License.AutoUpdater.ConsoleServer
    {
        public static class GeneratedData
        {
            public const string BuildDate = "2023-03-21 13:44";
			public const string Version = "2.3.20";
			public const string LatestLmAdminVersion = "7";
			public static string BuildHash = "40ab82288ef41d00096978b6b069476d5b7cb5bc";
		}
	}
