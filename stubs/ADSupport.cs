// Stand-in for the maker's library Obrotro.Cds.ADSupport, which asks the domain controller:
// this computer's SID is env STUB_COMPUTER_SID; when it is unset the lookup fails.
using System;
using System.Security.Principal;

namespace Obrotro.Cds.ADSupport
{
    public interface IADSupportProvider : IDisposable
    {
        SecurityIdentifier FindThisComputerSid();
    }

    public static class ADSupport
    {
        public static IADSupportProvider CreateProvider()
        {
            return new EnvironmentADSupportProvider();
        }

        private class EnvironmentADSupportProvider : IADSupportProvider
        {
            public SecurityIdentifier FindThisComputerSid()
            {
                return new SecurityIdentifier(Environment.GetEnvironmentVariable("STUB_COMPUTER_SID"));
            }

            public void Dispose()
            {
            }
        }
    }
}
