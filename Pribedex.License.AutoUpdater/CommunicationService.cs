/*
 * Runs a named-pipe server that answers one JSON request per client connection about license
 * certification, settings updates, seat status and on-demand license updates or rereads. Start
 * blocks in a loop, so it needs its own thread. Each pass creates a pipe instance, waits for a
 * client, reads one framed string and deserializes it into a Request. It then routes the request
 * to a handler by which field is set and writes back a serialized Response before disposing the
 * instance. Update, reread and settings work goes to whoever subscribes the events; an
 * unsubscribed event yields an error response. Stop sets a flag and connects a throwaway client to
 * release the blocked wait.
 */
using log4net;
using Newtonsoft.Json;
using Pribedex.License.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Pribedex.License.AutoUpdater
{
	public class CommunicationService
	{
		/// <summary>
		/// Shared by every server instance and by the client that Stop opens; any client must use
		/// this same name.
		/// </summary>
		const string PipeName = "pribedex_autoupdater_communication_service";

		private static readonly ILog CommunicationServiceLog = log4net.LogManager.GetLogger("communication");

		private readonly string configurationFilePath;
		private NamedPipeServerStream pipeServer;
		/// <summary>
		/// Written by Stop on another thread and read by the loop in Start; once true, the loop
		/// exits after the current connection.
		/// </summary>
		private bool serviceShuttingDown;

		public delegate void RegistrationEventHandler();

		public event RegistrationEventHandler RegistrationEvent;

		public delegate List<LicenseUpdateLog> UpdateAllLicenseSeatsNowDelegate();

		/// <summary>
		/// Handlers return one log per license seat. With several subscribers, invoking the event
		/// returns only the last subscriber's list.
		/// </summary>
		public event UpdateAllLicenseSeatsNowDelegate UpdateAllLicenseSeatsNow;

		public delegate string RereadAllLicenseSeatsNowDelegate();

		/// <summary>
		/// The handler returns an error text, or null or empty on success.
		/// </summary>
		public event RereadAllLicenseSeatsNowDelegate RereadAllLicenseSeatsNow;

		public delegate List<LicenseUpdateLog> UpdateAllSettingsSeatsNowDelegate(LicenseSettings settings);

		public event UpdateAllSettingsSeatsNowDelegate UpdateAllSettingsSeatsNow;

		public CommunicationService(string configurationFilePath)
		{
			// Sets the TLS version for every ServicePointManager-based connection in the process,
			// not just for this service.
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			this.configurationFilePath = configurationFilePath;
		}

		public void Start()
		{
			CommunicationServiceLog.Info("Communication service starting");

			serviceShuttingDown = false;

			//Perform the core permission stuff here  
			PipeSecurity security = new PipeSecurity();

			// Allow clients to access the pipes, which
			// might be running as service or logged in user.
			AddReadWriteAccess(security, WellKnownSidType.BuiltinUsersSid);
			// Each group gets a read/write allow rule; the resulting PipeSecurity is passed only
			// to the Windows pipe instances below.
			AddReadWriteAccess(security, WellKnownSidType.BuiltinAdministratorsSid);
			AddReadWriteAccess(security, WellKnownSidType.BuiltinPowerUsersSid);

			try
			{
				// Off Windows all instances of the pipe share one listening socket, closed with the last
				// instance: an idle instance kept open keeps the clients that connect between two requests.
				using var idleInstance = Environment.OSVersion.Platform != PlatformID.Win32NT
					? new NamedPipeServerStream(PipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Byte)
					: null;

				// Each pass serves exactly one client, since the instance is disposed after its
				// reply. The flag is checked only between passes, which is why Stop must also
				// unblock WaitForConnection.
				while (!this.serviceShuttingDown)
				{
					// Mono has neither message mode nor PipeSecurity: off Windows the pipe is a byte stream,
					// which StreamString frames.
					using (pipeServer = Environment.OSVersion.Platform != PlatformID.Win32NT
						? new NamedPipeServerStream(PipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Byte, PipeOptions.WriteThrough, 4028, 4028)
						: new NamedPipeServerStream(PipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Message, PipeOptions.WriteThrough, 4028, 4028, security))
					{
						try
						{
							CommunicationServiceLog.Debug("communication service waiting for client to connect");

							// Blocks until a client connects; during shutdown, Stop's throwaway
							// client is what ends this wait.
							pipeServer.WaitForConnection();

							CommunicationServiceLog.Debug("client connected");
							CommunicationServiceLog.Info("Security Protocol:" + System.Net.ServicePointManager.SecurityProtocol.ToString());

							StreamString ss = new StreamString(pipeServer);
							string messageRequest = ss.ReadString();

							// A null message skips the reply entirely, so that client gets no
							// response.
							if (messageRequest != null)
							{
								Request request = Serializer.Deserialize<Request>(messageRequest);

								Response response; 
								// Routing takes the first match in this order, so a request
								// carrying both a CertificationRequest and UpdateLicenseNow is
								// handled only as a certification.
								if (request != null && request.CertificationRequest != null)
								{
									response = HandleCertificationRequest(request);
								}
								else if (request != null && request.UpdateSettingsRequest != null)
								{
									response = HandleUpdateSettingsRequest(request);
								}
								else if (request != null && request.LicenseSeatRequest != null)
								{
									response = HandleLicenseSeatRequest(request);
								}
								else if (request != null && request.UpdateLicenseNow)
								{
									response = HandleUpdateLicenseRequest(request);
								}
								else if (request != null && request.RereadLicenseNow)
								{
									response = HandleRereadLicenseRequest(request);
								}
								else if (request != null)
								{
									response = new Response
									{
										ErrorResponse = "unknown request type"
									};
								}
								else
								{
									// Reached when deserialization returns null; if it throws a
									// JsonException instead, no reply is written and the catch
									// below logs it.
									response = new Response
									{
										ErrorResponse = "failed to deserialize request"
									};
								}

								var serializedResponse = Serializer.Serialize(response);
								ss.WriteString(serializedResponse);
							}

							CommunicationServiceLog.Debug("client disconnected");
						}
						catch (JsonException ex)
						{
							CommunicationServiceLog.ErrorFormat("couldn't parse received message \"{0}\"", ex.Message);
						}
						catch (Exception e)
						{
							// Once Stop has set the flag, exceptions from the current connection
							// are not logged.
							if (!this.serviceShuttingDown)
							{
								CommunicationServiceLog.Warn(e);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Reached when an exception escapes the per-connection handling, for example while
				// creating a pipe instance; the loop then ends, Start returns and the service
				// stops listening.
				CommunicationServiceLog.ErrorFormat("creating pipe \"{0}\" failed: \"{1}\"", PipeName, e.Message);
			}
		}

		/// <summary>
		/// Grants read/write to a well-known group and, when that SID is an account SID, also to
		/// its account domain's SID. domainId is passed on to SecurityIdentifier; the built-in
		/// groups used in Start are added without one.
		/// </summary>
		private static void AddReadWriteAccess(PipeSecurity security, WellKnownSidType wid, SecurityIdentifier domainId = null) {

			CommunicationServiceLog.InfoFormat("Allowing {0} to read/write.", wid);

			var id = new SecurityIdentifier(wid, domainId);

			AddReadWriteAccess(security, id);

			if (!id.IsAccountSid()) return;

			var domain = id.AccountDomainSid;

			CommunicationServiceLog.InfoFormat("{0} has a domain sid: {1}, allowing read/write to it", wid, domain.Value);

			AddReadWriteAccess(security, domain);
		}

		/// <summary>
		/// Adds one ReadWrite allow rule to the PipeSecurity that Start later passes to the Windows
		/// pipe constructor.
		/// </summary>
		private static void AddReadWriteAccess(PipeSecurity security, SecurityIdentifier identifier) {
			CommunicationServiceLog.DebugFormat("Creating read/write allow rule {0}.", identifier.Value);

			var rule = new PipeAccessRule(identifier, PipeAccessRights.ReadWrite, AccessControlType.Allow);

			CommunicationServiceLog.DebugFormat("Adding rule {0} to list.", rule.IdentityReference);

			security.AddAccessRule(rule);
		}

		public void Stop()
		{
			CommunicationServiceLog.Debug("registration service shutting down");
			this.serviceShuttingDown = true;
			// Connecting releases WaitForConnection in Start so the loop can see the flag. Connect
			// waits at most 100 ms and throws if no instance is listening by then; that exception
			// reaches the caller.
			using (var pipeClient = new NamedPipeClientStream(PipeName))
			{
				pipeClient.Connect(100);
			}
		}

		/// <summary>
		/// Copies only when src exists and dst does not, so an existing destination is never
		/// overwritten; either skip is logged rather than thrown.
		/// </summary>
		private static void OnlyCopyIfDstIsMissing(string src, string dst)
		{
			if (File.Exists(src))
			{
				if (!File.Exists(dst))
				{
					File.Copy(src, dst);
				}
				else
				{
					CommunicationServiceLog.InfoFormat("Not copying {0} to {1}, reason: destination exist", src, dst);
				}
			}
			else
			{
				CommunicationServiceLog.InfoFormat("Not copying {0} to {1}, reason: source doesn't exist", src, dst);
			}
		}

		/// <summary>
		/// Asks LicenseUpdater for a newly certified seat using the sent settings and key. A false
		/// result reports the update log's LastError, and any exception becomes an error response
		/// instead of reaching the pipe loop.
		/// </summary>
		private CertificationResponse CertifyComputer(CertificationRequest request)
		{
			if (request.LicenseSettings == null)
			{
				return new CertificationResponse
				{
					Error = "no license settings specified",
					Result = CertificationResponse.ResultStatus.Error
				};
			}

			try
			{
				var updateLog = new LicenseUpdateLog();
				if (!LicenseUpdater.GetNewCertifiedLicenseSeatOrNull(request.LicenseSettings, request.LicenseKey, updateLog))
				{
					return new CertificationResponse
					{
						Error = updateLog.LastError,
						Result = CertificationResponse.ResultStatus.Error
					};
				}

				return new CertificationResponse
				{
					Result = CertificationResponse.ResultStatus.Success
				};
			}
			catch (Exception ex)
			{
				var message = string.Format("failed to certify computer \"{0}\"", ex.Message);
				CommunicationServiceLog.Warn(message);

				return new CertificationResponse
				{
					Result = CertificationResponse.ResultStatus.Error,
					Error = message
				};
			}
		}

		/// <summary>
		/// Reads three files in order: the auto-updater config, the license settings and the update
		/// log. The first read error is returned on its own. Only when all three succeed does the
		/// response carry the settings and the log; the auto-updater config is loaded but not
		/// returned.
		/// </summary>
		private LicenseSeatResponse GetLicenseSeat(LicenseSeatRequest request)
		{
			string licenseReadErrorMessage = null;
			string autoUpdaterReadErrorMessage = null;
			string updateLogReadErrorMessage = null;
			AutoUpdaterConfig.LoadFromFile(this.configurationFilePath, out autoUpdaterReadErrorMessage);
			if (autoUpdaterReadErrorMessage != null)
			{
				return new LicenseSeatResponse
				{
					Error = autoUpdaterReadErrorMessage
				};
			}

			LicenseSettings settings = LicenseSettings.LoadXml(CommonPaths.SettingsXml, out licenseReadErrorMessage);
			if (licenseReadErrorMessage != null)
			{
				return new LicenseSeatResponse
				{
					Error = licenseReadErrorMessage
				};
			}

			LicenseUpdateLog log = LicenseUpdateLog.LoadFromXmlOrJson(CommonPaths.UpdateLogJsonOrXml, out updateLogReadErrorMessage);
			if (updateLogReadErrorMessage != null)
			{
				return new LicenseSeatResponse
				{
					Error = updateLogReadErrorMessage
				};
			}

			return new LicenseSeatResponse
			{
				LicenseSettings = settings,
				LicenseUpdateLog = log
			};
		}

		private Response HandleCertificationRequest(Request request)
		{
			// execute request, fill response
			CertificationRequest certificationRequest = request.CertificationRequest;
			return new Response
			{
				CertificationResponse = CertifyComputer(certificationRequest)
			};
		}

		private Response HandleLicenseSeatRequest(Request request)
		{
			LicenseSeatResponse licenseSeatResponse = GetLicenseSeat(request.LicenseSeatRequest);
			return new Response
			{
				LicenseSeatResponse = licenseSeatResponse
			};
		}

		private Response HandleUpdateLicenseRequest(Request request) {

			var updateLicenseResponse = UpdateLicenseNow();
			return new Response
			{
				UpdateLicenseResponse = updateLicenseResponse
			};
		}

		private Response HandleRereadLicenseRequest(Request request)
		{
			var rereadLicenseResponse = RereadLicenseNow();
			return new Response
			{
				RereadLicenseResponse = rereadLicenseResponse
			};
		}

		/// <summary>
		/// The dispatch in Start only checks that UpdateSettingsRequest is non-null, so NewSettings
		/// is passed on as it arrives, including null.
		/// </summary>
		private Response HandleUpdateSettingsRequest(Request request)
		{
			UpdateSettingsResponse updateSettingsResponse = UpdateSettingsNow(request.UpdateSettingsRequest.NewSettings);
			return new Response
			{
				UpdateSettingsResponse = updateSettingsResponse
			};
		}

		/// <summary>
		/// Raises RegistrationEvent only when it has a subscriber, since invoking a null event
		/// would throw.
		/// </summary>
		private void OnRegistration()
		{
			if (RegistrationEvent != null)
			{
				RegistrationEvent();
			}
		}

		/// <summary>
		/// Follows the same error rules as UpdateLicenseNow, but a successful response carries no
		/// log.
		/// </summary>
		private UpdateSettingsResponse UpdateSettingsNow(LicenseSettings settings)
		{
			if (UpdateAllSettingsSeatsNow == null)
			{
				return new UpdateSettingsResponse
				{
					Error = "failed to update license, internal server error MISSING_UPDATE_SETTINGS_DELEGATE"
				};
			}

			List<LicenseUpdateLog> newLogs = UpdateAllSettingsSeatsNow.Invoke(settings);
			string error = null;

			if (newLogs.Count == 0)
			{
				error = "No license configured";
			}

			foreach (LicenseUpdateLog log in newLogs)
			{
				if (!string.IsNullOrEmpty(log.LastError))
				{
					error = log.LastError;
					break;
				}
			}

			if (error != null)
			{
				return new UpdateSettingsResponse
				{
					Result = UpdateSettingsResponse.ResultStatus.Error,
					Error = error
				};
			}

			return new UpdateSettingsResponse
			{
				Result = UpdateSettingsResponse.ResultStatus.Success
			};
		}

		private UpdateLicenseResponse UpdateLicenseNow()
		{
			// An unsubscribed event returns an error without setting Result, so Result keeps the
			// response type's default.
			if (UpdateAllLicenseSeatsNow == null)
			{
				return new UpdateLicenseResponse
				{
					Error = "failed to update license, internal server error MISSING_UPDATE_LICENSE_DELEGATE"
				};
			}

			List<LicenseUpdateLog> newLogs = UpdateAllLicenseSeatsNow.Invoke();
			string error = null;

			if (newLogs.Count == 0)
			{
				error = "No license configured";
			}

			// The first seat with an error wins. Example: logs [A with no error, B with LastError
			// "x", C with "y"] give Error "x". An empty list skips this loop and keeps "No license
			// configured".
			foreach (LicenseUpdateLog log in newLogs)
			{
				if (!string.IsNullOrEmpty(log.LastError))
				{
					error = log.LastError;
					break;
				}
			}

			if (error != null)
			{
				return new UpdateLicenseResponse
				{
					Result = UpdateLicenseResponse.ResultStatus.Error,
					Error = error
				};
			}

			// On success, only the first seat's log is returned, even when several seats were
			// updated.
			return new UpdateLicenseResponse
			{
				Result = UpdateLicenseResponse.ResultStatus.Success,
				LicenseUpdateLog = newLogs.FirstOrDefault()
			};
		}

		private RereadLicenseResponse RereadLicenseNow() {
			if (RereadAllLicenseSeatsNow == null)

			{
				return new RereadLicenseResponse
				{
					Error = "failed to reread license, internal server error MISSING_REREAD_LICENSE_DELEGATE"
				};
			}

			var error = this.RereadAllLicenseSeatsNow();

			// A null or empty string from the handler counts as success.
			if (!string.IsNullOrEmpty(error)) {
				return new RereadLicenseResponse {
					Result = RereadLicenseResponse.ResultStatus.Error,
					Error = error
				};
			}

			return new RereadLicenseResponse {
				Result = RereadLicenseResponse.ResultStatus.Success
			};
		}
	}
}
