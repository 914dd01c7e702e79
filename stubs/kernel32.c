/* Stand-in for kernel32.dll's GetFirmwareType, the one kernel32 function the engine calls, for
   running the tool under Mono on Linux (see README). Built into libkernel32.so and loaded with
   LD_PRELOAD: the firmware is UEFI (2) where /sys/firmware/efi exists, legacy BIOS (1) otherwise. */
#include <unistd.h>

int GetFirmwareType(unsigned int *firmwareType)
{
    *firmwareType = access("/sys/firmware/efi", F_OK) == 0 ? 2 : 1;
    return 1;
}
