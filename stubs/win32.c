/* Stand-in for the Windows DLLs that NekoList calls, so that it runs under Mono on Linux:
   kernel32's FindFirstFileEx, FindNextFile and FindClose over opendir/readdir/fstatat, and
   shlwapi's StrCmpLogicalW (natural order, case-insensitive, digit runs compared as numbers).
   Built with its soname set to libshlwapi.so and preloaded (LD_PRELOAD), it serves all four. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <wctype.h>

/* WIN32_FIND_DATA as Scanner.cs declares it. */
typedef struct {
    uint32_t attr, createdLow, createdHigh, accessedLow, accessedHigh, writtenLow, writtenHigh, sizeHigh, sizeLow, reserved0, reserved1;
    uint16_t name[260], alt[14];
} FindData;

/* A FILETIME counts 100 ns since 1601. */
static void filetime(struct timespec t, uint32_t *lo, uint32_t *hi) {
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    *lo = (uint32_t)v;
    *hi = (uint32_t)(v >> 32);
}

/* UTF-8 into UTF-16, cut to fit with its terminator. */
static void widen(const char *s, uint16_t *out, int room) {
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < room - 2) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (uint16_t)(0xD800 | c >> 10); c = 0xDC00 | (c & 0x3FF); }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/* UTF-16 into UTF-8, backslashes turned into slashes. */
static char *narrow(const uint16_t *w) {
    size_t len = 0;
    while (w[len]) len++;
    char *s = malloc(len * 3 + 1), *q = s;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = w[i] == '\\' ? '/' : w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *q++ = (char)c;
        else if (c < 0x800) { *q++ = (char)(0xC0 | c >> 6); *q++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *q++ = (char)(0xE0 | c >> 12); *q++ = (char)(0x80 | (c >> 6 & 0x3F)); *q++ = (char)(0x80 | (c & 0x3F)); }
        else { *q++ = (char)(0xF0 | c >> 18); *q++ = (char)(0x80 | (c >> 12 & 0x3F)); *q++ = (char)(0x80 | (c >> 6 & 0x3F)); *q++ = (char)(0x80 | (c & 0x3F)); }
    }
    *q = 0;
    return s;
}

/* The next entry: 0x10 folder, 0x400 symbolic link (also 0x10 when it points at a folder),
   0x2 hidden for a name that starts with a dot. */
static int fill(DIR *dir, FindData *d) {
    struct dirent *e = readdir(dir);
    struct stat st, to;
    if (!e) return 0;
    memset(d, 0, sizeof *d);
    if (fstatat(dirfd(dir), e->d_name, &st, AT_SYMLINK_NOFOLLOW) == 0) {
        if (S_ISDIR(st.st_mode)) d->attr |= 0x10;
        if (S_ISLNK(st.st_mode)) d->attr |= 0x400 | (fstatat(dirfd(dir), e->d_name, &to, 0) == 0 && S_ISDIR(to.st_mode) ? 0x10 : 0);
        if (S_ISREG(st.st_mode)) { d->sizeHigh = (uint32_t)((uint64_t)st.st_size >> 32); d->sizeLow = (uint32_t)st.st_size; }
        filetime(st.st_ctim, &d->createdLow, &d->createdHigh);
        filetime(st.st_atim, &d->accessedLow, &d->accessedHigh);
        filetime(st.st_mtim, &d->writtenLow, &d->writtenHigh);
    }
    if (e->d_name[0] == '.') d->attr |= 0x2;
    widen(e->d_name, d->name, 260);
    return 1;
}

/* path is like \\?\/tmp/x\sub\* ; -1 on failure, with errno as the last error. */
void *FindFirstFileEx(const uint16_t *path, int level, FindData *d, int op, void *filter, int flags) {
    char *p = narrow(path), *s = p;
    size_t n = strlen(p);
    if (strncmp(s, "//?/", 4) == 0) s += 4;
    if (n > 0 && p[n - 1] == '*') p[n - 1] = 0;
    DIR *dir = opendir(s);
    free(p);
    if (!dir) return (void *)-1;
    if (!fill(dir, d)) { closedir(dir); errno = ENOENT; return (void *)-1; }
    return dir;
}

int FindNextFile(void *h, FindData *d) { return fill(h, d); }

int FindClose(void *h) { return closedir(h) == 0; }

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b) {
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *x = a, *y = b;
            while (digit(*x)) x++;
            while (digit(*y)) y++;
            if (x - a != y - b) return x - a < y - b ? -1 : 1;
            for (; a < x; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t ca = towlower(*a), cb = towlower(*b);
        if (ca != cb) return ca < cb ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
