using System;
using System.IO;

namespace Pribedex.License.AutoUpdater
{
	/// <summary>
	/// The auto updater's own settings, read from autoupdater.config (root element "settings"). A
	/// missing file or element keeps the default.
	/// </summary>
	public class AutoUpdaterConfig
	{
		private int updateIntervalDays = 7;
		private int retryIntervalHours = 1;

		/// <summary>
		/// Days from an update of the licence to the next scheduled one.
		/// </summary>
		public int UpdateIntervalDays
		{
			get { return this.updateIntervalDays; }
		}

		/// <summary>
		/// Hours from a failed update to the next try.
		/// </summary>
		public int RetryIntervalHours
		{
			get { return this.retryIntervalHours; }
		}

		/// <summary>
		/// Never throws: on a read failure error is set and the defaults are returned.
		/// </summary>
		public static AutoUpdaterConfig LoadFromFile(string path, out string error)
		{
			var config = new AutoUpdaterConfig();
			error = null;
			if (!File.Exists(path))
			{
				return config;
			}

			try
			{
				var node = Core.Xml.Open(Core.Xml.FromFile(path), "settings");
				Core.Xml.HandleOptionalSubNode(node, ref config.updateIntervalDays, "UpdateIntervalDays", false, int.Parse, i => i.ToString());
				Core.Xml.HandleOptionalSubNode(node, ref config.retryIntervalHours, "RetryIntervalHours", false, int.Parse, i => i.ToString());
			}
			catch (Exception e)
			{
				error = $"error loading \"{path}\": {e.Message}";
				return new AutoUpdaterConfig();
			}

			return config;
		}
	}
}
