/* Windows API stand-in (stubs/win32): the Windows types and the helpers that each DLL's file
   (advapi32.c, kernel32.c, psapi.c, user32.c, ...) shares. All of them are linked into one shared
   library, libwin32.so, to which BelveNex.Triggers.Stock.Runtime.dll.config sends the DLL names. */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H
#include <errno.h>
#include <stddef.h>
#include <stdint.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;   /* UTF-16, as CharSet.Unicode marshals strings */
typedef void *HANDLE;
#define TRUE 1
#define FALSE 0
#define EXPORT __attribute__((visibility("default")))

/* Mono keeps errno after an import with SetLastError = true; Marshal.GetLastWin32Error returns it. */
#define SetLastError(code) (errno = (code))
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234

/* UTF-16 text to UTF-8 into out (n bytes, always ended); returns out. */
char *w_to_utf8(const WCHAR *w, char *out, size_t n);
/* UTF-8 text to UTF-16 into out unless out is NULL; returns the WCHARs written, with the ending 0. */
size_t utf8_to_w(const char *s, WCHAR *out);
/* kernel32.c: forgets the exit status kept for an ended child when its pid is given out again. */
void forget_process(DWORD pid);
#endif
