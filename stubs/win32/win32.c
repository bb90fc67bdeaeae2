/* Stand-in for the Win32 calls the code makes (kernel32, user32, advapi32), built off Windows only
 * into kernel32.dll, user32.dll and advapi32.dll, over Linux processes. A process, window or token
 * handle is the process id, and the last error is errno, where .NET reads it off Windows. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef intptr_t HANDLE;
typedef BOOL (*WNDENUMPROC)(HANDLE window, intptr_t parameter);

/* The process's /proc entry tells whether it lives and which uid owns it. */
static BOOL stat_process(HANDLE pid, struct stat *info)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%ld", (long)pid);
    return pid > 0 && stat(path, info) == 0;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    struct stat info;
    if (!stat_process(pid, &info)) {
        errno = 87;
        return 0;
    }
    return pid;
}

BOOL CloseHandle(HANDLE handle) { return 1; }

/* Off Windows .NET looks for the name without its W suffix; the name comes back as UTF-16. */
BOOL QueryFullProcessImageName(HANDLE process, DWORD flags, uint16_t *name, DWORD *length)
{
    char link[32], path[4096];
    snprintf(link, sizeof link, "/proc/%ld/exe", (long)process);
    ssize_t size = readlink(link, path, sizeof path - 1);
    if (size < 0)
        return 0;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    char *in = path, *out = (char *)name;
    size_t in_left = (size_t)size, out_left = (*length - 1) * sizeof(uint16_t);
    size_t converted = iconv(utf16, &in, &in_left, &out, &out_left);
    iconv_close(utf16);
    if (converted == (size_t)-1) {
        errno = 122;
        return 0;
    }
    *length = (DWORD)((out - (char *)name) / sizeof(uint16_t));
    name[*length] = 0;
    return 1;
}

BOOL TerminateProcess(HANDLE process, DWORD code) { return kill((pid_t)process, SIGKILL) == 0; }

DWORD WaitForSingleObject(HANDLE process, DWORD milliseconds)
{
    int descriptor = (int)syscall(SYS_pidfd_open, (pid_t)process, 0);
    if (descriptor < 0)
        return 0;
    struct pollfd exited = { descriptor, POLLIN, 0 };
    int ready;
    do
        ready = poll(&exited, 1, milliseconds == 0xFFFFFFFF ? -1 : (int)milliseconds);
    while (ready < 0 && errno == EINTR);
    close(descriptor);
    return ready > 0 ? 0 : 0x102;
}

/* Each process stands for one top-level window, whose handle is its id. */
BOOL EnumWindows(WNDENUMPROC callback, intptr_t parameter)
{
    DIR *processes = opendir("/proc");
    if (!processes)
        return 0;
    for (struct dirent *entry; (entry = readdir(processes));) {
        long pid = strtol(entry->d_name, NULL, 10);
        if (pid > 0 && !callback(pid, parameter))
            break;
    }
    closedir(processes);
    return 1;
}

DWORD GetWindowThreadProcessId(HANDLE window, DWORD *pid)
{
    *pid = (DWORD)window;
    return (DWORD)window;
}

BOOL PostMessage(HANDLE window, DWORD message, intptr_t wparam, intptr_t lparam)
{
    return message != 0x0010 || kill((pid_t)window, SIGTERM) == 0;
}

BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    *token = process;
    return 1;
}

/* TOKEN_USER and TOKEN_MANDATORY_LABEL: a SID_AND_ATTRIBUTES whose SID follows it. */
struct sid_and_attributes {
    void *sid;
    DWORD attributes;
    struct {
        uint8_t revision, count, authority[6];
        uint32_t sub_authority[2];
    } value;
};

BOOL GetTokenInformation(HANDLE token, int information_class, void *information, DWORD length, DWORD *return_length)
{
    struct stat info;
    if (!stat_process(token, &info)) {
        errno = 6;
        return 0;
    }
    /* uid 0 stands for an elevated administrator: full elevation type, high integrity. */
    int root = info.st_uid == 0;
    struct sid_and_attributes label = { 0, 0, { 1, 2, { 0, 0, 0, 0, 0, 22 }, { 1, info.st_uid } } };
    DWORD value, size = sizeof value;
    switch (information_class) {
    case 1: /* TokenUser: S-1-22-1-<uid> */
        size = sizeof label;
        break;
    case 25: /* TokenIntegrityLevel: S-1-16-<rid> */
        label = (struct sid_and_attributes){ 0, 0x20, { 1, 1, { 0, 0, 0, 0, 0, 16 }, { root ? 0x3000 : 0x2000 } } };
        size = sizeof label;
        break;
    case 12: value = (DWORD)getsid((pid_t)token); break; /* TokenSessionId */
    case 26: value = 0; break;                           /* TokenUIAccess */
    case 20: value = root; break;                        /* TokenElevation */
    case 18: value = root ? 2 : 1; break;                /* TokenElevationType */
    default:
        errno = 87;
        return 0;
    }
    *return_length = size;
    if (length < size) {
        errno = 122;
        return 0;
    }
    if (size == sizeof label) {
        label.sid = &((struct sid_and_attributes *)information)->value;
        memcpy(information, &label, size);
    } else {
        memcpy(information, &value, size);
    }
    return 1;
}
