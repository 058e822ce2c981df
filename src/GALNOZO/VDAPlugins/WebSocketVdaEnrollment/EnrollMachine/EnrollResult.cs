namespace Obrotro.WebSocketVdaEnrollment
{
    /// <summary>
    /// The result of the enrollment tool; its value is the process exit code.
    /// </summary>
    public enum EnrollResult
    {
        Success = 0,
        /// <summary>
        /// Values follow declaration order from 0, so inserting or reordering members changes the
        /// exit codes the tests compare.
        /// </summary>
        InvalidArgument,
        BrokerAgentNotFound,
        TokenInvalid,
        TokenMissingRequiredClaims,
        EnrollResponseMissingRequiredFields,
        TimedOut,
        FailedToDetermineMachineADJoinedStatus,
        ADMachineFailedToFindSid,
        FailedToDetermineMachineAadJoinedStatus,
        AadMachineFailedToFindDeviceId,
        AadDeviceIdNotValid,
        NoValidMacAddress,
        FailedToGetComputerHostNameForVdaInstanceName,
        EnrollRequestFailed,
        VirtualDesktopAgentRegistryKeyFailedToOpen,
        InternalError,
        NotAdministrator
    }
}
