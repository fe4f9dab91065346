using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using log4net;
using Pribedex.Core;
using Pribedex.License.Data;

namespace Pribedex.License.AutoUpdater
{
	/// <summary>
	/// Asks the licence server for a seat's licence file and keeps it in CommonPaths.LicensePath.
	/// Requests are plain GETs under LicenseSettings.ServerUrl with the values as query parameters:
	/// "certify?name=&amp;key=&amp;mac=" and "license?name=&amp;mac=". A 2xx answer's body is the
	/// licence file; any other answer's body is the server's reason.
	/// </summary>
	public static class LicenseUpdater
	{
		private static readonly ILog LicenseUpdaterLog = LogManager.GetLogger("licenseupdater");

		/// <summary>
		/// Certifies this computer with a licence key. On success the licence file, the settings
		/// and the log are saved and true is returned; on refusal log.LastError holds the server's
		/// answer and false is returned.
		/// </summary>
		public static bool GetNewCertifiedLicenseSeatOrNull(LicenseSettings settings, string licenseKey, LicenseUpdateLog log)
		{
			var license = Request(settings.ServerUrl, "certify", log,
				"name", settings.LicenseName, "key", licenseKey, "mac", settings.MacAddress);
			if (license == null || !SaveLicense(license, log))
			{
				return false;
			}

			string error;
			settings.SaveXml(CommonPaths.SettingsXml, out error);
			if (error == null)
			{
				log.SaveToXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out error);
			}

			log.LastError = error;
			return error == null;
		}

		/// <summary>
		/// Fetches the seat's licence file again. The result is recorded in the log, which the
		/// caller saves.
		/// </summary>
		public static bool UpdateLicenseSeat(LicenseSettings settings, LicenseUpdateLog log)
		{
			var license = Request(settings.ServerUrl, "license", log, "name", settings.LicenseName, "mac", settings.MacAddress);
			return license != null && SaveLicense(license, log);
		}

		/// <returns>The body of a 2xx answer, or null with log.LastError set to the reason.</returns>
		private static string Request(string serverUrl, string path, LicenseUpdateLog log, params string[] parameters)
		{
			var query = string.Join("&", Enumerable.Range(0, parameters.Length / 2)
				.Select(i => parameters[2 * i] + "=" + Uri.EscapeDataString(parameters[2 * i + 1] ?? string.Empty)));
			var url = serverUrl.TrimEnd('/') + "/" + path + "?" + query;
			try
			{
				LicenseUpdaterLog.InfoFormat("asking the licence server: {0}", path);
				return Web.FetchString(url);
			}
			catch (WebException e) when (e.Response != null)
			{
				log.LastError = Web.GetResponseFromServer(e.Response);
			}
			catch (Exception e)
			{
				log.LastError = e.Message;
			}

			LicenseUpdaterLog.WarnFormat("licence server answered {0}: {1}", path, log.LastError);
			return null;
		}

		/// <summary>
		/// Writes the licence file and records it in the log; the opt file follows the new licence.
		/// </summary>
		private static bool SaveLicense(string license, LicenseUpdateLog log)
		{
			try
			{
				File.WriteAllText(CommonPaths.LicensePath, license);
				log.LastUpdatedDate = DateTime.Now;
				log.LicenseExpirationDate = GetExpirationDate(license);
				log.IsLocal = !Flexera.IsServerLicense();
				log.LastError = null;
				FlexeraOptFile.UpdateExisting();
				return true;
			}
			catch (Exception e)
			{
				log.LastError = $"failed to save the license \"{e.Message}\"";
				return false;
			}
		}

		/// <summary>
		/// The earliest expiry date of the FEATURE and INCREMENT lines ("31-dec-2027"); null when
		/// every feature is permanent.
		/// </summary>
		private static DateTime? GetExpirationDate(string license)
		{
			DateTime? earliest = null;
			foreach (var line in license.Split('\n'))
			{
				var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				var isFeature = parts.Length > 4 && (parts[0].ToLower() == "feature" || parts[0].ToLower() == "increment");
				DateTime date;
				if (isFeature && DateTime.TryParseExact(parts[4], "d-MMM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
					&& (earliest == null || date < earliest))
				{
					earliest = date;
				}
			}

			return earliest;
		}
	}
}
