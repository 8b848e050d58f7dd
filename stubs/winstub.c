/*
 * Stand-in for the Windows API on Linux. It is not Windows and not a part of the program: the
 * engine's P/Invoke calls to kernel32, ntdll, user32 and advapi32 land here when the engine runs on
 * Linux (the tests). It serves only the functions NativeMethods declares, from what Linux really
 * has, and refuses what Linux cannot do:
 *   - GlobalMemoryStatusEx from /proc/meminfo; GetSystemTimes from /proc/stat (kernel time
 *     includes idle time, as on Windows).
 *   - OpenProcess gives a handle for a live pid and none otherwise; CloseHandle frees it. As on
 *     Windows, a handle serves only calls its access rights allow: a working-set trim needs
 *     PROCESS_SET_QUOTA, a job assignment PROCESS_SET_QUOTA and PROCESS_TERMINATE.
 *   - A job's ProcessMemoryLimit, once a process is assigned, becomes that process's RLIMIT_DATA.
 *   - Handles not made here (such as .NET's Process.Handle) are refused by NtSetInformationProcess
 *     and GetProcessIoCounters.
 *   - SystemPoolTagInformation from /proc/slabinfo: one entry per tag, summing the slab caches
 *     that share it.
 *   - The standby-list purge and token privileges are refused: Linux gives no such control.
 *   - There is no desktop: the foreground window belongs to the process whose id is in the
 *     environment variable FOREGROUND_PID, and EnumWindows lists just that window.
 * The build compiles this file once and copies it under each library name .NET looks for.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <signal.h>
#include <errno.h>
#include <unistd.h>
#include <pthread.h>
#include <sys/resource.h>

typedef int BOOL;
typedef void *HANDLE;

#define STATUS_SUCCESS 0x00000000u
#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_INVALID_HANDLE 0xC0000008u
#define STATUS_ACCESS_DENIED 0xC0000022u
#define STATUS_PRIVILEGE_NOT_HELD 0xC0000061u
#define SYSTEM_POOLTAG_INFORMATION 22
#define JOB_EXTENDED_LIMIT_INFORMATION 9
#define JOB_OBJECT_LIMIT_PROCESS_MEMORY 0x100u
#define PROCESS_TERMINATE 0x0001u
#define PROCESS_SET_QUOTA 0x0100u

/* ---- handles: a small table; a handle is a tagged slot number, so no pid can look like one ---- */

#define HANDLE_BASE 0x7E570000u
#define MAX_HANDLES 4096

enum kind { FREE = 0, PROCESS_HANDLE, JOB_HANDLE };

struct object {
    enum kind kind;
    pid_t pid;           /* PROCESS_HANDLE */
    uint32_t access;     /* PROCESS_HANDLE */
    uint32_t limit_flags; /* JOB_HANDLE */
    uint64_t process_memory_limit;
};

static struct object objects[MAX_HANDLES];
static pthread_mutex_t objects_lock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE new_handle(struct object value)
{
    HANDLE result = NULL;
    pthread_mutex_lock(&objects_lock);
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (objects[i].kind == FREE) {
            objects[i] = value;
            result = (HANDLE)(uintptr_t)(HANDLE_BASE + i);
            break;
        }
    }
    pthread_mutex_unlock(&objects_lock);
    return result;
}

/* Copies the object behind a handle of the given kind; false for any other handle. */
static int get_object(HANDLE handle, enum kind kind, struct object *out)
{
    uintptr_t slot = (uintptr_t)handle - HANDLE_BASE;
    int found = 0;
    if ((uintptr_t)handle < HANDLE_BASE || slot >= MAX_HANDLES)
        return 0;
    pthread_mutex_lock(&objects_lock);
    if (objects[slot].kind == kind) {
        *out = objects[slot];
        found = 1;
    }
    pthread_mutex_unlock(&objects_lock);
    return found;
}

static int is_live(pid_t pid)
{
    return pid > 0 && (kill(pid, 0) == 0 || errno == EPERM);
}

/* ---- kernel32 ---- */

struct memorystatusex {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
};

