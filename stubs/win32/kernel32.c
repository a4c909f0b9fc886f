/* Stands in for the kernel32.dll calls that Mono itself does not provide: the power status
 * read from /sys/class/power_supply, the working set trim, and the package identity (none). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>

#define APPMODEL_ERROR_NO_PACKAGE 15700

typedef struct {
    uint8_t ACLineStatus;
    uint8_t BatteryFlag;
    uint8_t BatteryLifePercent;
    uint8_t SystemStatusFlag;
    uint32_t BatteryLifeTime;
    uint32_t BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* The first line of /sys/class/power_supply/NAME/FILE, or "" when there is none. */
static void attr(const char *name, const char *file, char *out, int size)
{
    char path[512];
    snprintf(path, sizeof path, "/sys/class/power_supply/%s/%s", name, file);
    out[0] = 0;
    FILE *f = fopen(path, "r");
    if (!f) return;
    if (!fgets(out, size, f)) out[0] = 0;
    fclose(f);
    out[strcspn(out, "\n")] = 0;
}

int32_t GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    int ac = -1, percent = -1, charging = 0, discharging = 0;
    char type[64], v[64];
    DIR *dir = opendir("/sys/class/power_supply");
    struct dirent *e;
    while (dir && (e = readdir(dir))) {
        if (e->d_name[0] == '.') continue;
        attr(e->d_name, "type", type, sizeof type);
        if (strcmp(type, "Mains") == 0) {
            attr(e->d_name, "online", v, sizeof v);
            if (strcmp(v, "1") == 0) ac = 1; else if (ac < 0) ac = 0;
        } else if (strcmp(type, "Battery") == 0 && percent < 0) {
            attr(e->d_name, "capacity", v, sizeof v);
            if (!v[0]) continue;
            percent = atoi(v);
            attr(e->d_name, "status", v, sizeof v);
            charging = strcmp(v, "Charging") == 0;
            discharging = strcmp(v, "Discharging") == 0;
        }
    }
    if (dir) closedir(dir);
    /* Without a mains supply to ask, a machine without a battery runs on mains. */
    if (ac < 0) ac = percent < 0 || !discharging;
    memset(s, 0, sizeof *s);
    s->ACLineStatus = (uint8_t)ac;
    if (percent < 0) {
        s->BatteryFlag = 128;           /* no system battery */
        s->BatteryLifePercent = 255;    /* unknown */
    } else {
        if (percent > 100) percent = 100;
        s->BatteryLifePercent = (uint8_t)percent;
        s->BatteryFlag = (percent > 66 ? 1 : 0) | (percent < 33 ? 2 : 0) | (percent < 5 ? 4 : 0) | (charging ? 8 : 0);
    }
    s->BatteryLifeTime = s->BatteryFullLifeTime = 0xFFFFFFFFu; /* unknown */
    return 1;
}

int32_t SetProcessWorkingSetSize(void *process, intptr_t minimum, intptr_t maximum) { return 1; }

int32_t GetCurrentPackageFullName(uint32_t *length, uint16_t *name)
{
    if (length) *length = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}
