/*
 * Runs one machine enrollment from start to finish and ends the process with an EnrollResult exit
 * code. ExecuteAsync reads the token through EnrollmentTokenReader, checks that the broker agent
 * service exists, and validates the token locally. It then generates a key pair, reads the
 * customer id and API URIs from the token claims, and classifies the machine as AD joined, AAD
 * joined or neither to derive its ids. Next it posts the request to the first URI with retries,
 * writes the returned site data to the registry and restarts the broker agent. The instance fields
 * carry state between these steps, and every path finishes through Exit.
 */
using System;
using Obrotro.CloudServices.Security.Cryptography;
using Obrotro.WebSocketVdaEnrollmentCommon;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace Obrotro.WebSocketVdaEnrollment
{
    using Newtonsoft.Json;
    using Polly;
    using Polly.Extensions.Http;
    using System.Net;
    using Obrotro.Cds.BrokerAgentUtilities;
    using System.Net.Http.Json;
    using Obrotro.Cds.ADSupport;

    internal class EnrollWithToken
    {
        /// <summary>
        /// Claim whose values are the enrollment API URIs. Only the first one is posted to.
        /// </summary>
        private const string EnrollmentApiClaimType = "enrollment_apis";
        /// <summary>
        /// Claim whose first value becomes CustomerId and is sent in the Obrotro-CustomerId header.
        /// </summary>
        private const string CustomerIdClaimType = "customer_id";

        private const string LogPathParamName = "log";

        // Token read from -websocket_token_string:<token> parameter
        private const string EnrollmentTokenStringParamName = "websocket_token_string";

        // Token read from the file given by -websocket_token_file:<token-file-path> parameter
        private const string EnrollmentTokenFileParamName = "websocket_token_file";

        // Token read from stdin
        private const string EnrollmentTokenStdinParamName = "websocket_token_stdin";

        // Token source for internal use
        private const string EnrollmentTokenRegistryParamName = "websocket_token_internal";

        /// <summary>
        /// These objects are filled step by step in ExecuteAsync. The request headers read the
        /// token and CustomerId from them, so ParseArgs and the claim lookup must run before any
        /// HTTP call.
        /// </summary>
        private readonly EnrollParams _enrollParams = new EnrollParams();
        private readonly MachineIdentityInfo _machineIdentityInfo = new MachineIdentityInfo();
        private readonly WebSocketSettings _webSocketSettings = new WebSocketSettings();
        private readonly MachineMetadata _machineMetadata = new MachineMetadata();

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private const string VdaInstanceNamePartSeparator = "-";

        /// <summary>
        /// Cached for the life of the process. The first read enumerates the adapters, and later
        /// reads from the metadata and the identity computation reuse that same list, even when it
        /// is empty.
        /// </summary>
        private static IList<string> _macAddresses;
        internal static IList<string> MacAddresses
        {
            get
            {
                if (_macAddresses == null)
                {
                    _macAddresses = EnrollUtils.GetMacAddresses();
                }
                return _macAddresses;
            }
        }

#region Top-level error handling and app exit

        internal async Task ExecuteAsync(string[] args)
        {
            // Parse token and other arguments, validate token
            try
            {
                ParseArgs(args);
                Logger.Info("Arguments parsed.");
            }
            catch (ArgumentException ex)
            {
                Logger.Error("Error parsing arguments to the application: " + ex.Message);
                // Exit calls Environment.Exit, so the process ends here and none of the later
                // steps run. The same holds for every Exit call below.
                Exit(EnrollResult.InvalidArgument);
            }

            // verify BrokerAgent is installed
            if (!BrokerAgentHelper.IsBrokerAgentInstalled())
            {
                Logger.Error("Obrotro BrokerAgent not found - Please ensure that the BrokerAgent service is installed and running");
                Exit(EnrollResult.BrokerAgentNotFound);
            }

            // Validate token locally
            var validationResult = TokenLocalValidator.ValidateToken(_enrollParams.EnrollmentToken);
            if (validationResult != TokenValidationCode.Valid)
            {
                Logger.Error($"Error validating token: {validationResult}.");
                Exit(EnrollResult.TokenInvalid, validationResult.ToString());
            }

            try
            {
                Logger.Info("Generating KeyPair...");
                _webSocketSettings.KeyPair = CryptoServiceProvider.GenerateKeyPair();

                _webSocketSettings.CustomerId = TokenParser.GetFirstClaimFromTokenWithType(_enrollParams.EnrollmentToken, CustomerIdClaimType);
                if (string.IsNullOrEmpty(_webSocketSettings.CustomerId))
                {
                    Logger.Error("Error: Token missing required claims for CustomerId.");
                    Exit(EnrollResult.TokenMissingRequiredClaims, "CustomerId");
                }

                var apiUris = TokenParser.GetClaimsFromTokenWithType(_enrollParams.EnrollmentToken, EnrollmentApiClaimType);
                if (apiUris == null || !apiUris.Any())
                {
                    Logger.Error("Error: Token missing required claims for Uri.");
                    Exit(EnrollResult.TokenMissingRequiredClaims, "uris");
                }

                // This reads MacAddresses for every machine type. An adapter enumeration failure
                // therefore ends enrollment with NoValidMacAddress even on an AD-joined machine.
                ComputeMachineMetadata(_machineMetadata);
                // Must run before the request is built, because MachineSid and GetVdaInstanceName
                // read the MachineId and VirtualSid set here.
                ComputeVdaInstanceIdAndDomainJoinInfo(_webSocketSettings, _machineIdentityInfo, MacAddresses);
                // AD machines send their real SID as MachineSid; other machines send the virtual
                // SID derived from their Guid. VdaInstanceName is the DNS host name, a hyphen,
                // then MachineId.
                var enrollRequestData = new EnrollRequestData
                {
                    MachineMetadata = _machineMetadata,
                    MachineSid = _machineIdentityInfo.MachineType == MachineType.AdJoined ? _machineIdentityInfo.MachineId : _webSocketSettings.VirtualSid,
                    VdaInstanceName = GetVdaInstanceName(),
                    ServicePublicKey = _webSocketSettings.KeyPair.PublicKey,
                    VdaInstanceId = _webSocketSettings.VdaHostId,
                };

                var responseContent = await EnrollWebSocketVdaAsync(apiUris, enrollRequestData);
                Logger.Info("Websocket vda enrollment successful");
                _webSocketSettings.SiteAddress = responseContent.SiteAddress;
                _webSocketSettings.VirtualSiteId = responseContent.VirtualSiteId;
                // Only VirtualSiteId is required here. SiteAddress is copied without any check.
                if (string.IsNullOrEmpty(_webSocketSettings.VirtualSiteId))
                {
                    Logger.Error("Error: response missing required fields VirtualSiteId.");
                    Exit(EnrollResult.EnrollResponseMissingRequiredFields, "VirtualSiteId");
                }

                var webSocketRegistryHelper = new WebSocketRegistryHelper();
                // The key must be opened for writing before the two Save calls.
                webSocketRegistryHelper.InitializeWebSocketRegistryKeyForWriting();
                webSocketRegistryHelper.SaveWebSocketKeyInfo(_machineIdentityInfo, _webSocketSettings);
                webSocketRegistryHelper.SaveListOfDDCs(responseContent.ListOfDDCs);

                // The restart happens only after all registry writes succeed, and any earlier
                // failure leaves the service untouched. A restart failure is rethrown into the
                // catch below and ends as InternalError.
                BrokerAgentHelper.RestartBrokerAgent();
            }
            catch (Exception ex)
            {
                (EnrollResult Result, string Message) exceptionInfo = ex switch
                {
                    ArgumentException _ => (EnrollResult.InvalidArgument, $"Error validating arguments during enrollment. {ex}"),
                    TaskCanceledException _ => (EnrollResult.TimedOut, "Application timed out waiting for a response: " + ex.Message),
                    FailedToDetermineMachineADJoinedStatusException _ => (EnrollResult.FailedToDetermineMachineADJoinedStatus, "Error: Failed to determine machine AD joined status. " + ex.Message),
                    ADMachineFailedToFindSidException _ => (EnrollResult.ADMachineFailedToFindSid, "Error: AD machine failed to find sid. " + ex.Message),
                    FailedToDetermineMachineAadJoinedStatusException _ => (EnrollResult.FailedToDetermineMachineAadJoinedStatus, "Error: Failed to determine machine AAD joined status. " + ex.Message),
                    AADDeviceIdNullOrEmptyException _ => (EnrollResult.AadMachineFailedToFindDeviceId, "Error: AAD device id null or empty."),
                    AADDeviceIdNotValidGuidException _ => (EnrollResult.AadDeviceIdNotValid, "AAD device id is not valid."),
                    FailedToGetMacAddressForNonDomainJoinedMachineException _ => (EnrollResult.NoValidMacAddress, "Failed to find valid macaddress, to compute Vda host id for non-domain-joined machine."),
                    FailedToGetComputerHostNameException _ => (EnrollResult.FailedToGetComputerHostNameForVdaInstanceName, "Failed to get computer host name for VdaInstanceName."),
                    AuthenticationException _ => (EnrollResult.TokenInvalid, $"Error: {ex}"),
                    HttpRequestException _ => (EnrollResult.EnrollRequestFailed, "Error: " + ex.Message),
                    VirtualDesktopAgentRegistryKeyFailedToOpenException _ => (EnrollResult.VirtualDesktopAgentRegistryKeyFailedToOpen, ex.Message),
                    _ => (EnrollResult.InternalError, $"Exception: {ex}"),
                };
                // The switch arms are tested top to bottom and the first type match wins.
                // ArgumentException also matches its subclasses and covers the 400 mapping.
                // TaskCanceledException covers the HttpClient timeout. InvalidOperationException
                // from a bad response body falls through to InternalError. The log gets the full
                // message, while stderr gets only ex.Message.
                Logger.Error(exceptionInfo.Message);
                Exit(exceptionInfo.Result, ex.Message);
            }

            // Reached only when no earlier step called Exit. It writes Success:Success to stderr.
            Exit(EnrollResult.Success, "Success");
        }

#endregion

        private static void ComputeMachineMetadata(MachineMetadata metadata)
        {
            // Add MAC addresses
            metadata.MacAddresses = MacAddresses;
        }

        /// <summary>
        /// Use to generate VDA guid by mac address for non domain joined machines.
        /// The first mac address is used to get the guid.
        /// </summary>
        /// <param name="macAddresses"></param>
        /// <returns></returns>
        private Guid GetVdaGuidForNonDomainJoinedMachine(IList<string> macAddresses)
        {
            // An empty list gives null, and an adapter without an address gives an empty string.
            // Both throw and end as NoValidMacAddress.
            var macAddress = macAddresses.FirstOrDefault();
            if (string.IsNullOrEmpty(macAddress))
            {
                throw new FailedToGetMacAddressForNonDomainJoinedMachineException();
            }
            return EnrollUtils.GuidFromString(macAddress);
        }

        /// <summary>
        /// Compute Vda InstanceId and domain joined info
        /// machine domain joined to AD: use machine sid as identity, VdaHostId is the empty GUID joined with the machine sid
        /// machine domain joined to AAD: use device id as identity, and compute the virtual sid from the device id
        /// machine not joined to AD or AAD: get guid by mac address as identity, and compute the virtual sid from that guid
        /// </summary>
        /// <param name="websocketSettings"></param>
        /// <param name="machineIdentityInfo"></param>
        /// <param name="macAddresses"></param>
        private void ComputeVdaInstanceIdAndDomainJoinInfo(WebSocketSettings websocketSettings, MachineIdentityInfo machineIdentityInfo, IList<string> macAddresses)
        {
            Logger.Debug("Compute Vda InstanceId and domain joined info.");

            // AD is checked first, so a machine that reports an AD domain join takes this branch
            // even if it is also AAD joined.
            if (EnrollUtils.IsMachineADJoined())
            {
                // CreateProvider is outside the try, so its failure is not converted to
                // ADMachineFailedToFindSidException and ends as InternalError.
                using (IADSupportProvider provider = ADSupport.CreateProvider())
                {
                    try
                    {
                        machineIdentityInfo.MachineType = MachineType.AdJoined;
                        machineIdentityInfo.MachineId = provider.FindThisComputerSid().ToString();
                        websocketSettings.UseDomainJoinedMode = true;
                        // For example, a SID of S-1-5-21-1-2-3-1000 gives
                        // 00000000-0000-0000-0000-000000000000-S-1-5-21-1-2-3-1000.
                        websocketSettings.VdaHostId = Guid.Empty.ToString() + VdaInstanceNamePartSeparator + machineIdentityInfo.MachineId;
                    }
                    catch (Exception exception)
                    {
                        Logger.Info($"AD computer: failed to find this computer sid. Exception: {exception}.");
                        throw new ADMachineFailedToFindSidException();
                    }
                }
            }
            else if (EnrollUtils.IsMachineAadJoined(out string azureDeviceId))
            {
                machineIdentityInfo.MachineType = MachineType.AadJoined;
                machineIdentityInfo.MachineId = azureDeviceId;

                // The device id must parse as a Guid because the virtual SID is built from the
                // Guid value. Otherwise enrollment ends with AadDeviceIdNotValid.
                if (!Guid.TryParse(azureDeviceId, out Guid deviceIdGuid))
                {
                    throw new AADDeviceIdNotValidGuidException();
                }

                // Here VdaHostId is the device id string itself with no prefix, and
                // UseDomainJoinedMode stays at its default of false.
                websocketSettings.VdaHostId = machineIdentityInfo.MachineId;
                websocketSettings.VirtualSid = ComputerAccountVirtualSid.ToSid(deviceIdGuid);
            }
            else
            {
                machineIdentityInfo.MachineType = MachineType.NonDomainJoined;
                var deviceIdGuid = GetVdaGuidForNonDomainJoinedMachine(macAddresses);

                machineIdentityInfo.MachineId = deviceIdGuid.ToString();
                // The MAC-derived Guid serves as MachineId and VdaHostId, and it is also the
                // source of the virtual SID.
                websocketSettings.VdaHostId = machineIdentityInfo.MachineId;
                websocketSettings.VirtualSid = ComputerAccountVirtualSid.ToSid(deviceIdGuid);
            }

            Logger.Debug($"Machine type:{machineIdentityInfo.MachineType}, identity:{machineIdentityInfo.MachineId}, UseDomainJoinedMode:{websocketSettings.UseDomainJoinedMode}, VdaHostId:{websocketSettings.VdaHostId}, VirtualSid:{websocketSettings.VirtualSid} ");
        }

        private string GetVdaInstanceName()
        {
            // Depends on MachineId, so it must run after ComputeVdaInstanceIdAndDomainJoinInfo.
            // For AD machines the name ends with the SID, and a DNS failure throws
            // FailedToGetComputerHostNameException.
            return EnrollUtils.ComputerDnsName() + VdaInstanceNamePartSeparator + _machineIdentityInfo.MachineId;
        }

        internal static void Exit(EnrollResult enrollResult, string errorMessage = null)
        {
            Logger.Info($"Exiting the enrollment tool with result {enrollResult}");
            // Writes Result:message to stderr, for example TokenInvalid followed by the validation
            // code. The process exit code is the enum's integer value.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Console.Error.WriteLine(enrollResult + ":" + errorMessage);
            }

            Environment.Exit((int)enrollResult);
        }

        private async Task<EnrollResponse> EnrollWebSocketVdaAsync(IEnumerable<string> uris, EnrollRequestData enrollRequestData)
        {
            Logger.Debug($"Request data: {enrollRequestData}");

            // Serialized with Newtonsoft so that the camelCase attributes on the data classes
            // apply.
            var jsonString = JsonConvert.SerializeObject(enrollRequestData);

            // Only the first URI from the claim is used.
            return await SendHttpRequestAsync(HttpMethod.Post, uris.First(), jsonString);
        }

        private async Task<EnrollResponse> SendHttpRequestAsync(HttpMethod method, string host, string jsonString)
        {
            using (HttpClient client = new HttpClient())
            {
                // The scheme is forced to https whatever the claim contains. UriBuilder reads a
                // value without a scheme as a host with the http default, which this then
                // replaces.
                UriBuilder builder = new UriBuilder(host)
                {
                    Scheme = Uri.UriSchemeHttps
                };
                // This message is never sent itself. It only supplies the method and URI to each
                // attempt and to the retry log.
                using (HttpRequestMessage request = new HttpRequestMessage(method, builder.Uri))
                {
                    Logger.Debug("Creating retry policy.");

                    // Retries on 5xx, 408 and HttpRequestException up to three times, waiting
                    // 5^n/5 seconds: 1 s, 5 s, then 25 s, for at most four attempts. If the last
                    // attempt still returns a failing status, that response comes back and is
                    // handled below.
                    var httpRetryPolicy = HttpPolicyExtensions
                        .HandleTransientHttpError()
                        .Or<HttpRequestException>()
                        .WaitAndRetryAsync(
                            3,
                            retryAttempt => TimeSpan.FromSeconds(Math.Pow(5, retryAttempt) / 5),
                            (result, delay, retryCount, context) =>
                            {
                                Logger.Info(
                                $"Making request to {request.RequestUri}, Retry Attempt {retryCount} , Response :{{0}} , WaitTime : {delay.ToString()}",
                                result.Result != null ? result.Result.StatusCode : (object)result.Exception.Message);

                            });

                    Logger.Debug("GetResponseFromRequestAsync: Invoking Request with retry policy");
                    // Each attempt builds a new HttpRequestMessage because HttpClient will not
                    // send the same message twice. The content and a fresh TransactionId are
                    // created per attempt, and the TransactionId is logged for correlation.
                    var response = await httpRetryPolicy.ExecuteAsync(
                                              () => {
                                                  var newRequest = new HttpRequestMessage
                                                  {
                                                      Method = request.Method,
                                                      RequestUri = request.RequestUri,
                                                      Content = new StringContent(jsonString, Encoding.UTF8, "application/json"),
                                                  };
                                                  var transactionId = Guid.NewGuid().ToString();
                                                  newRequest.Headers.Add("Authorization", "EnrollmentToken " + _enrollParams.EnrollmentToken);
                                                  newRequest.Headers.Add("Accept", "application/json");
                                                  newRequest.Headers.Add("Accept-Encoding", "gzip");
                                                  newRequest.Headers.Add("Obrotro-CustomerId", _webSocketSettings.CustomerId);
                                                  newRequest.Headers.Add("Obrotro-TransactionId", transactionId);
                                                  Logger.Info("TransactionId : " + newRequest.Headers.GetValues("Obrotro-TransactionId").First() + ".");
                                                  return client.SendAsync(newRequest);
                                              }
                                          );

                    Logger.Debug($"Enroll machine async - received response status {response.StatusCode} : reason {response.ReasonPhrase}");

                    // A 400 becomes ArgumentException and a 401 becomes AuthenticationException,
                    // so ExecuteAsync maps them to InvalidArgument and TokenInvalid. Every other
                    // failing status becomes HttpRequestException and EnrollRequestFailed.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errorMessage = await GetErrorMessageFromResponseAsync(response);
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.BadRequest:
                                throw new ArgumentException(errorMessage);
                            case HttpStatusCode.Unauthorized:
                                throw new AuthenticationException(errorMessage);
                            default:
                                throw new HttpRequestException(errorMessage);
                        }
                    }

                    var responseContent = await response.Content.ReadFromJsonAsync<EnrollResponse>();
                    // A null body or a non-empty Error field counts as failure even when the
                    // status was successful.
                    if (responseContent == null || !string.IsNullOrEmpty(responseContent.Error))
                    {
                        Logger.Error("EnrollResponse error: " + responseContent?.Error + ".");
                        throw new InvalidOperationException("An error occurred while retrieving enroll response, or error in response.");
                    }
                    return responseContent;
                }
            }
        }

        private static async Task<string> GetErrorMessageFromResponseAsync(HttpResponseMessage response)
        {
            string message = $"Enroll machine failed. StatusCode: {response.StatusCode}. ";
            try
            {
                // If the body is not ErrorData JSON, or is JSON null so content is null, the catch
                // falls back to appending the raw body text to the status prefix.
                var content = await response.Content.ReadFromJsonAsync<ErrorData>();
                Logger.Debug($"Enroll machine failed. {content}");
                return message + "ErrorType:" + content.ErrorType + ", ErrorMessage:" + content.ErrorMessage;
            }
            catch (Exception ex)
            {
                Logger.Error("Error parsing ErrorData: " + ex.Message + ".");
                string content = await response.Content.ReadAsStringAsync();
                return message + content;
            }
        }

        private void ParseArgs(string[] args)
        {
            foreach (var arg in args)
            {
                var formattedArg = arg.ToLowerInvariant();
                if (formattedArg == null)
                {
                    continue;
                }

                // Help prints the usage text and exits with code 0 before any token is read.
                if (formattedArg.Equals("-help", StringComparison.OrdinalIgnoreCase)
                    || formattedArg.Equals("-h", StringComparison.OrdinalIgnoreCase)
                    || formattedArg.Equals("-?", StringComparison.OrdinalIgnoreCase)
                    || formattedArg.Equals("/?", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("\nUsage: EnrollMachine.exe [-websocket_token_stdin | -websocket_token_file:<token-file-path> | -websocket_token_string:<token>]");

                    Console.WriteLine($"EnrollmentToken is the token that enrolls a machine to a catalog.");
                    Console.WriteLine($"Token value sources:");
                    Console.WriteLine($"-websocket_token_stdin - the token is read from the standard input");
                    Console.WriteLine($"-websocket_token_file:<token-file-path> - the token is read from the specified file. Note: The containing folder and token file must not allow access to Everyone or Authenticated Users");
                    Console.WriteLine($"-websocket_token_string:<token> - the token is read directly from the command line parameter value. Note: do not use this option if possible, or use it only in an environment where security is not of a concern");
                    Console.WriteLine($"\nWhen no token sources are specified, STDIN is used as the source to read the token value.");
                    Console.WriteLine("Only one token source can be specified.");
                    Environment.Exit(0);
                }
                else if (formattedArg.StartsWith($"-{LogPathParamName}:", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes effect from this point in the loop. Messages logged earlier, including
                    // the one inside ConfigureLogPath, use the previous configuration.
                    ConfigureLogPath(EnrollUtils.GetArgumentParameter(formattedArg));
                }
            }

            // Runs after the loop, so a help flag anywhere in args ends the process before a token
            // source is read.
            _enrollParams.EnrollmentToken =
                EnrollmentTokenReader.ReadFromCommandLine(args, EnrollmentTokenStringParamName, EnrollmentTokenFileParamName, EnrollmentTokenStdinParamName, EnrollmentTokenRegistryParamName);
        }

        private static void ConfigureLogPath(string logPath)
        {
            Logger.Info($"ConfigureLogPath to: {logPath}.");

            // Replaces the whole NLog configuration. The file target receives Debug to Fatal, and
            // the console receives Info to Fatal.
            NLog.Config.LoggingConfiguration logConfig = new NLog.Config.LoggingConfiguration();
            NLog.Targets.Target logFileTarget = new NLog.Targets.FileTarget("logfile")
            {
                FileName = logPath,
            };
            NLog.Targets.Target logConsoleTarget = new NLog.Targets.ConsoleTarget("logconsole");
            logConfig.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logFileTarget);
            logConfig.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, logConsoleTarget);

            NLog.LogManager.Configuration = logConfig;
        }
    }
}
