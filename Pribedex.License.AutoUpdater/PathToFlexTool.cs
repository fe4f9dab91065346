using System.Reflection;
using Pribedex.Core;

namespace Pribedex.License.AutoUpdater
{
	/// <summary>
	/// Where the service finds the Flexera tools it runs.
	/// </summary>
	public static class PathToFlexTool
	{
		/// <summary>
		/// lmutil, beside the service's assemblies.
		/// </summary>
		public static string LmUtil
		{
			get
			{
				var dir = FileUtil.GetDirectoryFromFile(Assembly.GetExecutingAssembly().Location);
				return new PathBuilder(dir).File("lmutil", "exe");
			}
		}
	}
}
