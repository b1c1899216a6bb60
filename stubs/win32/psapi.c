/* Windows API stand-in for psapi.dll: processes and their modules, answered from /proc. A process
   handle stands for its id (see kernel32.c). A module handle is the module's place in the process's
   list, from 1: the executable (/proc/<pid>/exe), then each other file mapped in /proc/<pid>/maps. */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "win32.h"

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87

/* The process ids, as many as cb bytes hold; *needed: the bytes written. */
EXPORT BOOL EnumProcesses(DWORD *pids, DWORD cb, DWORD *needed)
{
    DIR *proc = opendir("/proc");
    struct dirent *e;
    DWORD n = 0;
    while (proc && (e = readdir(proc)) && (n + 1) * sizeof(DWORD) <= cb)
        if (isdigit((unsigned char)e->d_name[0])) pids[n++] = (DWORD)strtoul(e->d_name, NULL, 10);
    if (proc) closedir(proc);
    *needed = n * sizeof(DWORD);
    return proc != NULL;
}

/* Module `index` (from 0) of the process into path (4096 bytes); FALSE past the last. */
static BOOL module_path(DWORD pid, size_t index, char *path)
{
    char file[32], line[4352], exe[4096] = "";
    snprintf(file, sizeof file, "/proc/%u/exe", pid);
    ssize_t n = readlink(file, exe, sizeof exe - 1);
    if (n < 0) return FALSE;
    exe[n] = 0;
    strcpy(path, exe);
    if (index == 0) return TRUE;
    snprintf(file, sizeof file, "/proc/%u/maps", pid);
    FILE *maps = fopen(file, "r");
    BOOL found = FALSE;
    while (maps && !found && fgets(line, sizeof line, maps))
    {
        char *p = strchr(line, '/');
        if (!p) continue;
        p[strcspn(p, "\n")] = 0;
        /* a new file: the maps list each file's mappings together */
        if (strcmp(p, path) && strcmp(p, exe)) { strcpy(path, p); found = --index == 0; }
    }
    if (maps) fclose(maps);
    return found;
}

/* The module handles, as many as cb bytes hold; *needed: the bytes all of them take. */
EXPORT BOOL EnumProcessModules(HANDLE process, HANDLE *modules, DWORD cb, DWORD *needed)
{
    char path[4096];
    size_t n = 0;
    for (; module_path((DWORD)(uintptr_t)process, n, path); n++)
        if ((n + 1) * sizeof(HANDLE) <= cb) modules[n] = (HANDLE)(n + 1);
    if (!n) { SetLastError(ERROR_ACCESS_DENIED); return FALSE; }
    *needed = (DWORD)(n * sizeof(HANDLE));
    return TRUE;
}

/* The module's path (NULL: the executable's) into name, cut to size WCHARs; the WCHARs written without the 0. */
EXPORT DWORD GetModuleFileNameExW(HANDLE process, HANDLE module, WCHAR *name, DWORD size)
{
    char path[4096];
    if (!size || !module_path((DWORD)(uintptr_t)process, module ? (uintptr_t)module - 1 : 0, path))
    {
        SetLastError(module ? ERROR_INVALID_PARAMETER : ERROR_ACCESS_DENIED);
        return 0;
    }
    WCHAR *w = malloc(utf8_to_w(path, NULL) * sizeof(WCHAR));
    DWORD n = (DWORD)utf8_to_w(path, w) - 1;
    if (n >= size) n = size - 1;
    memcpy(name, w, n * sizeof(WCHAR));
    name[n] = 0;
    free(w);
    return n;
}
