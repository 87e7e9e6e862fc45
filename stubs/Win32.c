/* Stand-in for the KERNEL32 functions the module calls: UTF-8 (code page 65001) conversion and pointer encoding. */
#include <stdint.h>
#include <string.h>

/*
 * Both conversions: a length of -1 means NUL-terminated input, and the NUL is converted and counted;
 * an output length of 0 only measures. A too small output buffer gives 0. Malformed input becomes U+FFFD.
 */
int MultiByteToWideChar(unsigned codePage, unsigned flags, const unsigned char *src, int srcLen, uint16_t *dst, int dstLen)
{
    const unsigned char *end;
    int n = 0;
    (void)codePage;
    (void)flags;
    end = src + (srcLen < 0 ? (int)strlen((const char *)src) + 1 : srcLen);
    while (src < end) {
        uint32_t c = *src++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        int units;
        if (c >= 0x80 && c < 0xC0)
            c = 0xFFFD;
        else
            c &= 0xFF >> (extra + 1 + (extra > 0));
        for (; extra && src < end && (*src & 0xC0) == 0x80; extra--)
            c = (c << 6) | (*src++ & 0x3F);
        if (extra || c > 0x10FFFF)
            c = 0xFFFD;
        units = c > 0xFFFF ? 2 : 1;
        if (dstLen) {
            if (n + units > dstLen)
                return 0;
            if (units == 2) {
                dst[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
                dst[n + 1] = (uint16_t)(0xDC00 + (c & 0x3FF));
            } else {
                dst[n] = (uint16_t)c;
            }
        }
        n += units;
    }
    return n;
}

int WideCharToMultiByte(unsigned codePage, unsigned flags, const uint16_t *src, int srcLen, char *dst, int dstLen,
                        const char *defaultChar, int *usedDefaultChar)
{
    int i, k, n = 0;
    (void)codePage;
    (void)flags;
    (void)defaultChar;
    (void)usedDefaultChar;
    if (srcLen < 0)
        for (srcLen = 1; src[srcLen - 1]; srcLen++) {}
    for (i = 0; i < srcLen; i++) {
        uint32_t c = src[i];
        int bytes;
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < srcLen && src[i + 1] >= 0xDC00 && src[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (src[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        bytes = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (dstLen) {
            if (n + bytes > dstLen)
                return 0;
            dst[n] = (char)(bytes == 1 ? c : ((0xFF00 >> bytes) & 0xFF) | (c >> (6 * (bytes - 1))));
            for (k = 1; k < bytes; k++)
                dst[n + k] = (char)(0x80 | ((c >> (6 * (bytes - 1 - k))) & 0x3F));
        }
        n += bytes;
    }
    return n;
}

/* A reversible encoding: DecodePointer(EncodePointer(p)) == p. */
void *EncodePointer(void *p)
{
    return (void *)((uintptr_t)p ^ (uintptr_t)0x5DEECE66DA3B9F1ULL);
}

void *DecodePointer(void *p)
{
    return EncodePointer(p);
}
