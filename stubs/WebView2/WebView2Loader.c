/* STAND-IN for WebView2Loader.dll, the native part of the WebView2 stand-in (see WebView2.cs).
 * Built as a shared library off Windows. It is the file the Lanvedor host carries as its loader
 * resource, and it also answers the host's kernel32 LoadLibrary call, which Mono cannot reach:
 * Lanvedor.exe.config maps that one entry here. LoadLibraryW takes the UTF-16 path the host
 * passes and loads the library with dlopen. */
#include <dlfcn.h>
#include <stdlib.h>

void *LoadLibraryW(const unsigned short *pfad)
{
    size_t n = 0, i = 0;
    char *utf8;
    void *modul;
    if (pfad == NULL) return NULL;
    while (pfad[n]) n++;
    utf8 = malloc(n * 3 + 1);
    if (utf8 == NULL) return NULL;
    for (size_t k = 0; k < n; k++) {
        unsigned int c = pfad[k];
        if (c >= 0xD800 && c < 0xDC00 && k + 1 < n && pfad[k + 1] >= 0xDC00 && pfad[k + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (pfad[++k] - 0xDC00);
        if (c < 0x80) utf8[i++] = (char)c;
        else if (c < 0x800) { utf8[i++] = (char)(0xC0 | c >> 6); utf8[i++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[i++] = (char)(0xE0 | c >> 12); utf8[i++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[i++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[i++] = (char)(0xF0 | c >> 18); utf8[i++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[i++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[i++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[i] = 0;
    modul = dlopen(utf8, RTLD_NOW);
    free(utf8);
    return modul;
}
