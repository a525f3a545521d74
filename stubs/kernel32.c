/* Stand-in for the Windows kernel32.dll on Linux, with the functions that dm-procs imports,
   answered from /proc. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include "common.h"

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char dir[32];
    snprintf(dir, sizeof dir, "/proc/%d", pid);
    int fd = open(dir, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    return fd < 0 ? NULL : (void *)(intptr_t)(fd + 1);
}

int CloseHandle(void *h)
{
    return close(FD(h)) == 0;
}

/* The image path from the exe link, refused for a process that may not be traced. On input *size
   is the buffer's size in characters; on success it becomes the length written. */
int QueryFullProcessImageName(void *h, int flags, uint16_t *name, int *size)
{
    char path[PATH_MAX];
    uint16_t wide[PATH_MAX + 1];
    ssize_t len = readlinkat(FD(h), "exe", path, sizeof path);
    if (len < 0 || len == sizeof path) return 0;
    int n = utf16(path, (int)len, wide, PATH_MAX + 1);
    if (n >= *size) return 0;
    memcpy(name, wide, (n + 1) * sizeof *wide);
    *size = n;
    return 1;
}

/* Kernel and user time from stat (stime and utime, in clock ticks), in 100-ns units. Creation and
   exit times are not filled. */
int GetProcessTimes(void *h, int64_t *create, int64_t *exit, int64_t *kernel, int64_t *user)
{
    char buf[1024];
    unsigned long long ut, st;
    if (!readat(h, "stat", buf, sizeof buf)) return 0;
    /* The name in parentheses may hold spaces and parentheses itself: the fields after it count
       from the last ')'. */
    char *p = strrchr(buf, ')');
    if (!p || sscanf(p + 1, " %*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu", &ut, &st) != 2)
        return 0;
    long tick = sysconf(_SC_CLK_TCK);
    *create = *exit = 0;
    *kernel = (int64_t)(st * 10000000ULL / tick);
    *user = (int64_t)(ut * 10000000ULL / tick);
    return 1;
}

int ProcessIdToSessionId(int pid, int *session)
{
    pid_t sid = getsid(pid);
    if (sid < 0) return 0;
    *session = sid;
    return 1;
}
