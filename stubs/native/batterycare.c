/* STAND-IN for the driver DLL of the machine's embedded controller (BatteryCare.dll) and for
 * kernel32's GetSystemPowerStatus: these machines have neither. Mapped by BatteryCareFunction.exe.config.
 * The controller keeps the value it is given in the file $BCF_EC_FILE (default /tmp/bcf-ec), so
 * it survives a restart of the program. The machine and the battery come from settings:
 *   BCF_MACHINE_ID        the machine id (default 0x4B, a supported machine; 0 is unsupported)
 *   BCF_BATTERY_PRESENT   1 when a battery is in (default 1)
 *   BCF_BATTERY_PERCENT   its charge (default 90)
 *   BCF_AC_ONLINE         1 on AC (default 1)
 * A second start of the program calls DoTwice, which prints the window title it was given. */
#include <stdio.h>
#include <stdlib.h>

#define BCF_GET 0
#define BCF_SET 1
#define GET_MACHINE_ID 2

static long setting(const char *name, long fallback)
{
    const char *value = getenv(name);
    return (value != NULL && *value != '\0') ? strtol(value, NULL, 0) : fallback;
}

static const char *ec_file(void)
{
    const char *path = getenv("BCF_EC_FILE");
    return (path != NULL && *path != '\0') ? path : "/tmp/bcf-ec";
}

int BCFCmd(int type, int *value)
{
    FILE *file;
    switch (type) {
    case BCF_GET:
        *value = 0;
        file = fopen(ec_file(), "r");
        if (file != NULL) {
            if (fscanf(file, "%d", value) != 1) {
                *value = 0;
            }
            fclose(file);
        }
        return 1;
    case BCF_SET:
        file = fopen(ec_file(), "w");
        if (file == NULL) {
            return 0;
        }
        fprintf(file, "%d\n", *value);
        fclose(file);
        return 1;
    case GET_MACHINE_ID:
        *value = (int)setting("BCF_MACHINE_ID", 0x4B);
        return 1;
    default:
        return 0;
    }
}

int TestDllExist(void)
{
    return 1;
}

int IsHaveBattery(void)
{
    return setting("BCF_BATTERY_PRESENT", 1) != 0;
}

/* Registry change notices are not sent: the program reads its state when it starts. */
int OpenRegListen(void *window, const unsigned short *key)
{
    return 0;
}

int CloseRegListen(void)
{
    return 0;
}

int DoTwice(const unsigned short *formName)
{
    fputs("DoTwice: ", stdout);
    for (; *formName != 0; formName++) {
        putchar(*formName < 128 ? (char)*formName : '?');
    }
    putchar('\n');
    fflush(stdout);
    return 1;
}

/* SYSTEM_POWER_STATUS: AC line, battery flag (8 = charging, 128 = no battery), percent, ... */
struct power_status {
    unsigned char ac_line_status;
    unsigned char battery_flag;
    unsigned char battery_life_percent;
    unsigned char reserved1;
    int battery_life_time;
    int battery_full_life_time;
};

int GetSystemPowerStatus(struct power_status *status)
{
    int present = setting("BCF_BATTERY_PRESENT", 1) != 0;
    int ac = setting("BCF_AC_ONLINE", 1) != 0;
    int percent = (int)setting("BCF_BATTERY_PERCENT", 90);
    status->ac_line_status = ac ? 1 : 0;
    status->battery_flag = !present ? 128 : (ac && percent < 100 ? 8 : 0);
    status->battery_life_percent = present ? (unsigned char)percent : 255;
    status->reserved1 = 0;
    status->battery_life_time = -1;
    status->battery_full_life_time = -1;
    return 1;
}