/* Reads "Key: value kB" from a /proc status-like file, in bytes; -1 when absent. */
static int64_t read_kb(const char *path, const char *key)
{
    char line[256];
    size_t key_len = strlen(key);
    int64_t value = -1;
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, key, key_len) == 0 && line[key_len] == ':') {
            value = strtoll(line + key_len + 1, NULL, 10) * 1024;
            break;
        }
    }
    fclose(f);
    return value;
}

BOOL GlobalMemoryStatusEx(struct memorystatusex *status)
{
    if (!status || status->dwLength != sizeof *status)
        return 0;
    int64_t total = read_kb("/proc/meminfo", "MemTotal");
    int64_t avail = read_kb("/proc/meminfo", "MemAvailable");
    int64_t swap_total = read_kb("/proc/meminfo", "SwapTotal");
    int64_t swap_free = read_kb("/proc/meminfo", "SwapFree");
    int64_t own_virtual = read_kb("/proc/self/status", "VmSize");
    if (total <= 0 || avail < 0)
        return 0;
    /* The user address space of a 64-bit process, as Windows reports it. */
    const uint64_t total_virtual = 0x7FFFFFFE0000ull;
    status->ullTotalPhys = (uint64_t)total;
    status->ullAvailPhys = (uint64_t)avail;
    status->ullTotalPageFile = (uint64_t)total + (uint64_t)(swap_total > 0 ? swap_total : 0);
    status->ullAvailPageFile = (uint64_t)avail + (uint64_t)(swap_free > 0 ? swap_free : 0);
    status->ullTotalVirtual = total_virtual;
    status->ullAvailVirtual = total_virtual - (uint64_t)(own_virtual > 0 ? own_virtual : 0);
    status->ullAvailExtendedVirtual = 0;
    status->dwMemoryLoad = (uint32_t)((status->ullTotalPhys - status->ullAvailPhys) * 100 / status->ullTotalPhys);
    return 1;
}

/* Times in 100 ns units, from the clock ticks of the first line of /proc/stat. */
BOOL GetSystemTimes(uint64_t *idle_time, uint64_t *kernel_time, uint64_t *user_time)
{
    unsigned long long user = 0, nice = 0, system = 0, idle = 0, iowait = 0, irq = 0, softirq = 0, steal = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f)
        return 0;
    int read = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
                      &user, &nice, &system, &idle, &iowait, &irq, &softirq, &steal);
    fclose(f);
    if (read < 4)
        return 0;
    uint64_t unit = 10000000ull / (uint64_t)sysconf(_SC_CLK_TCK);
    uint64_t idle_all = (idle + iowait) * unit;
    if (idle_time)
        *idle_time = idle_all;
    if (kernel_time)
        *kernel_time = (system + irq + softirq + steal) * unit + idle_all;
    if (user_time)
        *user_time = (user + nice) * unit;
    return 1;
}

HANDLE OpenProcess(uint32_t access, BOOL inherit, uint32_t pid)
{
    (void)inherit;
    if (!is_live((pid_t)pid))
        return NULL;
    struct object process = { .kind = PROCESS_HANDLE, .pid = (pid_t)pid, .access = access };
    return new_handle(process);
}

BOOL CloseHandle(HANDLE handle)
{
    uintptr_t slot = (uintptr_t)handle - HANDLE_BASE;
    BOOL closed = 0;
    if ((uintptr_t)handle < HANDLE_BASE || slot >= MAX_HANDLES)
        return 0;
    pthread_mutex_lock(&objects_lock);
    if (objects[slot].kind != FREE) {
        memset(&objects[slot], 0, sizeof objects[slot]);
        closed = 1;
    }
    pthread_mutex_unlock(&objects_lock);
    return closed;
}

/* The pseudo handle Windows gives for the calling process. */
HANDLE GetCurrentProcess(void)
{
    return (HANDLE)(intptr_t)-1;
}

/* Linux pages a process out on its own terms; the trim is accepted while the process lives. */
BOOL SetProcessWorkingSetSize(HANDLE process, intptr_t minimum, intptr_t maximum)
{
    (void)minimum;
    (void)maximum;
    struct object object;
    return get_object(process, PROCESS_HANDLE, &object) && (object.access & PROCESS_SET_QUOTA) &&
           is_live(object.pid);
}

BOOL GetProcessIoCounters(HANDLE process, void *counters)
{
    (void)process;
    (void)counters;
    return 0;
}

