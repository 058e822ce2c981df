/*
 * Holds the values that ExecuteAsync fills step by step and passes to the registry writer: the key
 * pair and customer id, the machine-derived ids, then the returned site values.
 */
using Obrotro.CloudServices.Security.Cryptography;

namespace Obrotro.WebSocketVdaEnrollment
{
    class WebSocketSettings
    {
        public string CustomerId { get; set; }

        public KeyPair KeyPair { get; set; }

        public string SiteAddress { get; set; }

        public bool UseDomainJoinedMode { get; set; }

        public string VdaHostId { get; set; }

        public string VirtualSid { get; set; }

        public string VirtualSiteId { get; set; }
    }
}
