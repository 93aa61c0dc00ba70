/* Wide strings arrive from Windows callers as UTF-16: this makes them UTF-8, with backslashes as
   slashes, the form of a Unix path. */
#include <stddef.h>

static char *utf8(const unsigned short *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text && n + 5 < size; text++) {
        unsigned c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) out[n++] = 0xC0 | c >> 6;
        else if (c < 0x10000) out[n++] = 0xE0 | c >> 12, out[n++] = 0x80 | (c >> 6 & 0x3F);
        else out[n++] = 0xF0 | c >> 18, out[n++] = 0x80 | (c >> 12 & 0x3F), out[n++] = 0x80 | (c >> 6 & 0x3F);
        if (c >= 0x80) out[n++] = 0x80 | (c & 0x3F);
    }
    out[n] = 0;
    return out;
}
