/*
 * Stand-in for irprops.cpl, the Windows Bluetooth API: it is not that library and drives no
 * radio. It exports BluetoothFindFirstDevice, BluetoothFindNextDevice and
 * BluetoothFindDeviceClose and lists the paired devices from the plain text file that the
 * environment variable IRPROPS_STUB_DEVICES names, one "MAC name" a line
 * ("00:1A:7D:DA:71:13 Phone"). An unset variable or a missing file means no paired device.
 * Names are taken one byte a character.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct
{
    uint32_t dwSize;
    int32_t  fReturnAuthenticated;
    int32_t  fReturnRemembered;
    int32_t  fReturnUnknown;
    int32_t  fReturnConnected;
    int32_t  fIssueInquiry;
    uint8_t  cTimeoutMultiplier;
    void    *hRadio;
} BLUETOOTH_DEVICE_SEARCH_PARAMS;

typedef struct
{
    uint32_t   dwSize;
    uint64_t   Address;
    uint32_t   ulClassofDevice;
    int32_t    fConnected;
    int32_t    fRemembered;
    int32_t    fAuthenticated;
    SYSTEMTIME stLastSeen;
    SYSTEMTIME stLastUsed;
    uint16_t   szName[248];
} BLUETOOTH_DEVICE_INFO;

/* Reads the next "MAC name" line of the file into info; lines that don't start with a MAC are skipped. */
static int ReadNextDevice(FILE *devices, BLUETOOTH_DEVICE_INFO *info)
{
    char         line[512];
    unsigned int b[6];
    int          nameStart, i;

    if (info->dwSize != sizeof(BLUETOOTH_DEVICE_INFO))
    {
        return 0;
    }
    while (fgets(line, sizeof(line), devices) != NULL)
    {
        if (sscanf(line, "%2x:%2x:%2x:%2x:%2x:%2x %n", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &nameStart) < 6)
        {
            continue;
        }
        memset(info, 0, sizeof(BLUETOOTH_DEVICE_INFO));
        info->dwSize = sizeof(BLUETOOTH_DEVICE_INFO);
        for (i = 0; i < 6; i++)
        {
            info->Address = (info->Address << 8) | b[i];
        }
        line[strcspn(line, "\r\n")] = '\0';
        for (i = 0; i < 247 && line[nameStart + i] != '\0'; i++)
        {
            info->szName[i] = (uint8_t)line[nameStart + i];
        }
        info->fAuthenticated = 1;
        info->fRemembered    = 1;
        return 1;
    }
    return 0;
}

void *BluetoothFindFirstDevice(BLUETOOTH_DEVICE_SEARCH_PARAMS *searchParams, BLUETOOTH_DEVICE_INFO *info)
{
    const char *path = getenv("IRPROPS_STUB_DEVICES");
    FILE       *devices;

    if (searchParams->dwSize != sizeof(BLUETOOTH_DEVICE_SEARCH_PARAMS) || path == NULL)
    {
        return NULL;
    }
    devices = fopen(path, "r");
    if (devices != NULL && !ReadNextDevice(devices, info))
    {
        fclose(devices);
        devices = NULL;
    }
    return devices;
}

int BluetoothFindNextDevice(void *hFind, BLUETOOTH_DEVICE_INFO *info)
{
    return ReadNextDevice((FILE *)hFind, info);
}

int BluetoothFindDeviceClose(void *hFind)
{
    return fclose((FILE *)hFind) == 0;
}
