/* Windows API stand-in for advapi32.dll: LogonUser, a plain sign-in for this machine's accounts (see
   there), CreateProcessAsUser, and the service control manager's functions that the Service trigger imports. Linux has no service control manager; the services come from a plain table file
   named by the environment variable WIN32_SERVICE_TABLE, read afresh on every call, a line each:
       name|display name|state|check point|wait hint|binary path
   with Windows' state names (STOPPED, START_PENDING, STOP_PENDING, RUNNING, CONTINUE_PENDING,
   PAUSE_PENDING, PAUSED). Blank lines and lines starting with # are skipped. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <grp.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <unistd.h>
#include "win32.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_LOGON_FAILURE 1326
#define ERROR_PRIVILEGE_NOT_HELD 1314
#define SERVICE_WIN32_OWN_PROCESS 0x10
#define SERVICE_WIN32 0x30
#define SERVICE_ACTIVE 1
#define SERVICE_INACTIVE 2

typedef struct { DWORD dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
    dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint; } SERVICE_STATUS;
typedef struct { WCHAR *lpServiceName, *lpDisplayName; SERVICE_STATUS ServiceStatus; } ENUM_SERVICE_STATUSW;
typedef struct { DWORD dwServiceType, dwStartType, dwErrorControl; WCHAR *lpBinaryPathName, *lpLoadOrderGroup;
    DWORD dwTagId; WCHAR *lpDependencies, *lpServiceStartName, *lpDisplayName; } QUERY_SERVICE_CONFIGW;

typedef struct { char name[256], display[256], path[1024]; DWORD state, checkPoint, waitHint; } service;
typedef struct { DWORD magic; char name[256]; } sc_handle;   /* a manager's name is empty */
#define SC_MAGIC 0x53434D48

static const char *const states[] = { "", "STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING",
    "CONTINUE_PENDING", "PAUSE_PENDING", "PAUSED" };

/* Reads the table; returns the number of services (*out to free), or -1 when it cannot be read. */
static int load(service **out)
{
    const char *file = getenv("WIN32_SERVICE_TABLE");
    FILE *f = file ? fopen(file, "r") : NULL;
    char line[2048];
    int n = 0;
    *out = NULL;
    if (!f) return -1;
    while (fgets(line, sizeof line, f))
    {
        char *field[6], *p = line;
        int k = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (!*line || *line == '#') continue;
        for (; k < 6 && p; k++) { field[k] = p; if ((p = strchr(p, '|'))) *p++ = 0; }
        if (k < 6) continue;
        service s = { .checkPoint = (DWORD)strtoul(field[3], NULL, 10), .waitHint = (DWORD)strtoul(field[4], NULL, 10) };
        for (DWORD i = 1; i < 8; i++) if (!strcasecmp(field[2], states[i])) s.state = i;
        if (!s.state) continue;
        snprintf(s.name, sizeof s.name, "%s", field[0]);
        snprintf(s.display, sizeof s.display, "%s", field[1]);
        snprintf(s.path, sizeof s.path, "%s", field[5]);
        *out = realloc(*out, (n + 1) * sizeof(service));
        (*out)[n++] = s;
    }
    fclose(f);
    return n;
}

static void status_of(const service *s, SERVICE_STATUS *status)
{
    memset(status, 0, sizeof *status);
    status->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
    status->dwCurrentState = s->state;
    status->dwControlsAccepted = s->state == 4 || s->state == 7 ? 3 : 0;   /* STOP | PAUSE_CONTINUE */
    status->dwCheckPoint = s->checkPoint;
    status->dwWaitHint = s->waitHint;
}

/* The handle's service in a freshly read table (*all to free), or NULL with the last error set. */
static service *find(sc_handle *h, service **all)
{
    int n = load(all);
    if (!h || h->magic != SC_MAGIC || !h->name[0]) { SetLastError(ERROR_INVALID_HANDLE); return NULL; }
    for (int i = 0; i < n; i++)
        if (!strcasecmp((*all)[i].name, h->name)) return &(*all)[i];
    SetLastError(n < 0 ? ERROR_FILE_NOT_FOUND : ERROR_SERVICE_DOES_NOT_EXIST);
    return NULL;
}

static sc_handle *new_handle(const char *name)
{
    sc_handle *h = calloc(1, sizeof *h);
    h->magic = SC_MAGIC;
    snprintf(h->name, sizeof h->name, "%s", name);
    return h;
}

/* Copies s as UTF-16 below *top and returns where it starts. */
static WCHAR *put(char **top, const char *s)
{
    *top -= utf8_to_w(s, NULL) * sizeof(WCHAR);
    utf8_to_w(s, (WCHAR *)*top);
    return (WCHAR *)*top;
}

