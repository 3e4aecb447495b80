/* Stand-in for the two Windows API calls the launcher makes through DllImport, for Mono on
 * Linux: kernel32 GetLongPathNameW and shell32 SHGetKnownFolderPath. BelvoTix.exe.config maps
 * kernel32.dll and shell32.dll here. Strings are UTF-16, as Mono marshals CharSet.Unicode. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Linux has no short names, so the long form of a path is the path itself. Like Windows, it
 * gives the characters copied, or the buffer size needed when the buffer is too small. */
uint32_t GetLongPathNameW(const uint16_t *path, uint16_t *buffer, uint32_t length)
{
    uint32_t count = 0;
    if (path == NULL) return 0;
    while (path[count] != 0) count++;
    if (buffer == NULL || length <= count) return count + 1;
    memcpy(buffer, path, (count + 1) * sizeof(uint16_t));
    return count;
}

/* The Downloads folder: $XDG_DOWNLOAD_DIR, else ~/Downloads, as UTF-16 allocated with malloc,
 * which Mono's Marshal.FreeCoTaskMem frees. Only plain ASCII and two- and three-byte UTF-8 are
 * expected in these paths. */
int32_t SHGetKnownFolderPath(const void *folder, uint32_t flags, void *token, uint16_t **path)
{
    const char *dir = getenv("XDG_DOWNLOAD_DIR"), *home = getenv("HOME");
    char joined[4096];
    const unsigned char *text;
    size_t size, i, n = 0;
    uint16_t *result;
    (void)folder; (void)flags; (void)token;
    if (dir == NULL || dir[0] == 0) {
        if (home == NULL) return (int32_t)0x80070002;
        if (strlen(home) + 11 >= sizeof joined) return (int32_t)0x80070002;
        strcpy(joined, home);
        strcat(joined, "/Downloads");
        dir = joined;
    }
    text = (const unsigned char *)dir;
    size = strlen(dir);
    result = malloc((size + 1) * sizeof(uint16_t));
    if (result == NULL) return (int32_t)0x8007000E;
    for (i = 0; i < size; n++) {
        if (text[i] < 0x80) result[n] = text[i++];
        else if ((text[i] & 0xE0) == 0xC0 && i + 1 < size) { result[n] = (uint16_t)(((text[i] & 0x1F) << 6) | (text[i + 1] & 0x3F)); i += 2; }
        else if (i + 2 < size) { result[n] = (uint16_t)(((text[i] & 0x0F) << 12) | ((text[i + 1] & 0x3F) << 6) | (text[i + 2] & 0x3F)); i += 3; }
        else result[n] = text[i++];
    }
    result[n] = 0;
    *path = result;
    return 0;
}
