/* Shared by the stand-ins in stubs/. */
#include <fcntl.h>
#include <stdint.h>
#include <unistd.h>

/* A process handle of the kernel32 stand-in is the descriptor of the open /proc/PID folder, plus
   one so that no valid handle is NULL. */
#define FD(h) ((int)(intptr_t)(h) - 1)

/* Reads the file name of the handle's /proc folder into buf as a string; 0 where it can't. */
static inline int readat(void *h, const char *name, char *buf, size_t size)
{
    int fd = openat(FD(h), name, O_RDONLY | O_CLOEXEC);
    ssize_t len = fd < 0 ? -1 : read(fd, buf, size - 1);
    if (fd >= 0) close(fd);
    if (len <= 0) return 0;
    buf[len] = 0;
    return 1;
}

/* The Windows DLLs' W functions give UTF-16 text, while Linux gives UTF-8. Writes at most max-1
   code units of s and a closing 0; returns the count. */
static inline int utf16(const char *s, int len, uint16_t *out, int max)
{
    const unsigned char *p = (const unsigned char *)s, *end = p + len;
    int n = 0;
    if (max <= 0) return 0;
    while (p < end && n < max - 1)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && p < end) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}
