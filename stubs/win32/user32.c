/* Stands in for user32.dll (window messages, windows, icons, DPI) on this Linux machine:
 * there is no other window to find and the screen runs at 96 DPI.
 * Windows' UINT/DWORD/BOOL are 32-bit; WCHAR strings are UTF-16 (uint16_t). */
#include <stdint.h>
#include <stddef.h>

/* A registered message id in 0xC000-0xFFFF, from an FNV-1a hash of the name, case folded
 * like Windows' atom names. */
uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (!name) return 0;
    for (; *name; name++) {
        uint16_t c = *name;
        if (c >= 'a' && c <= 'z') c -= 32;
        h = (h ^ c) * 16777619u;
    }
    return 0xC000 + (h % 0x4000);
}

void *FindWindowW(const uint16_t *className, const uint16_t *windowName) { return NULL; }

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    if (pid) *pid = 0;
    return 0;
}

int32_t PostMessageW(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return 1; }
int32_t SetForegroundWindow(void *hwnd) { return 1; }
int32_t AllowSetForegroundWindow(uint32_t pid) { return 1; }
int32_t DestroyIcon(void *icon) { return 1; }
uint32_t GetDpiForWindow(void *hwnd) { return 96; }
uint32_t GetDpiForSystem(void) { return 96; }

#define SM_CXICON 11
#define SM_CXSMICON 49

int32_t GetSystemMetricsForDpi(int32_t index, uint32_t dpi)
{
    if (index == SM_CXSMICON) return (int32_t)(16 * dpi / 96);
    if (index == SM_CXICON) return (int32_t)(32 * dpi / 96);
    return 0;
}
