/* Windows API stand-in for kernel32.dll: process handles and image names, answered from /proc, threads
   and named kernel objects, waiting for the processes that advapi32's CreateProcessAsUser starts, and
   CloseHandle for the handles given out here. */
#include <pthread.h>
#include <stdio.h>
#include <sys/wait.h>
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

/* The exit statuses of ended children, once reaped, by pid: a process handle holds nothing, so they
   are kept here for GetExitCodeProcess, the last 64 of them. */
static struct { pid_t pid; int status; } ended[64];
static unsigned ended_next;
static pthread_mutex_t ended_lock = PTHREAD_MUTEX_INITIALIZER;

void forget_process(DWORD pid)
{
    pthread_mutex_lock(&ended_lock);
    for (int i = 0; i < 64; i++) if (ended[i].pid == (pid_t)pid) ended[i].pid = 0;
    pthread_mutex_unlock(&ended_lock);
}

/* 1 with its wait status when the child process h has ended, 0 while it runs, -1 when it is no
   child of this process. */
static int reap(HANDLE h, int *status)
{
    pid_t pid = (pid_t)(uintptr_t)h, r = -1;
    pthread_mutex_lock(&ended_lock);
    for (int i = 0; i < 64 && pid > 0; i++) if (ended[i].pid == pid) { *status = ended[i].status; r = pid; }
    if (r != pid && pid > 0 && (r = waitpid(pid, status, WNOHANG)) == pid)
    {
        ended[ended_next % 64].pid = pid;
        ended[ended_next++ % 64].status = *status;
    }
    pthread_mutex_unlock(&ended_lock);
    return r == pid ? 1 : r == 0 ? 0 : -1;
}

/* Waits for a child process to end: WAIT_OBJECT_0, WAIT_TIMEOUT after ms (INFINITE: none), or
   WAIT_FAILED for any other handle. */
EXPORT DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    int status;
    for (DWORD waited = 0;; waited += 10)
    {
        int r = reap(h, &status);
        if (r > 0) return 0;
        if (r < 0) { SetLastError(ERROR_INVALID_HANDLE); return 0xFFFFFFFF; }
        if (ms != 0xFFFFFFFF && waited >= ms) return 0x102;
        usleep(10000);
    }
}

/* A child's exit code, STILL_ACTIVE (259) while it runs; killed by a signal: 128 + the signal. */
EXPORT BOOL GetExitCodeProcess(HANDLE h, DWORD *code)
{
    int status, r = reap(h, &status);
    if (r < 0) { SetLastError(ERROR_INVALID_HANDLE); return FALSE; }
    *code = r == 0 ? 259 : WIFEXITED(status) ? (DWORD)WEXITSTATUS(status) : 128 + (DWORD)WTERMSIG(status);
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
