/* Windows API stand-in: the helpers that win32.h declares. */
#include "win32.h"

char *w_to_utf8(const WCHAR *w, char *out, size_t n)
{
    size_t o = 0;
    for (; w && *w; w++)
    {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (o + len >= n) break;
        if (len == 1) { out[o++] = (char)c; continue; }
        for (int i = len - 1; i > 0; i--) out[o + i] = (char)(0x80 | ((c >> (6 * (len - 1 - i))) & 0x3F));
        out[o] = (char)((0xF00 >> len) | (c >> (6 * (len - 1))));
        o += len;
    }
    if (n) out[o] = 0;
    return out;
}

size_t utf8_to_w(const char *s, WCHAR *out)
{
    size_t o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            if (out) { out[o] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[o + 1] = (WCHAR)(0xDC00 + (c & 0x3FF)); }
            o += 2;
        }
        else { if (out) out[o] = (WCHAR)c; o++; }
    }
    if (out) out[o] = 0;
    return o + 1;
}
