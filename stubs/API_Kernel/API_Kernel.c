/*
 * Stand-in for the product's native API_Kernel.dll (device access), built as libAPI_Kernel.so for
 * mono. It has only the entry points the host calls. Device data come from the device
 * description file that the setting PELRAVEL_DEVICE names (default stubs/device.ini), lines of
 * Key=Value: Manufacturer, Model, Board, Serial, Chassis (Notebook, Desktop or AIO), PCB_Ver,
 * LCID, and HID (device IDs present, comma-separated).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t Platform_Type;
    uint16_t Platform_Manufacturer[128], Model[128], MKT[128], SN[128], PCB_Ver[32];
    uint32_t OS_LCID, UI_Platform;
    int32_t Is64Bit, IsIntel, IsPrestige, IsTMode;
    uint16_t Processor[128];
    int32_t CoreAndThread;
    uint16_t Paths[8][260];
} PlatformInfo;

static char device[8][256];
static const char *keys[8] = { "Manufacturer", "Model", "Board", "Serial", "Chassis", "PCB_Ver", "LCID", "HID" };

static void load_device(void)
{
    const char *path = getenv("PELRAVEL_DEVICE");
    FILE *f = fopen(path ? path : "stubs/device.ini", "r");
    char line[512];
    memset(device, 0, sizeof(device));
    if (!f) return;
    while (fgets(line, sizeof(line), f)) {
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        line[strcspn(line, "\r\n")] = 0;
        eq[1 + strcspn(eq + 1, "\r\n")] = 0;
        for (int i = 0; i < 8; i++)
            if (strcmp(line, keys[i]) == 0) snprintf(device[i], sizeof(device[i]), "%s", eq + 1);
    }
    fclose(f);
}

static void put(uint16_t *dst, size_t size, const char *src)
{
    size_t i = 0;
    for (; src[i] && i + 1 < size; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}

void InitAPI(void) { load_device(); }

void DestoryAPI(void) { }

/* SMBIOS tables are not parsed: the device description stands for them. */
void Init_SMBIOSData(uint8_t major, uint8_t minor, void *data, uint32_t len) { (void)major; (void)minor; (void)data; (void)len; }

void GetPlatformInfo(PlatformInfo *info)
{
    const char *chassis = device[4];
    info->Platform_Type = strcmp(chassis, "Notebook") == 0 ? 1 : strcmp(chassis, "Desktop") == 0 ? 2 : strcmp(chassis, "AIO") == 0 ? 3 : 0;
    put(info->Platform_Manufacturer, 128, device[0]);
    put(info->Model, 128, device[1]);
    put(info->MKT, 128, device[1]);
    put(info->SN, 128, device[3]);
    put(info->PCB_Ver, 32, device[5][0] ? device[5] : "0.0");
    info->OS_LCID = device[6][0] ? (uint32_t)atoi(device[6]) : 1033;
}

/* Number of the given device IDs that the description's HID list holds (upper-case match of the prefix). */
/* The interface GUID comes by value, as the 16-byte struct that the caller declares. */
typedef struct { uint8_t bytes[16]; } guid_t;

int IsDeviceExist(guid_t guid, uint16_t **ids, int count)
{
    int found = 0;
    (void)guid;
    for (int i = 0; i < count; i++) {
        char id[256];
        size_t n = 0;
        for (; ids[i][n] && n + 1 < sizeof(id); n++) id[n] = (char)ids[i][n];
        id[n] = 0;
        if (n && strstr(device[7], id)) found++;
    }
    return found;
}
