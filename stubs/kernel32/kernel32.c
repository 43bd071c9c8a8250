/*
 * Stand-in for the four kernel32.dll functions that VerifiedPathLease imports, for running the
 * tests off Windows. Built by the test project as kernel32.dll (an ELF shared object) beside the
 * app's assembly; on Windows the app keeps the real kernel32.
 *
 * Handles are file descriptors, strings are UTF-16, BOOL is int, and a failure sets errno, which
 * Marshal.GetLastWin32Error reports. The Win32 behaviour the callers rely on is kept: the last path
 * component is never followed, a directory opens only with backup semantics, and attributes that
 * cannot be stored here stay unset so the caller's read-back sees it.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define OPEN_EXISTING 3u
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define FILE_ATTRIBUTE_READONLY 0x1u
#define FILE_ATTRIBUTE_HIDDEN 0x2u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u
#define FILE_BASIC_INFO_CLASS 0
#define FILE_DISPOSITION_INFO_CLASS 4
/* Seconds from 1601-01-01, where FILETIME starts, to 1970-01-01. */
#define EPOCH_DIFFERENCE 11644473600LL

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t attributes;
    FILETIME creation, last_access, last_write;
    uint32_t volume_serial, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;

typedef struct {
    int64_t creation, last_access, last_write, change;
    uint32_t attributes;
} FILE_BASIC_INFO;

typedef struct { int32_t delete_file; } FILE_DISPOSITION_INFO;

/* UTF-16 to UTF-8; returns 0 when the text does not fit. */
static int to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t used = 0;
    for (; *text; text++) {
        uint32_t code = *text;
        if (code >= 0xD800 && code <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF)
            code = 0x10000 + ((code - 0xD800) << 10) + (*++text - 0xDC00);
        int length = code < 0x80 ? 1 : code < 0x800 ? 2 : code < 0x10000 ? 3 : 4;
        if (used + length >= size)
            return 0;
        if (length == 1) {
            out[used++] = (char)code;
            continue;
        }
        out[used++] = (char)((0xF00 >> length) | (code >> (6 * (length - 1))));
        for (int shift = 6 * (length - 2); shift >= 0; shift -= 6)
            out[used++] = (char)(0x80 | ((code >> shift) & 0x3F));
    }
    out[used] = '\0';
    return 1;
}

/* UTF-8 to UTF-16 into out when it fits; returns the length in UTF-16 units either way. */
static size_t to_utf16(const unsigned char *text, uint16_t *out, size_t size)
{
    size_t used = 0;
    while (*text) {
        uint32_t code = *text++;
        int extra = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        code &= extra ? 0x3F >> extra : 0x7F;
        for (; extra && (*text & 0xC0) == 0x80; extra--)
            code = (code << 6) | (*text++ & 0x3F);
        if (code >= 0x10000) {
            if (used + 2 < size) {
                out[used] = (uint16_t)(0xD800 + ((code - 0x10000) >> 10));
                out[used + 1] = (uint16_t)(0xDC00 + ((code - 0x10000) & 0x3FF));
            }
            used += 2;
        } else {
            if (used + 1 < size)
                out[used] = (uint16_t)code;
            used++;
        }
    }
    return used;
}

/* The path a descriptor resolves to, as the kernel keeps it. */
static int descriptor_path(int fd, char *path, size_t size)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t length = readlink(link, path, size - 1);
    if (length < 0)
        return 0;
    path[length] = '\0';
    return 1;
}

static void to_filetime(struct timespec time, FILETIME *out)
{
    uint64_t ticks = (uint64_t)(time.tv_sec + EPOCH_DIFFERENCE) * 10000000u + (uint64_t)time.tv_nsec / 100u;
    out->low = (uint32_t)ticks;
    out->high = (uint32_t)(ticks >> 32);
}

