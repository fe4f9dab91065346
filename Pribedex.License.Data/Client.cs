using System;
using System.IO.Pipes;
using Newtonsoft.Json;
using Pribedex.Core;

/*
    This assembly should be used by
    the application that will request an update of the license and given license settings

    Also used to ask for feedback on current license settings
 */

namespace Pribedex.License.Data
{
    /// <summary>
    /// Talks to the local service over a named pipe, one request and one response per connection.
    /// </summary>
    public static class Client
    {
        private const string ServiceName = "PribeDex License Auto Updater Service";

        /// <summary>
        /// One method to rule them all, that will:
        ///
        ///     1. Try to certify a restricted license
        ///     2. Save the new given settings and a license key
        ///     3. Try to update the licence seat.
        /// </summary>
        /// <param name="licenseSettings"> The settings to use when certifying and save if certification is successful </param>
        /// <param name="licenseKey"> The Provided license key </param>
        /// <param name="yesnoFunc"> Called whenever failed to connect due to service not running and </param>
        /// <param name="restartExceptionAction"> Called if restarting the service failed </param>
        /// <param name="timeoutInSeconds"> The timeout used when connecting </param>
        /// <returns></returns>
        public static CertificationResponse CertifyComputer(
            LicenseSettings licenseSettings,
            string licenseKey,
            Func<bool> yesnoFunc,
            Action<Exception> restartExceptionAction,
            int timeoutInSeconds = 1)
        {
            // Only CertificationRequest is set, so the service can tell which action is asked for
            // by which member is not null.
            return SendRequest<CertificationResponse>(new Request
            {
                CertificationRequest = new CertificationRequest
                {
                    LicenseSettings = licenseSettings,
                    LicenseKey = licenseKey
                }
            }, yesnoFunc, restartExceptionAction, timeoutInSeconds);
        }

        /// <summary>
        /// Save the license settings without attempting to certify
        /// Used to from a persistent service change the save settings, since certification is not allowed from service
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="yesnoFunc"></param>
        /// <param name="restartExceptionAction"></param>
        /// <param name="timeoutInSeconds"></param>
        /// <returns></returns>
        public static UpdateSettingsResponse UpdateSettings(
            LicenseSettings settings,
            Func<bool> yesnoFunc,
            Action<Exception> restartExceptionAction,
            int timeoutInSeconds = 1)
        {
            return SendRequest<UpdateSettingsResponse>(new Request
            {
                UpdateSettingsRequest = new UpdateSettingsRequest
                {
                    NewSettings = settings
                }
            }, yesnoFunc, restartExceptionAction, timeoutInSeconds);
        }

        /// <summary>
        /// Get settings and the update log to decide if a call to check the update date is needed
        /// </summary>
        /// <param name="yesnoFunc"></param>
        /// <param name="restartExceptionAction"></param>
        /// <param name="timeoutInSeconds"></param>
        /// <returns></returns>
        public static LicenseSeatResponse GetLicenseSeat(Func<bool> yesnoFunc,
            Action<Exception> restartExceptionAction,
            int timeoutInSeconds = 1)
        {
            return SendRequest<LicenseSeatResponse>(new Request
            {
                LicenseSeatRequest = new LicenseSeatRequest()
            }, yesnoFunc, restartExceptionAction, timeoutInSeconds);
        }


        /// <summary>
        /// Request an immediate attempt to update the license seats. Every since start of the service its been
        /// testing / updating the license seats on its own (with an interval) but this updates immediately
        /// </summary>
        /// <param name="yesnoFunc"></param>
        /// <param name="restartExceptionAction"></param>
        /// <param name="timeOutInSeconds"></param>
        /// <returns></returns>
        public static UpdateLicenseResponse UpdateLicenseSeatsNow(
            Func<bool> yesnoFunc,
            Action<Exception> restartExceptionAction,
            int timeOutInSeconds = 1)
        {
            return SendRequest<UpdateLicenseResponse>(new Request
            {
                UpdateLicenseNow = true
            }, yesnoFunc, restartExceptionAction, timeOutInSeconds);
        }

        /// <summary>
        ///   Restart Flexera client with usage tracker to re-read usage tracker options
        /// </summary>
        /// <param name="yesnoFunc"></param>
        /// <param name="restartExceptionAction"></param>
        /// <param name="timeOutInSeconds"></param>
        /// <returns></returns>
        public static RereadLicenseResponse RereadLicenseSeatsNow(
            Func<bool> yesnoFunc,
            Action<Exception> restartExceptionAction,
            int timeOutInSeconds = 1)
        {
            return SendRequest<RereadLicenseResponse>(new Request
            {
                RereadLicenseNow = true
            }, yesnoFunc, restartExceptionAction, timeOutInSeconds);
        }