EXPORT HANDLE OpenSCManagerW(const WCHAR *machine, const WCHAR *database, DWORD access)
{
    service *all;
    int n = load(&all);
    free(all);
    if (n < 0) { SetLastError(ERROR_FILE_NOT_FOUND); return NULL; }
    return new_handle("");
}

EXPORT HANDLE OpenServiceW(HANDLE manager, const WCHAR *name, DWORD access)
{
    char utf8[256];
    sc_handle probe = { SC_MAGIC }, *m = manager;
    service *all;
    if (!m || m->magic != SC_MAGIC) { SetLastError(ERROR_INVALID_HANDLE); return NULL; }
    snprintf(probe.name, sizeof probe.name, "%s", w_to_utf8(name, utf8, sizeof utf8));
    service *s = find(&probe, &all);
    free(all);
    return s ? new_handle(probe.name) : NULL;
}

EXPORT int CloseServiceHandle(HANDLE handle)
{
    sc_handle *h = handle;
    if (!h || h->magic != SC_MAGIC) { SetLastError(ERROR_INVALID_HANDLE); return FALSE; }
    h->magic = 0;
    free(h);
    return TRUE;
}

EXPORT BOOL QueryServiceStatus(HANDLE handle, SERVICE_STATUS *status)
{
    service *all, *s = find(handle, &all);
    if (s) status_of(s, status);
    free(all);
    return s != NULL;
}

/* Entries at the buffer's start, their strings packed down from its end, as Windows does. When
   they do not all fit: as many as fit, ERROR_MORE_DATA, the bytes the rest need, and the resume
   index of the first left out. */
EXPORT BOOL EnumServicesStatusW(HANDLE manager, DWORD type, DWORD state, ENUM_SERVICE_STATUSW *buffer,
    DWORD size, DWORD *needed, DWORD *returned, DWORD *resume)
{
    sc_handle *m = manager;
    service *all;
    if (!m || m->magic != SC_MAGIC || m->name[0]) { SetLastError(ERROR_INVALID_HANDLE); return FALSE; }
    int n = load(&all), count = 0;
    char *top = (char *)buffer + (size & ~1u);
    DWORD used = 0, more = 0;
    for (int i = resume ? (int)*resume : 0; i < n; i++)
    {
        service *s = &all[i];
        if (!(type & SERVICE_WIN32) || !(state & (s->state == 1 ? SERVICE_INACTIVE : SERVICE_ACTIVE))) continue;
        DWORD bytes = sizeof(ENUM_SERVICE_STATUSW) + (utf8_to_w(s->name, NULL) + utf8_to_w(s->display, NULL)) * sizeof(WCHAR);
        if (more || used + bytes > (size & ~1u))
        {
            if (!more && resume) *resume = i;
            more += bytes;
            continue;
        }
        used += bytes;
        buffer[count].lpServiceName = put(&top, s->name);
        buffer[count].lpDisplayName = put(&top, s->display);
        status_of(s, &buffer[count++].ServiceStatus);
    }
    free(all);
    *needed = more;
    *returned = count;
    if (!more && resume) *resume = 0;
    if (more) SetLastError(ERROR_MORE_DATA);
    return !more;
}

EXPORT BOOL QueryServiceConfigW(HANDLE handle, QUERY_SERVICE_CONFIGW *config, DWORD size, DWORD *needed)
{
    service *all, *s = find(handle, &all);
    BOOL done = FALSE;
    if (s)
    {
        const char *start = "LocalSystem";
        *needed = sizeof *config + (utf8_to_w(s->path, NULL) + 1 + 2 + utf8_to_w(start, NULL) + utf8_to_w(s->display, NULL)) * sizeof(WCHAR);
        if (size < *needed || !config) SetLastError(ERROR_INSUFFICIENT_BUFFER);
        else
        {
            char *top = (char *)config + *needed;
            memset(config, 0, sizeof *config);
            config->dwServiceType = SERVICE_WIN32_OWN_PROCESS;
            config->dwStartType = 3;   /* SERVICE_DEMAND_START */
            config->dwErrorControl = 1;   /* SERVICE_ERROR_NORMAL */
            config->lpBinaryPathName = put(&top, s->path);
            config->lpLoadOrderGroup = put(&top, "");
            top -= 2 * sizeof(WCHAR);   /* no dependencies: an empty list ends with two zeros */
            config->lpDependencies = memset(top, 0, 2 * sizeof(WCHAR));
            config->lpServiceStartName = put(&top, start);
            config->lpDisplayName = put(&top, s->display);
            done = TRUE;
        }
    }
    free(all);
    return done;
}

/* Signs an account of this machine's user database on, whatever the domain and password: its token
   is the account's uid, which is what Mono's WindowsIdentity and Impersonate take on Linux. Any
   other name fails with ERROR_LOGON_FAILURE. */