HANDLE CreateJobObjectW(void *attributes, const uint16_t *name)
{
    (void)attributes;
    (void)name;
    struct object job = { .kind = JOB_HANDLE };
    return new_handle(job);
}

/* JOBOBJECT_EXTENDED_LIMIT_INFORMATION of 64-bit Windows. */
struct job_extended_limits {
    int64_t per_process_user_time_limit;
    int64_t per_job_user_time_limit;
    uint32_t limit_flags;
    uint64_t minimum_working_set_size;
    uint64_t maximum_working_set_size;
    uint32_t active_process_limit;
    uint64_t affinity;
    uint32_t priority_class;
    uint32_t scheduling_class;
    uint64_t io_counters[6];
    uint64_t process_memory_limit;
    uint64_t job_memory_limit;
    uint64_t peak_process_memory_used;
    uint64_t peak_job_memory_used;
};

BOOL SetInformationJobObject(HANDLE job, int info_class, const void *info, uint32_t length)
{
    struct object object;
    if (info_class != JOB_EXTENDED_LIMIT_INFORMATION || !info ||
        length < sizeof(struct job_extended_limits) || !get_object(job, JOB_HANDLE, &object))
        return 0;
    const struct job_extended_limits *limits = info;
    uintptr_t slot = (uintptr_t)job - HANDLE_BASE;
    pthread_mutex_lock(&objects_lock);
    objects[slot].limit_flags = limits->limit_flags;
    objects[slot].process_memory_limit = limits->process_memory_limit;
    pthread_mutex_unlock(&objects_lock);
    return 1;
}

BOOL AssignProcessToJobObject(HANDLE job, HANDLE process)
{
    struct object job_object, process_object;
    if (!get_object(job, JOB_HANDLE, &job_object) || !get_object(process, PROCESS_HANDLE, &process_object) ||
        (~process_object.access & (PROCESS_SET_QUOTA | PROCESS_TERMINATE)) || !is_live(process_object.pid))
        return 0;
    if (!(job_object.limit_flags & JOB_OBJECT_LIMIT_PROCESS_MEMORY))
        return 1;
    struct rlimit limit = {
        .rlim_cur = job_object.process_memory_limit,
        .rlim_max = job_object.process_memory_limit,
    };
    return prlimit(process_object.pid, RLIMIT_DATA, &limit, NULL) == 0;
}

/* ---- ntdll ---- */

/* SYSTEM_POOLTAG of 64-bit Windows. */
struct pooltag {
    uint32_t tag;
    uint32_t paged_allocs;
    uint32_t paged_frees;
    uint64_t paged_used;
    uint32_t nonpaged_allocs;
    uint32_t nonpaged_frees;
    uint64_t nonpaged_used;
};

/*
 * A slab cache's tag is the first four characters of its name; its active objects are the
 * allocations (slabs report no frees) and active objects times object size the bytes in use.
 * Caches that share a tag are summed into one entry, as Windows gives one entry per tag.
 */
static uint32_t query_pool_tags(void *buffer, uint32_t length, uint32_t *return_length)
{
    char line[512];
    uint32_t count = 0, capacity = 0;
    struct pooltag *tags = NULL;
    FILE *f = fopen("/proc/slabinfo", "r");
    if (!f)
        return STATUS_ACCESS_DENIED;
    while (fgets(line, sizeof line, f)) {
        char name[128];
        unsigned long long active, total, size;
        if (line[0] == '#' || strncmp(line, "slabinfo", 8) == 0)
            continue;
        if (sscanf(line, "%127s %llu %llu %llu", name, &active, &total, &size) != 4)
            continue;
        uint32_t code = 0;
        for (int i = 0; i < 4 && name[i]; i++)
            code |= (uint32_t)(unsigned char)name[i] << (8 * i);
        uint32_t i = 0;
        while (i < count && tags[i].tag != code)
            i++;
        if (i == count && count == capacity) {
            capacity = capacity ? capacity * 2 : 256;
            struct pooltag *grown = realloc(tags, capacity * sizeof *tags);
            if (!grown) {
                free(tags);
                fclose(f);
                return STATUS_ACCESS_DENIED;
            }
            tags = grown;
        }
        if (i == count)
            tags[count++] = (struct pooltag){ .tag = code };
        tags[i].nonpaged_allocs += (uint32_t)active;
        tags[i].nonpaged_used += active * size;
    }
    fclose(f);

    /* The count is padded to pointer size before the entries, as in SYSTEM_POOLTAG_INFORMATION. */
    uint32_t needed = sizeof(uint64_t) + count * sizeof(struct pooltag);
    if (return_length)
        *return_length = needed;
    if (!buffer || length < needed) {
        free(tags);
        return STATUS_INFO_LENGTH_MISMATCH;
    }
    memset(buffer, 0, sizeof(uint64_t));
    memcpy(buffer, &count, sizeof count);
    memcpy((char *)buffer + sizeof(uint64_t), tags, count * sizeof(struct pooltag));
    free(tags);
    return STATUS_SUCCESS;
}

