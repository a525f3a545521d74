/* Stand-in for the Windows psapi.dll on Linux, with the function that dm-procs imports, answered
   from /proc/PID/statm through a handle of the kernel32 stand-in. */
#include <stdio.h>
#include <string.h>
#include "common.h"

/* PROCESS_MEMORY_COUNTERS_EX. */
typedef struct
{
    uint32_t cb, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
        QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage,
        PrivateUsage;
} MEM;

/* PrivateUsage is the process's private memory: statm's data (private data and stack), in
   bytes. The other counters stay 0. */
int GetProcessMemoryInfo(void *h, MEM *counters, uint32_t cb)
{
    char buf[256];
    unsigned long data;
    if (cb < sizeof *counters || !readat(h, "statm", buf, sizeof buf)) return 0;
    if (sscanf(buf, "%*u %*u %*u %*u %*u %lu", &data) != 1) return 0;
    memset(counters, 0, sizeof *counters);
    counters->cb = sizeof *counters;
    counters->PrivateUsage = data * (size_t)sysconf(_SC_PAGESIZE);
    return 1;
}
