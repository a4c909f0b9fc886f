/* Stands in for shell32.dll's notification area on this Linux machine: Shell_NotifyIconW
 * accepts every icon and prints each tooltip and balloon it is given to stderr, one line each;
 * SHQueryUserNotificationState says notifications are accepted. */
#include <stdint.h>
#include <stdio.h>

#define NIM_ADD 0
#define NIM_MODIFY 1
#define NIF_TIP 0x04
#define NIF_INFO 0x10
#define QUNS_ACCEPTS_NOTIFICATIONS 5

/* NOTIFYICONDATAW as on Win64: pointers 8 bytes, UINT/DWORD 4, WCHAR 2. */
typedef struct {
    uint32_t cbSize;
    void *hWnd;
    uint32_t uID;
    uint32_t uFlags;
    uint32_t uCallbackMessage;
    void *hIcon;
    uint16_t szTip[128];
    uint32_t dwState;
    uint32_t dwStateMask;
    uint16_t szInfo[256];
    uint32_t uVersion;
    uint16_t szInfoTitle[64];
    uint32_t dwInfoFlags;
    struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guidItem;
    void *hBalloonIcon;
} NOTIFYICONDATAW;

/* Writes a UTF-16 string as UTF-8, a line break as " | ". */
static void put(const uint16_t *s, int max)
{
    for (int i = 0; i < max && s[i]; i++) {
        uint32_t c = s[i];
        if (c == '\r') continue;
        if (c == '\n') { fputs(" | ", stderr); continue; }
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < max && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), stderr); fputc(0x80 | (c & 0x3F), stderr); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), stderr); fputc(0x80 | ((c >> 6) & 0x3F), stderr); fputc(0x80 | (c & 0x3F), stderr); }
        else { fputc(0xF0 | (c >> 18), stderr); fputc(0x80 | ((c >> 12) & 0x3F), stderr); fputc(0x80 | ((c >> 6) & 0x3F), stderr); fputc(0x80 | (c & 0x3F), stderr); }
    }
}

int32_t Shell_NotifyIconW(uint32_t message, NOTIFYICONDATAW *d)
{
    if (!d) return 0;
    /* Only ADD and MODIFY show what they carry; SETVERSION and DELETE ignore the flags. */
    if (message == NIM_ADD || message == NIM_MODIFY) {
        if (d->uFlags & NIF_TIP) {
            fputs("tray tooltip: ", stderr); put(d->szTip, 128); fputc('\n', stderr);
        }
        if (d->uFlags & NIF_INFO) {
            fputs("tray balloon: ", stderr); put(d->szInfoTitle, 64);
            fputs(": ", stderr); put(d->szInfo, 256); fputc('\n', stderr);
        }
        fflush(stderr);
    }
    return 1;
}

int32_t SHQueryUserNotificationState(int32_t *state)
{
    *state = QUNS_ACCEPTS_NOTIFICATIONS;
    return 0; /* S_OK */
}