uint32_t NtQuerySystemInformation(int info_class, void *buffer, uint32_t length, uint32_t *return_length)
{
    if (info_class != SYSTEM_POOLTAG_INFORMATION)
        return STATUS_INVALID_INFO_CLASS;
    return query_pool_tags(buffer, length, return_length);
}

/* Linux gives a process no control of the page cache's standby pages. */
uint32_t NtSetSystemInformation(int info_class, void *info, uint32_t length)
{
    (void)info_class;
    (void)info;
    (void)length;
    return STATUS_PRIVILEGE_NOT_HELD;
}

int32_t NtSetInformationProcess(HANDLE process, int info_class, void *info, uint32_t length)
{
    (void)process;
    (void)info_class;
    (void)info;
    (void)length;
    return (int32_t)STATUS_INVALID_HANDLE;
}

/* ---- user32: no desktop; one window for the process named by FOREGROUND_PID ---- */

#define WINDOW_TAG 0x100000000ull

static pid_t foreground_pid(void)
{
    const char *value = getenv("FOREGROUND_PID");
    pid_t pid = value ? (pid_t)atoi(value) : 0;
    return is_live(pid) ? pid : 0;
}

static pid_t window_pid(HANDLE window)
{
    uint64_t value = (uint64_t)(uintptr_t)window;
    return (value & WINDOW_TAG) ? (pid_t)(value & 0xFFFFFFFFull) : 0;
}

HANDLE GetForegroundWindow(void)
{
    pid_t pid = foreground_pid();
    return pid ? (HANDLE)(uintptr_t)(WINDOW_TAG | (uint64_t)pid) : NULL;
}

uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *process_id)
{
    pid_t pid = window_pid(window);
    if (process_id)
        *process_id = (uint32_t)pid;
    return (uint32_t)pid;
}

BOOL EnumWindows(BOOL (*callback)(HANDLE, intptr_t), intptr_t param)
{
    HANDLE window = GetForegroundWindow();
    if (window && callback)
        callback(window, param);
    return 1;
}

BOOL IsWindowVisible(HANDLE window)
{
    return window_pid(window) != 0 && is_live(window_pid(window));
}

HANDLE GetWindow(HANDLE window, uint32_t command)
{
    (void)window;
    (void)command;
    return NULL;
}

/* The window's title is its process's name. */
int GetWindowTextLengthW(HANDLE window)
{
    char path[64], name[64] = "";
    pid_t pid = window_pid(window);
    if (!pid)
        return 0;
    snprintf(path, sizeof path, "/proc/%d/comm", (int)pid);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    if (!fgets(name, sizeof name, f))
        name[0] = '\0';
    fclose(f);
    name[strcspn(name, "\n")] = '\0';
    return (int)strlen(name);
}

/* ---- advapi32: Linux has no access tokens or privileges to enable ---- */

BOOL OpenProcessToken(HANDLE process, uint32_t access, HANDLE *token)
{
    (void)process;
    (void)access;
    if (token)
        *token = NULL;
    return 0;
}

BOOL LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, void *luid)
{
    (void)system;
    (void)name;
    (void)luid;
    return 0;
}

BOOL AdjustTokenPrivileges(HANDLE token, BOOL disable_all, void *state, uint32_t length, void *previous,
                           uint32_t *return_length)
{
    (void)token;
    (void)disable_all;
    (void)state;
    (void)length;
    (void)previous;
    (void)return_length;
    return 0;
}
