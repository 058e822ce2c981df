/*
 * Join kind plus its id: a SID, an Azure device id or a MAC-derived Guid.
 */
namespace Obrotro.WebSocketVdaEnrollment
{
    class MachineIdentityInfo
    {
        public MachineType MachineType { get; set; }

        public string MachineId { get; set; }
    }
}
