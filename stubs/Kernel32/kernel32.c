/*
 * Stands in for the two Windows kernel32 calls the voice loader makes (SetDllDirectoryW and
 * LoadLibraryW), as libkernel32.so, which .NET finds for [DllImport("kernel32")] off Windows.
 * Nothing is loaded: a library "loads" when its file can be read, and a failure leaves errno set,
 * which Marshal.GetLastWin32Error reports (ENOENT is 2, as ERROR_FILE_NOT_FOUND).
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* UTF-16 to UTF-8, into a new buffer the caller frees. */
static char *narrow(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

static char *dll_directory;

int SetDllDirectoryW(const uint16_t *path)
{
    struct stat st = {0};
    char *dir = path ? narrow(path) : NULL;
    if (dir && (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))) {
        if (S_ISREG(st.st_mode)) errno = ENOTDIR;
        free(dir);
        return 0;
    }
    free(dll_directory);
    dll_directory = dir;
    return 1;
}

void *LoadLibraryW(const uint16_t *path)
{
    char *file = narrow(path);
    if (file[0] != '/' && dll_directory) {
        char *full = malloc(strlen(dll_directory) + strlen(file) + 2);
        strcpy(full, dll_directory);
        strcat(full, "/");
        strcat(full, file);
        free(file);
        file = full;
    }
    if (access(file, R_OK) != 0) {
        free(file);
        return NULL;
    }
    /* The handle is the library's path, kept for the life of the process like a loaded module. */
    return file;
}
