/* Stand-in for Windows' Netapi32.dll, built into libNetapi32.so beside EnrollMachine.exe.
 * The machine is joined to the domain named in env STUB_DOMAIN when it is set, else to the workgroup WORKGROUP. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum { NetSetupWorkgroupName = 2, NetSetupDomainName = 3 };

int NetGetJoinInformation(const uint16_t *server, uint16_t **name, int *status)
{
    const char *domain = getenv("STUB_DOMAIN");
    const char *joined = domain ? domain : "WORKGROUP";
    size_t length = strlen(joined);
    *name = malloc((length + 1) * sizeof(uint16_t));
    for (size_t i = 0; i <= length; i++)
        (*name)[i] = (unsigned char)joined[i];
    *status = domain ? NetSetupDomainName : NetSetupWorkgroupName;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