        /// <summary>
        /// Opens a fresh pipe per call, sends indented JSON and picks the first non-null member of
        /// the reply. If that member is not of type T, the cast gives null instead of throwing.
        /// </summary>
        private static T SendRequest<T>(Request request,
            Func<bool> yesnoFunc,
            Action<Exception> restartExceptionAction,
            int timeoutInSeconds = 1)
            where T : class
        {
            NamedPipeClientStream pipeClient;

            try
            {
                // The pipe name must match the one the service listens on, on the local machine
                // ".".
                pipeClient = new NamedPipeClientStream(".", "pribedex_autoupdater_communication_service",
                    PipeDirection.InOut, PipeOptions.None);
            }
            catch (Exception e)
            {
                throw new RequestException($"failed to connect to service: \"{e.Message}\"");
            }

            // The pipe is disposed even when connecting or reading throws.
            using (pipeClient)
            {
                // This can throw exceptions, catch and handle gracefully if you want to handle them nicely
                ConnectPipeClient(pipeClient, timeoutInSeconds, yesnoFunc, restartExceptionAction);

                var ss = new StreamString(pipeClient);

                try
                {
                    // Send jsonRequest
                    ss.WriteString(Newtonsoft.Json.JsonConvert.SerializeObject(request, Formatting.Indented));
                    var s = ss.ReadString();

                    // A null string means no reply was read, so the failure is reported here and
                    // not by the deserializer.
                    if (s == null)
                    {
                        throw new Exception("response is null");
                    }

                    var response = Serializer.Deserialize<Response>(s);

                    // A service-side error wins over any payload in the same reply.
                    if (response.ErrorResponse != null)
                    {
                        throw new Exception(response.ErrorResponse);
                    }

                    // The order of these checks decides which member is returned when more than
                    // one is set.
                    if (response.CertificationResponse != null)
                    {
                        return response.CertificationResponse as T;
                    }

                    if (response.UpdateSettingsResponse != null)
                    {
                        return response.UpdateSettingsResponse as T;
                    }

                    if (response.LicenseSeatResponse != null)
                    {
                        return response.LicenseSeatResponse as T;
                    }

                    if (response.UpdateLicenseResponse != null)
                    {
                        return response.UpdateLicenseResponse as T;
                    }

                    if (response.RereadLicenseResponse != null)
                    {
                        return response.RereadLicenseResponse as T;
                    }

                    throw new Exception("unrecognized response");
                }
                catch (Exception e)
                {
                    // Every failure inside this block ends up as a RequestException, including the
                    // error text sent by the service.
                    throw new RequestException($"failed to deserialize response: \"{e.Message}\"");
                }
            }
        }

        /// <summary>
        /// On a timeout, the caller is asked once whether to restart the service. The second
        /// connect is not retried again and its timeout propagates.
        /// </summary>
        private static void ConnectPipeClient(
            NamedPipeClientStream pipeClient,
            int timeoutInSeconds,
            Func<bool> yesnoFunc,
            Action<Exception> restartExceptionAction)
        {
            try
            {
                SubConnectPipeClient(pipeClient, timeoutInSeconds);
            }
            catch (TimeoutRequestException)
            {
                if (yesnoFunc())
                {
                    // service is probably not running, yesnoFunc has decided the user wants to run it, try to start it and connect again

                    try
                    {
                        Core.Service.RestartService(ServiceName);
                    }
                    catch (Exception e)
                    {
                        // A failed restart is only reported, and the second connect still runs and
                        // will likely time out.
                        restartExceptionAction(e);
                    }

                    SubConnectPipeClient(pipeClient, timeoutInSeconds);
                }
                else
                {
                    // Rethrows the original TimeoutRequestException when the user declines the
                    // restart.
                    throw;
                }
            }
        }

        private static void SubConnectPipeClient(NamedPipeClientStream pipeClient, int timeoutInSeconds)
        {
            try
            {
                // Connect takes milliseconds, so 1 second becomes 1000. A very large value of
                // seconds overflows int.
                pipeClient.Connect(timeoutInSeconds * 1000);
            }
            catch (TimeoutException)
            {
                throw new TimeoutRequestException(
                    $"Failed to connect to the license update service, timed out after {timeoutInSeconds} seconds.\nPlease make sure \"{ServiceName}\" is started.");
            }
            catch (UnauthorizedAccessException)
            {
                // The user is named on a line of its own, as in the timeout message.
                var message = $"Current user is {Environment.UserName} == {Environment.UserDomainName}";
                throw new RequestException("Unable to access the named pipe. Is the service running and do you have the required user rights?\n"
                                           + message);
            }
        }

        // Exception classes.
        // The GUI works in a way to catch RequestExceptions and TimeoutRequestExceptions.
        // A "normal" exception will appear from deeper parts of the GUI and be shown to the user, hidden from the service.
        // These exceptions are keept in the case room for changing logics.

        /// <summary>
        /// Indicates that the service is probably not running, can also be a exception unrelated to the service from the service
        /// </summary>
        public class RequestException : Exception
        {
            public RequestException(string message) : base(message)
            {
            }

            public RequestException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        /// <summary>
        /// Indicates that the service is probably not running
        /// </summary>
        public class TimeoutRequestException : RequestException
        {
            public TimeoutRequestException(string message) : base(message)
            {
            }
        }
    }
}
