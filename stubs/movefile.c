/* Stand-in for kernel32's MoveFileEx (Windows), which Motor.Reemplazar calls to put a rebuilt file
   in place. Mono maps kernel32.dll to its own internals, which lack it; preparar.sh builds this
   shim and maps MoveFileEx to it in ~/.mono/config. The paths arrive as UTF-16 (CharSet.Unicode);
   the move replaces the target (rename) and returns 0 with errno set when it fails. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static char *utf8(const uint16_t *w) {
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

int MoveFileEx(const uint16_t *desde, const uint16_t *hasta, int flags) {
    (void)flags;
    char *a = utf8(desde), *b = utf8(hasta);
    int r = rename(a, b) == 0;
    free(a);
    free(b);
    return r;
}
