/* Stand-in for the one Windows user32 call the program makes, MessageBox, so that it runs under
 * Mono off Windows. Instead of a window it prints "caption: text" on one line to standard error and
 * answers 1 (OK) at once. The strings come as UTF-16 (CharSet.Unicode). Built as libuser32.so,
 * which Mono loads for [DllImport("user32.dll")]. */
#include <stdint.h>
#include <stdio.h>

static void print_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) {
            fputc(c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | c >> 6, stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | c >> 12, stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | c >> 18, stderr);
            fputc(0x80 | (c >> 12 & 0x3F), stderr);
            fputc(0x80 | (c >> 6 & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBox(void *owner, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)owner;
    (void)type;
    print_utf16(caption);
    fputs(": ", stderr);
    print_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
