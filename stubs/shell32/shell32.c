/*
 * Stand-in for shell32.dll under Mono on Linux (libshell32.so): SHAppBarMessage only
 * (Miscellaneous/SystemColorHelper.cs). There is no taskbar here, so no message is handled and
 * the call returns 0, leaving the caller's APPBARDATA as it was.
 */
#include <stdint.h>

intptr_t SHAppBarMessage(int dwMessage, void *pData)
{
    (void)dwMessage;
    (void)pData;
    return 0;
}
