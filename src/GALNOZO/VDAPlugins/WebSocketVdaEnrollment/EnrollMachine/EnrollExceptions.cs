/*
 * Exception types that let callers tell enrollment failures apart by type alone. None adds members
 * of its own. Three accept a message, one of those also keeps a parameterless constructor, and the
 * rest carry only Exception's default message.
 */
using System;

namespace Obrotro.WebSocketVdaEnrollment
{
    class FailedToDetermineMachineADJoinedStatusException : Exception
    {
        public FailedToDetermineMachineADJoinedStatusException(string message) : base(message) { }
    }

    class ADMachineFailedToFindSidException : Exception
    {
    }

    class FailedToDetermineMachineAadJoinedStatusException : Exception
    {
    }

    class AADDeviceIdNullOrEmptyException : Exception
    {
    }

    class AADDeviceIdNotValidGuidException : Exception
    {
    }

    class FailedToGetMacAddressForNonDomainJoinedMachineException : Exception
    {
        public FailedToGetMacAddressForNonDomainJoinedMachineException() { }

        public FailedToGetMacAddressForNonDomainJoinedMachineException(string message) : base(message) { }
    }

    class FailedToGetComputerHostNameException : Exception
    {
    }

    /// <summary>
    /// Thrown by WebSocketRegistryHelper when the WebSocket key cannot be created or opened for
    /// writing.
    /// </summary>
    class VirtualDesktopAgentRegistryKeyFailedToOpenException : Exception
    {
        public VirtualDesktopAgentRegistryKeyFailedToOpenException(string message) : base(message) { }
    }
}
