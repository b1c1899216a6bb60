/* Windows API stand-in for kernel32.dll: the functions that the library imports from it. */
#include <pwd.h>
#include "win32.h"

/* The handles given out here are LogonUser's tokens, an account's uid: one is valid while the
   account exists, and closing it frees nothing. */
EXPORT BOOL CloseHandle(HANDLE handle)
{
    if (getpwuid((uid_t)(uintptr_t)handle)) return TRUE;
    SetLastError(ERROR_INVALID_HANDLE);
    return FALSE;
}
