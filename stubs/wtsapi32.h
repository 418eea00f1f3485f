/* Stand-in for the Windows SDK's wtsapi32.h on Linux: the one call RdaSessionManagerWin32.c makes. */
#include <windows.h>

BOOL WTSQueryUserToken(ULONG SessionId, PHANDLE phToken);
