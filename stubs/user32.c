/* Stand-in for user32.dll's MessageBoxW on Linux: prints the box to standard output and, for an
   OK/Cancel box, reads the answer from standard input ("ok" is OK; anything else, or end of
   input, is Cancel). Build: cc -shared -fPIC -o stubs/libuser32.dll.so stubs/user32.c */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static void put_utf16(const uint16_t *s)
{
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    char line[64];
    (void)owner;
    printf("[ ");
    put_utf16(caption);
    printf(" ]\n");
    put_utf16(text);
    printf("\n");
    if ((type & 0xF) != 1)
        return 1;
    printf("Type ok or cancel: ");
    fflush(stdout);
    if (!fgets(line, sizeof line, stdin))
        return 2;
    line[strcspn(line, "\r\n")] = '\0';
    return strcasecmp(line, "ok") == 0 ? 1 : 2;
}
