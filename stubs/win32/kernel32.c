/* Windows API stand-in for kernel32.dll: threads and named kernel objects. */
#include <unistd.h>
#include <sys/syscall.h>
#include "win32.h"

/* The thread's Linux id, the one user32's thread message queues go by. */
EXPORT DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

/* No Windows program runs here to make a named mutex: none is found. */
EXPORT HANDLE OpenMutexW(DWORD access, BOOL inherit, const WCHAR *name)
{
    SetLastError(2);   /* ERROR_FILE_NOT_FOUND */
    return NULL;
}
