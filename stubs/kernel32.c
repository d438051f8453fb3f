/* Stand-in for the two kernel32 calls NativeProbe makes, outside Windows: LoadLibraryW loads a
 * library with dlopen, SetDllDirectoryW is accepted. Paths arrive as UTF-16. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* UTF-16 to UTF-8, for the path handed to dlopen. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    char *out;
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++)
    {
        uint32_t c = s[k];
        if (c >= 0xD800 && c < 0xDC00 && s[k + 1] >= 0xDC00 && s[k + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++k] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return out;
}

void *LoadLibraryW(const uint16_t *path)
{
    char *p;
    void *h;
    if (!path) return NULL;
    p = to_utf8(path);
    h = dlopen(p, RTLD_NOW | RTLD_GLOBAL);
    free(p);
    return h;
}

int SetDllDirectoryW(const uint16_t *path) { (void)path; return 1; }
