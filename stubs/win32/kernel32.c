/* Windows API stand-in for kernel32.dll: process handles and image names, answered from /proc, threads
   and named kernel objects, and CloseHandle for the handles given out here. */
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>
#include <sys/syscall.h>
#include "win32.h"

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87

/* The process's id; NULL when /proc has no such process. */
EXPORT HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    char dir[32]; struct stat st;
    snprintf(dir, sizeof dir, "/proc/%u", pid);
    if (!pid || stat(dir, &st)) { SetLastError(ERROR_INVALID_PARAMETER); return NULL; }
    return (HANDLE)(uintptr_t)pid;
}

/* The image path, /proc/<pid>/exe's target, into name (*size WCHARs); *size: those written without the 0. */
EXPORT BOOL QueryFullProcessImageNameW(HANDLE process, DWORD flags, WCHAR *name, DWORD *size)
{
    char link[32], path[4096];
    snprintf(link, sizeof link, "/proc/%u/exe", (DWORD)(uintptr_t)process);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) { SetLastError(ERROR_ACCESS_DENIED); return FALSE; }
    path[n] = 0;
    size_t len = utf8_to_w(path, NULL);
    if (len > *size) { SetLastError(ERROR_INSUFFICIENT_BUFFER); return FALSE; }
    *size = (DWORD)utf8_to_w(path, name) - 1;
    return TRUE;
}

/* Handles given out here hold nothing: a process handle is its pid, a LogonUser token its account's
   uid (0 for root), so any handle closes. */
EXPORT BOOL CloseHandle(HANDLE h) { return TRUE; }

/* The thread's Linux id, the one user32's thread message queues go by. */
EXPORT DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }

/* No Windows program runs here to make a named mutex: none is found. */
EXPORT HANDLE OpenMutexW(DWORD access, BOOL inherit, const WCHAR *name)
{
    SetLastError(2);   /* ERROR_FILE_NOT_FOUND */
    return NULL;
}
