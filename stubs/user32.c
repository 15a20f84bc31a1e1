/* Stand-in for Windows' user32 taskbar call: prints each FlashWindowEx request. Built as libuser32.so. */
#include <stdio.h>
#include <stdint.h>

typedef struct {
    uint32_t cbSize;
    void *hwnd;
    uint32_t dwFlags;
    uint32_t uCount;
    uint32_t dwTimeout;
} FLASHWINFO;

int FlashWindowEx(FLASHWINFO *info)
{
    printf("user32 FlashWindowEx hwnd=%p flags=%u count=%u\n", info->hwnd, info->dwFlags, info->uCount);
    fflush(stdout);
    return 1;
}
