/* Stand-in for the few kernel32.dll and user32.dll functions the program calls (Windows only).
 * Each exe reaches it through a <dllmap> in its own <exe>.config, because Mono sends every
 * kernel32 call to itself. Library loading goes to dlopen/dlsym, disk space to statvfs; the
 * console and error-mode calls have nothing to do on Linux. */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/statvfs.h>

/* Converts a NUL-terminated UTF-16LE string (CharSet.Unicode) to a malloc'ed UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1);
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | (c >> 6 & 63); r[o++] = 0x80 | (c & 63); }
        else { r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | (c >> 12 & 63); r[o++] = 0x80 | (c >> 6 & 63); r[o++] = 0x80 | (c & 63); }
    }
    r[o] = 0;
    return r;
}

int SetDefaultDllDirectories(uint32_t flags) { (void)flags; return 1; }

void *LoadLibraryExW(const uint16_t *path, void *reserved, uint32_t flags)
{
    (void)reserved; (void)flags;
    char *p = path ? utf8(path) : NULL;
    void *h = p ? dlopen(p, RTLD_NOW | RTLD_GLOBAL) : NULL;
    free(p);
    if (!h) errno = 126; /* ERROR_MOD_NOT_FOUND */
    return h;
}
void *LoadLibraryEx(const uint16_t *path, void *reserved, uint32_t flags) { return LoadLibraryExW(path, reserved, flags); }

void *GetProcAddress(void *module, const char *name)
{
    void *f = module && name ? dlsym(module, name) : NULL;
    if (!f) errno = 127; /* ERROR_PROC_NOT_FOUND */
    return f;
}

static uint32_t errorMode;
uint32_t SetErrorMode(uint32_t mode) { uint32_t old = errorMode; errorMode = mode; return old; }

/* The standard streams of a Linux process are already inherited from its parent. */
int AttachConsole(uint32_t pid) { (void)pid; errno = 6; return 0; }
void *GetStdHandle(int32_t id) { return (void *)(intptr_t)(0x100 + (id == -12 ? 2 : id == -11 ? 1 : 0)); }
int SetStdHandle(int32_t id, void *h) { (void)id; (void)h; return 1; }

int GetDiskFreeSpaceExW(const uint16_t *dir, uint64_t *avail, uint64_t *total, uint64_t *freeBytes)
{
    char *p = dir ? utf8(dir) : NULL;
    struct statvfs st;
    int ok = p && statvfs(p, &st) == 0;
    free(p);
    if (!ok) { errno = 3; return 0; } /* ERROR_PATH_NOT_FOUND */
    if (avail) *avail = (uint64_t)st.f_bavail * st.f_frsize;
    if (total) *total = (uint64_t)st.f_blocks * st.f_frsize;
    if (freeBytes) *freeBytes = (uint64_t)st.f_bfree * st.f_frsize;
    return 1;
}
int GetDiskFreeSpaceEx(const uint16_t *dir, uint64_t *avail, uint64_t *total, uint64_t *freeBytes) { return GetDiskFreeSpaceExW(dir, avail, total, freeBytes); }

/* user32: a plain X11 display here is taken as 96 dpi, the 100 % scale. */
uint32_t GetDpiForWindow(void *hwnd) { (void)hwnd; return 96; }