intptr_t CreateFileW(const uint16_t *file_name, uint32_t desired_access, uint32_t share_mode, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    (void)desired_access; (void)share_mode; (void)security; (void)template_file;
    char path[PATH_MAX];
    if (disposition != OPEN_EXISTING) {
        errno = EINVAL;
        return -1;
    }
    if (!to_utf8(file_name, path, sizeof path)) {
        errno = ENAMETOOLONG;
        return -1;
    }

    int no_follow = (flags & FILE_FLAG_OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0;
    int fd = open(path, O_RDONLY | O_CLOEXEC | no_follow);
    /* A symbolic link is opened itself, as a reparse point is on Windows. */
    if (fd < 0 && errno == ELOOP && no_follow)
        fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
    if (fd < 0)
        return -1;

    struct stat status;
    int error = fstat(fd, &status) != 0 ? errno
        : S_ISDIR(status.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS) ? EISDIR : 0;
    if (error) {
        close(fd);
        errno = error;
        return -1;
    }
    return fd;
}

uint32_t GetFinalPathNameByHandleW(intptr_t file, uint16_t *buffer, uint32_t size, uint32_t flags)
{
    (void)flags;
    char path[PATH_MAX];
    if (!descriptor_path((int)file, path, sizeof path))
        return 0;
    size_t length = to_utf16((const unsigned char *)path, buffer, size);
    if (length >= size)
        return (uint32_t)length + 1;
    buffer[length] = 0;
    return (uint32_t)length;
}

int GetFileInformationByHandle(intptr_t file, BY_HANDLE_FILE_INFORMATION *information)
{
    struct stat status;
    char path[PATH_MAX];
    if (fstat((int)file, &status) != 0 || !descriptor_path((int)file, path, sizeof path))
        return 0;

    /* The same rules .NET's File.GetAttributes applies on Linux. */
    const char *name = strrchr(path, '/');
    name = name ? name + 1 : path;
    uint32_t attributes = 0;
    if (S_ISDIR(status.st_mode))
        attributes |= FILE_ATTRIBUTE_DIRECTORY;
    if (S_ISLNK(status.st_mode))
        attributes |= FILE_ATTRIBUTE_REPARSE_POINT;
    if (!(status.st_mode & S_IWUSR))
        attributes |= FILE_ATTRIBUTE_READONLY;
    if (name[0] == '.')
        attributes |= FILE_ATTRIBUTE_HIDDEN;

    memset(information, 0, sizeof *information);
    information->attributes = attributes ? attributes : FILE_ATTRIBUTE_NORMAL;
    /* Linux keeps no creation time here; the status change time stands in. */
    to_filetime(status.st_ctim, &information->creation);
    to_filetime(status.st_atim, &information->last_access);
    to_filetime(status.st_mtim, &information->last_write);
    information->volume_serial = (uint32_t)status.st_dev;
    information->size_high = (uint32_t)((uint64_t)status.st_size >> 32);
    information->size_low = (uint32_t)status.st_size;
    information->links = (uint32_t)status.st_nlink;
    information->index_high = (uint32_t)((uint64_t)status.st_ino >> 32);
    information->index_low = (uint32_t)status.st_ino;
    return 1;
}

int SetFileInformationByHandle(intptr_t file, int information_class, void *information, uint32_t size)
{
    struct stat status;
    if (fstat((int)file, &status) != 0)
        return 0;

    if (information_class == FILE_DISPOSITION_INFO_CLASS && size >= sizeof(FILE_DISPOSITION_INFO)) {
        char path[PATH_MAX];
        if (!((FILE_DISPOSITION_INFO *)information)->delete_file)
            return 1;
        if (!descriptor_path((int)file, path, sizeof path))
            return 0;
        return (S_ISDIR(status.st_mode) ? rmdir(path) : unlink(path)) == 0;
    }

    if (information_class == FILE_BASIC_INFO_CLASS && size >= sizeof(FILE_BASIC_INFO)) {
        /* Only ReadOnly maps to permission bits; Hidden, System and the rest are not kept. */
        mode_t mode = status.st_mode & 07777;
        mode = (((FILE_BASIC_INFO *)information)->attributes & FILE_ATTRIBUTE_READONLY)
            ? mode & ~(mode_t)(S_IWUSR | S_IWGRP | S_IWOTH)
            : mode | S_IWUSR;
        return fchmod((int)file, mode) == 0;
    }

    errno = EINVAL;
    return 0;
}
