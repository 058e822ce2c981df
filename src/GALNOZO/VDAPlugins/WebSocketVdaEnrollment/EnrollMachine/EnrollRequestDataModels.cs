/*
 * Defines the JSON shapes exchanged with the enrollment service and the enum that records how the
 * machine is joined. Newtonsoft gives the request and error types camelCase names, so MachineSid
 * is sent as machineSid. Their ToString overrides supply the log text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace Obrotro.WebSocketVdaEnrollment
{
    /// <summary>
    /// Chosen in the order AD, then AAD, then neither. A machine is AadJoined only when the AD
    /// check reports that it is not domain joined.
    /// </summary>
    enum MachineType
    {
        AdJoined,
        AadJoined,
        NonDomainJoined
    };

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    class MachineMetadata
    {
        public IList<string> MacAddresses;

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    class EnrollRequestData
    {
        public MachineMetadata MachineMetadata { get; set; }
        public string MachineSid { get; set; }
        public string ServicePublicKey { get; set; }
        public string VdaInstanceId { get; set; }
        public string VdaInstanceName { get; set; }

        public override string ToString()
        {
            // ServicePublicKey is printed as [Redacted]. MachineMetadata appears as the JSON
            // produced by its own ToString.
            return string.Format("MachineMetadata:{0}, MachineSid:{1}, ServicePublicKey:[Redacted], VdaInstanceId:{2}, VdaInstanceName:{3}", MachineMetadata, MachineSid, VdaInstanceId, VdaInstanceName);
        }
    }

    /// <summary>
    /// Read with ReadFromJsonAsync, which uses System.Text.Json and its case-insensitive web
    /// defaults rather than this attribute. A non-empty Error makes the caller treat the reply as a
    /// failure.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    class EnrollResponse
    {
        public string SiteAddress { get; set; }
        public string VirtualSiteId { get; set; }
        public IList<string> ListOfDDCs { get; set; }
        public string Error { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    class ErrorData
    {
        public string ErrorType { get; set; }
        public string ErrorMessage { get; set; }

        public override string ToString()
        {
            return string.Format("ErrorType:{0}, ErrorMessage:{1}", ErrorType, ErrorMessage);
        }
    }
}