EXPORT BOOL LogonUserW(const WCHAR *user, const WCHAR *domain, const WCHAR *password, DWORD type,
    DWORD provider, HANDLE *token)
{
    char utf8[256];
    struct passwd *account = user ? getpwnam(w_to_utf8(user, utf8, sizeof utf8)) : NULL;
    *token = account ? (HANDLE)(uintptr_t)account->pw_uid : NULL;
    if (!account) SetLastError(ERROR_LOGON_FAILURE);
    return account != NULL;
}

typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* Runs a command line as the token's account (a LogonUser token is the account's uid; only root
   starts another account's process). The program, the command line's first word (in "" when it
   holds spaces), is looked up beside this library, then on PATH; a .NET program (an MZ image) is
   run through mono. The import is CharSet.Auto: UTF-8 strings under Mono. The startup information
   is not read: the child shares the host's standard streams, as a console program does. The
   process and thread handles are the child's pid; kernel32's WaitForSingleObject and
   GetExitCodeProcess wait for it. */
EXPORT BOOL CreateProcessAsUser(HANDLE token, const char *application, const char *commandLine,
    void *processAttributes, void *threadAttributes, BOOL inherit, DWORD flags, void *environment,
    const char *directory, void *startupInfo, PROCESS_INFORMATION *info)
{
    uid_t uid = (uid_t)(uintptr_t)token;
    struct passwd *account = getpwuid(uid);
    char line[8192], program[4096], *argv[130] = { "mono" };
    int argc = 1, report[2], error = 0;
    Dl_info self;
    if (!account) { SetLastError(ERROR_INVALID_HANDLE); return FALSE; }
    if (uid != geteuid() && geteuid() != 0) { SetLastError(ERROR_PRIVILEGE_NOT_HELD); return FALSE; }
    snprintf(line, sizeof line, "%s", commandLine ? commandLine : application ? application : "");
    for (char *p = line, *out; *p && argc < 129;)
    {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[argc++] = out = p;
        for (int quoted = 0; *p && (quoted || (*p != ' ' && *p != '\t')); p++)
            if (*p == '"') quoted = !quoted; else *out++ = *p;
        char end = *p;
        *out = 0;
        if (end) p++;
    }
    argv[argc] = NULL;
    if (argc < 2) { SetLastError(ERROR_FILE_NOT_FOUND); return FALSE; }
    snprintf(program, sizeof program, "%s", application ? application : argv[1]);
    if (!strchr(program, '/') && dladdr((void *)CreateProcessAsUser, &self) && strrchr(self.dli_fname, '/'))
    {
        char beside[4096];
        int n = snprintf(beside, sizeof beside, "%.*s/%s", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname, program);
        if (n < (int)sizeof beside && !access(beside, F_OK)) snprintf(program, sizeof program, "%s", beside);
    }
    char magic[2] = { 0 };
    int fd = open(program, O_RDONLY);
    if (fd >= 0) { if (read(fd, magic, 2) < 2) magic[0] = 0; close(fd); }
    int dotnet = magic[0] == 'M' && magic[1] == 'Z';
    argv[1] = program;
    if (pipe2(report, O_CLOEXEC)) { SetLastError(ERROR_INVALID_HANDLE); return FALSE; }
    pid_t pid = fork();
    if (pid == 0)
    {
        /* The child: the account, its home, the folder; an exec that fails writes its errno to the
           parent through the pipe, which an exec that succeeds closes. */
        if (!inherit) { close_range(3, report[1] - 1, 0); close_range(report[1] + 1, ~0U, 0); }
        if (uid != geteuid() && (setgid(account->pw_gid) || setgroups(1, &account->pw_gid) || setuid(uid))) error = errno;
        setenv("HOME", account->pw_dir, 1);
        setenv("USER", account->pw_name, 1);
        setenv("LOGNAME", account->pw_name, 1);
        if (!error && directory && chdir(directory)) error = errno;
        if (!error) execvp(argv[dotnet ? 0 : 1], argv + (dotnet ? 0 : 1));
        if (!error) error = errno;
        (void)!write(report[1], &error, sizeof error);
        _exit(127);
    }
    close(report[1]);
    if (pid < 0) error = errno;
    else if (read(report[0], &error, sizeof error) == sizeof error) waitpid(pid, NULL, 0);
    else error = 0;
    close(report[0]);
    if (error) { SetLastError(error == ENOENT ? ERROR_FILE_NOT_FOUND : error == EACCES || error == EPERM ? 5 : error); return FALSE; }
    forget_process((DWORD)pid);
    info->hProcess = info->hThread = (HANDLE)(uintptr_t)pid;
    info->dwProcessId = info->dwThreadId = (DWORD)pid;
    return TRUE;
}
