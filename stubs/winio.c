/* Stand-in for the Windows directory calls that HogSpot's scanner makes (kernel32's CreateFileW
   and GetCompressedFileSizeW, ntdll's NtQueryDirectoryFile), done on the Linux file system. It is
   built only off Windows and loaded through the dllmap in HogSpot.exe.config. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define STATUS_BUFFER_OVERFLOW ((int32_t)0x80000005)
#define STATUS_NO_MORE_FILES ((int32_t)0x80000006)
#define STATUS_INVALID_INFO_CLASS ((int32_t)0xC0000003)

typedef struct { int32_t Status; uintptr_t Information; } IO_STATUS_BLOCK;
/* The folder stays open until its listing is done; the path lets a restart open it again. */
typedef struct { DIR *dir; char *path; dev_t dev; } Handle;

/* UTF-16 path to UTF-8, with the \\?\ prefix dropped and \ read as /. */
static char *utf8_path(const uint16_t *w) {
    if (w[0] == '\\' && w[1] == '\\' && w[2] == '?' && w[3] == '\\') w += 4;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* UTF-8 name to UTF-16; a byte that starts no valid sequence gives U+FFFD. Returns the units. */
static size_t utf16_name(const unsigned char *s, uint16_t *w) {
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0, bad = c >= 0x80 && !more;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 63);
        if (bad || more || c > 0x10FFFF) c = 0xFFFD;
        if (c >= 0x10000) { w[n++] = 0xD800 + ((c - 0x10000) >> 10); w[n++] = 0xDC00 + (c & 0x3FF); }
        else w[n++] = c;
    }
    return n;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template) {
    char *path = utf8_path(name);
    DIR *d = opendir(path);
    struct stat st;
    if (!d || fstat(dirfd(d), &st)) {
        if (d) closedir(d);
        free(path);
        return (void *)(intptr_t)-1;
    }
    Handle *h = malloc(sizeof *h);
    h->dir = d;
    h->path = path;
    h->dev = st.st_dev;
    return h;
}

/* Fills class 38 (FILE_ID_FULL_DIR_INFORMATION, name at 80) or class 2 (FILE_FULL_DIR_INFORMATION,
   name at 68) entries: EndOfFile at 40, AllocationSize at 48, attributes at 56, name length at
   60, EaSize at 64 (the reparse tag for a reparse point), FileId at 72. */
int32_t NtQueryDirectoryFile(Handle *h, void *event, void *apc, void *apcContext, IO_STATUS_BLOCK *io, uint8_t *buf, uint32_t len, int32_t cls, uint8_t single, void *mask, uint8_t restart) {
    io->Information = 0;
    if (cls != 38 && cls != 2) return io->Status = STATUS_INVALID_INFO_CLASS;
    uint32_t head = cls == 38 ? 80 : 68, at = 0;
    uint8_t *last = NULL;
    if (restart) {
        if (h->dir) rewinddir(h->dir);
        else h->dir = opendir(h->path);
    }
    while (h->dir) {
        long pos = telldir(h->dir);
        struct dirent *de = readdir(h->dir);
        if (!de) { closedir(h->dir); h->dir = NULL; break; }
        uint16_t name[512];
        uint32_t bytes = utf16_name((const unsigned char *)de->d_name, name) * 2;
        if (at + head + bytes > len) { seekdir(h->dir, pos); break; }
        uint8_t *e = buf + at;
        memset(e, 0, head);
        struct stat st;
        if (fstatat(dirfd(h->dir), de->d_name, &st, AT_SYMLINK_NOFOLLOW) == 0) {
            uint32_t attr = S_ISDIR(st.st_mode) ? 0x10 : 0, tag = 0;
            /* A symbolic link, and a folder on another device (a mount point), are name-surrogate
               reparse points, as Windows lists them. */
            if (S_ISLNK(st.st_mode)) { attr = 0x400; tag = 0xA000000C; }
            else if (attr && st.st_dev != h->dev) { attr |= 0x400; tag = 0xA0000003; }
            *(int64_t *)(e + 40) = st.st_size;
            *(int64_t *)(e + 48) = (int64_t)st.st_blocks * 512;
            *(uint32_t *)(e + 56) = attr;
            *(uint32_t *)(e + 64) = tag;
            if (cls == 38) *(int64_t *)(e + 72) = st.st_ino;
        }
        *(uint32_t *)(e + 60) = bytes;
        memcpy(e + head, name, bytes);
        *(uint32_t *)e = (head + bytes + 7) & ~7u;
        io->Information = at + head + bytes;
        at += *(uint32_t *)e;
        last = e;
        if (single) break;
    }
    if (!last) return io->Status = h->dir ? STATUS_BUFFER_OVERFLOW : STATUS_NO_MORE_FILES;
    *(uint32_t *)last = 0;
    return io->Status = 0;
}

uint32_t GetCompressedFileSizeW(const uint16_t *name, uint32_t *high) {
    char *path = utf8_path(name);
    struct stat st;
    int failed = lstat(path, &st), err = errno;
    free(path);
    if (failed) { errno = err; return 0xFFFFFFFFu; }
    uint64_t bytes = (uint64_t)st.st_blocks * 512;
    *high = bytes >> 32;
    errno = 0;
    return (uint32_t)bytes;
}
