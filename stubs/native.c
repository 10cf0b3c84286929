/*
 * Stand-in for the Windows side of src/JalroFen.cs on this machine: one shared object loaded under the
 * names setupapi.dll, cfgmgr32.dll, newdev.dll and advapi32.dll, with only the functions the tool calls
 * (advapi32 as Mono's Win32RegistryApi calls it). The machine, its devices and the cable are the
 * line-based state file named by JALROFEN_STATE (format in README.md); every change is written back to
 * it at once. A failing call returns its failure value and sets errno to the Windows error, which Mono
 * hands to Marshal.GetLastWin32Error. Structs follow the 64-bit layout of the C# declarations.
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAXN 64
#define DIGCF_PRESENT 0x2
#define DIOD_INHERIT_CLASSDRVS 0x2
#define SPDRP_SERVICE 0x4
#define DIF_PROPERTYCHANGE 0x12
#define DICS_PROPCHANGE 0x3
#define DI_NEEDRESTART 0x80
#define DI_ENUMSINGLEINF 0x10000
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define KEY_BASE 0x1000
#define FAIL(result) int failed_ = failing(__func__); if (failed_) { errno = failed_; return result; }

typedef uint16_t WCHAR;
typedef struct { char id[256], service[64], inf[64]; int present, isSigned, stuck; } Device;
/* A multi-string value of a device's hardware key, as items each ending in a null, then one more. */
typedef struct { int dev; char name[64], data[1026]; } Value;
typedef struct { int dev; char guid[40]; } Interface;
typedef struct { char inf[260], hardwareId[200]; } Driver;
typedef struct { char function[64]; int error; } Failure;

typedef struct { uint32_t cbSize; uint8_t classGuid[16]; uint32_t devInst; uintptr_t reserved; } DevInfo;
typedef struct { uint32_t cbSize, flags, flagsEx; void *hwnd, *handler, *context, *queue; uintptr_t classInstallReserved; uint32_t reserved; WCHAR driverPath[260]; } InstallParams;
typedef struct { uint32_t cbSize, driverType; uintptr_t reserved; WCHAR description[256], mfgName[256], providerName[256]; uint32_t date[2]; uint64_t version; } DrvInfo;
typedef struct { uint32_t cbSize, infDate[2], compatIDsOffset, compatIDsLength; uintptr_t reserved; WCHAR sectionName[256], infFileName[260], drvDescription[256], hardwareID[1]; } DrvDetail;

/* Install parameters and driver list of a set, or of one device in it. */
typedef struct { uint32_t flags, flagsEx; WCHAR path[260]; int ndrv, drv[MAXN]; } Node;
typedef struct { Node node; int dev, change[5]; } Member;
typedef struct { Node node; int n; Member m[MAXN]; } Set;

static Device devs[MAXN]; static Value vals[MAXN]; static Interface ifs[MAXN]; static Driver drvs[MAXN]; static Failure fails[MAXN];
static int ndev, nval, nif, ndrv, nfail, reboot, loaded;

static int fail(int code) { errno = code; return 0; }
static void narrow(char *out, const WCHAR *in, int max) { int i = 0; for (; in && in[i] && i < max - 1; i++) out[i] = (char)in[i]; out[i] = 0; }
static void widen(WCHAR *out, const char *in, int n) { for (int i = 0; i < n; i++) out[i] = (unsigned char)in[i]; }
static int multiLength(const char *s) { const char *p = s; while (*p) p += strlen(p) + 1; return p - s + 1; }
static int find(const char *id) { for (int i = 0; i < ndev; i++) if (!strcasecmp(devs[i].id, id)) return i; return -1; }

static Value *value(int dev, const char *name)
{
    for (int i = 0; i < nval; i++) if (vals[i].dev == dev && !strcasecmp(vals[i].name, name)) return &vals[i];
    return NULL;
}

static void addInterface(int dev, const char *guid)
{
    if (nif < MAXN) { ifs[nif].dev = dev; snprintf(ifs[nif++].guid, sizeof ifs->guid, "%s", guid); }
}

static void load(void)
{
    if (loaded++) return;
    const char *path = getenv("JALROFEN_STATE"); FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) { fprintf(stderr, "JALROFEN_STATE: no machine state file to read\n"); return; }
    char line[2048], *t[40];
    while (fgets(line, sizeof line, f))
    {
        int n = 0; for (char *p = strtok(line, " \t\r\n"); p && n < 40; p = strtok(NULL, " \t\r\n")) t[n++] = p;
        int dev = n > 2 ? find(t[1]) : -1;
        if (n == 0) continue;
        else if (n == 1 && !strcmp(t[0], "reboot")) reboot = 1;
        else if (n == 3 && !strcmp(t[0], "fail") && nfail < MAXN) { snprintf(fails[nfail].function, 64, "%s", t[1]); fails[nfail++].error = atoi(t[2]); }
        else if (n == 3 && !strcmp(t[0], "driver") && ndrv < MAXN) { snprintf(drvs[ndrv].inf, 260, "%s", t[1]); snprintf(drvs[ndrv++].hardwareId, 200, "%s", t[2]); }
        else if (n >= 6 && !strcmp(t[0], "device") && ndev < MAXN)
        {
            Device *d = &devs[ndev++]; snprintf(d->id, sizeof d->id, "%s", t[1]); d->present = !strcmp(t[2], "present");
            snprintf(d->service, sizeof d->service, "%s", strcmp(t[3], "-") ? t[3] : ""); snprintf(d->inf, sizeof d->inf, "%s", strcmp(t[4], "-") ? t[4] : "");
            d->isSigned = !strcmp(t[5], "signed"); d->stuck = n > 6 && !strcmp(t[6], "stuck");
        }
        else if (dev >= 0 && !strcmp(t[0], "value") && nval < MAXN)
        {
            Value *v = &vals[nval++]; v->dev = dev; snprintf(v->name, sizeof v->name, "%s", t[2]);
            int k = 0; for (int i = 3; i < n && k + strlen(t[i]) + 2 < sizeof v->data; i++) { strcpy(v->data + k, t[i]); k += strlen(t[i]) + 1; }
            v->data[k] = 0;
        }
        else if (dev >= 0 && n == 3 && !strcmp(t[0], "interface")) addInterface(dev, t[2]);
        else fprintf(stderr, "JALROFEN_STATE: line not understood: %s\n", t[0]);
    }
    fclose(f);
}

static void save(void)
{
    FILE *f = fopen(getenv("JALROFEN_STATE"), "w"); if (!f) return;
    if (reboot) fputs("reboot\n", f);
    for (int i = 0; i < nfail; i++) fprintf(f, "fail %s %d\n", fails[i].function, fails[i].error);
    for (int i = 0; i < ndrv; i++) fprintf(f, "driver %s %s\n", drvs[i].inf, drvs[i].hardwareId);
    for (int i = 0; i < ndev; i++)
        fprintf(f, "device %s %s %s %s %s%s\n", devs[i].id, devs[i].present ? "present" : "absent", *devs[i].service ? devs[i].service : "-",
            *devs[i].inf ? devs[i].inf : "-", devs[i].isSigned ? "signed" : "unsigned", devs[i].stuck ? " stuck" : "");
    for (int i = 0; i < nval; i++)
    {
        fprintf(f, "value %s %s", devs[vals[i].dev].id, vals[i].name);
        for (const char *p = vals[i].data; *p; p += strlen(p) + 1) fprintf(f, " %s", p);
        fputc('\n', f);
    }
    for (int i = 0; i < nif; i++) fprintf(f, "interface %s %s\n", devs[ifs[i].dev].id, ifs[i].guid);
    fclose(f);
}

static int failing(const char *function)
{
    load();
    for (int i = 0; i < nfail; i++) if (!strcmp(fails[i].function, function)) return fails[i].error;
    return 0;
}

/* Starts a device: its interfaces become the GUIDs of its DeviceInterfaceGUIDs value, or none when it
 * does not come up. */
static void start(int dev)
{
    int k = 0; for (int i = 0; i < nif; i++) if (ifs[i].dev != dev) ifs[k++] = ifs[i];
    nif = k; Value *v = value(dev, "DeviceInterfaceGUIDs");
    if (!devs[dev].stuck && v) for (const char *p = v->data; *p; p += strlen(p) + 1) addInterface(dev, p);
}

static int pick(Set *set, int member, DevInfo *device)
{
    if (device->cbSize != sizeof *device) return fail(1784);
    device->devInst = set->m[member].dev; device->reserved = member; return 1;
}

static Node *nodeOf(Set *set, DevInfo *device) { return device ? &set->m[device->reserved].node : &set->node; }

void *SetupDiCreateDeviceInfoList(void *classGuid, void *hwnd) { FAIL((void *)-1) return calloc(1, sizeof(Set)); }

void *SetupDiGetClassDevsW(void *classGuid, const WCHAR *enumerator, void *hwnd, int flags)
{
    FAIL((void *)-1)
    char prefix[64]; narrow(prefix, enumerator, 62); if (*prefix) strcat(prefix, "\\");
    Set *set = calloc(1, sizeof(Set));
    for (int i = 0; i < ndev; i++)
        if (!strncasecmp(devs[i].id, prefix, strlen(prefix)) && (devs[i].present || !(flags & DIGCF_PRESENT))) set->m[set->n++].dev = i;
    return set;
}

int SetupDiDestroyDeviceInfoList(Set *set) { FAIL(0) free(set); return 1; }

int SetupDiEnumDeviceInfo(Set *set, int index, DevInfo *device)
{
    FAIL(0)
    return index < 0 || index >= set->n ? fail(259) : pick(set, index, device);
}

int SetupDiGetDeviceInstanceIdW(Set *set, DevInfo *device, WCHAR *id, int size, int *required)
{
    FAIL(0)
    const char *name = devs[device->devInst].id; int n = strlen(name) + 1;
    if (required) *required = n;
    if (size < n) return fail(122);
    widen(id, name, n); return 1;
}

int SetupDiOpenDeviceInfoW(Set *set, const WCHAR *id, void *hwnd, int flags, DevInfo *device)
{
    FAIL(0)
    char name[256]; narrow(name, id, sizeof name); int dev = find(name), m = 0;
    if (dev < 0) return fail(ERROR_NO_SUCH_DEVINST);
    while (m < set->n && set->m[m].dev != dev) m++;
    if (m == MAXN) return fail(8);
    if (m == set->n)
    {
        set->n++; set->m[m].dev = dev;
        if (flags & DIOD_INHERIT_CLASSDRVS) { set->m[m].node.ndrv = set->node.ndrv; memcpy(set->m[m].node.drv, set->node.drv, sizeof set->node.drv); }
    }
    return pick(set, m, device);
}

int SetupDiGetDeviceRegistryPropertyW(Set *set, DevInfo *device, int property, int *type, uint8_t *buffer, int size, int *required)
{
    FAIL(0)
    const char *service = devs[device->devInst].service; int n = (strlen(service) + 1) * 2;
    if (property != SPDRP_SERVICE || !*service) return fail(13);
    *type = 1; *required = n;
    if (size < n) return fail(122);
    widen((WCHAR *)buffer, service, n / 2); return 1;
}

int SetupDiGetDeviceInstallParamsW(Set *set, DevInfo *device, InstallParams *install)
{
    FAIL(0)
    Node *node = nodeOf(set, device);
    if (install->cbSize != sizeof *install) return fail(1784);
    install->flags = node->flags; install->flagsEx = node->flagsEx; memcpy(install->driverPath, node->path, sizeof node->path); return 1;
}

int SetupDiSetDeviceInstallParamsW(Set *set, DevInfo *device, InstallParams *install)
{
    FAIL(0)
    Node *node = nodeOf(set, device);
    if (install->cbSize != sizeof *install) return fail(1784);
    node->flags = install->flags; node->flagsEx = install->flagsEx; memcpy(node->path, install->driverPath, sizeof node->path); return 1;
}

/* With DI_ENUMSINGLEINF only the entries of the INF in DriverPath, else every entry. */
int SetupDiBuildDriverInfoList(Set *set, DevInfo *device, int driverType)
{
    FAIL(0)
    Node *node = nodeOf(set, device); char path[260]; narrow(path, node->path, sizeof path);
    node->ndrv = 0;
    for (int i = 0; i < ndrv; i++) if (!(node->flags & DI_ENUMSINGLEINF) || !strcasecmp(drvs[i].inf, path)) node->drv[node->ndrv++] = i;
    return 1;
}

int SetupDiEnumDriverInfoW(Set *set, DevInfo *device, int driverType, int index, DrvInfo *driver)
{
    FAIL(0)
    Node *node = nodeOf(set, device);
    if (driver->cbSize != sizeof *driver) return fail(1784);
    if (index < 0 || index >= node->ndrv) return fail(259);
    driver->driverType = driverType; driver->reserved = node->drv[index]; return 1;
}

/* Fills InfFileName and, at the HardwareID offset, the hardware ID followed by an empty compatible-ID list. */
int SetupDiGetDriverInfoDetailW(Set *set, DevInfo *device, DrvInfo *driver, uint8_t *detail, int size, int *required)
{
    FAIL(0)
    Driver *entry = &drvs[driver->reserved]; int idLength = strlen(entry->hardwareId) + 1;
    int n = offsetof(DrvDetail, hardwareID) + (idLength + 1) * 2;
    if (required) *required = n;
    if (((DrvDetail *)detail)->cbSize != sizeof(DrvDetail)) return fail(1784);
    if (size < n) return fail(122);
    memset(detail + 4, 0, n - 4); ((DrvDetail *)detail)->compatIDsOffset = idLength;
    widen((WCHAR *)(detail + offsetof(DrvDetail, infFileName)), entry->inf, strlen(entry->inf) + 1);
    widen((WCHAR *)(detail + offsetof(DrvDetail, hardwareID)), entry->hardwareId, idLength); return 1;
}

/* Binds the device to the entry: service WinUSB, that INF, signed; starts it unless a reboot is due. */
int DiInstallDevice(void *hwnd, Set *set, DevInfo *device, DrvInfo *driver, int flags, int *needsReboot)
{
    FAIL(0)
    Device *dev = &devs[device->devInst]; const char *inf = drvs[driver->reserved].inf, *name = strrchr(inf, '\\');
    strcpy(dev->service, "WinUSB"); snprintf(dev->inf, sizeof dev->inf, "%s", name ? name + 1 : inf); dev->isSigned = 1;
    if (!reboot) start(device->devInst);
    *needsReboot = reboot; save(); return 1;
}

int SetupDiSetClassInstallParamsW(Set *set, DevInfo *device, int *change, int size)
{
    FAIL(0)
    memcpy(set->m[device->reserved].change, change, sizeof set->m->change); return 1;
}

/* DIF_PROPERTYCHANGE with DICS_PROPCHANGE restarts the device, or marks it DI_NEEDRESTART when a reboot is due. */
int SetupDiCallClassInstaller(int function, Set *set, DevInfo *device)
{
    FAIL(0)
    Member *m = &set->m[device->reserved];
    if (function != DIF_PROPERTYCHANGE || m->change[1] != DIF_PROPERTYCHANGE || m->change[2] != DICS_PROPCHANGE) return fail(87);
    if (reboot) m->node.flags |= DI_NEEDRESTART; else start(m->dev);
    save(); return 1;
}

void *SetupDiCreateDevRegKeyW(Set *set, DevInfo *device, int scope, int profile, int keyType, void *inf, const WCHAR *section)
{
    FAIL((void *)-1)
    return (void *)(intptr_t)(KEY_BASE + device->devInst);
}

int RegQueryValueExW(void *key, const WCHAR *name, void *reserved, int *type, uint8_t *data, int *size)
{
    FAIL(failed_)
    char text[64]; narrow(text, name, sizeof text); Value *v = value((intptr_t)key - KEY_BASE, text);
    if (!v) return 2;
    int n = multiLength(v->data) * 2, enough = *size >= n;
    if (type) *type = 7;
    *size = n;
    if (!data) return 0;
    if (!enough) return 234;
    widen((WCHAR *)data, v->data, n / 2); return 0;
}

int RegSetValueExW(void *key, const WCHAR *name, void *reserved, int type, const uint8_t *data, int size)
{
    FAIL(failed_)
    char text[64]; narrow(text, name, sizeof text); int dev = (intptr_t)key - KEY_BASE; Value *v = value(dev, text);
    if (type != 7 || size / 2 > (int)sizeof v->data - 2) return 87;
    if (!v) { if (nval == MAXN) return 8; v = &vals[nval++]; v->dev = dev; snprintf(v->name, sizeof v->name, "%s", text); }
    memset(v->data, 0, sizeof v->data);
    for (int i = 0; i < size / 2; i++) v->data[i] = (char)((const WCHAR *)data)[i];
    save(); return 0;
}

int RegDeleteValueW(void *key, const WCHAR *name)
{
    FAIL(failed_)
    char text[64]; narrow(text, name, sizeof text); Value *v = value((intptr_t)key - KEY_BASE, text);
    if (!v) return 2;
    *v = vals[--nval]; save(); return 0;
}

int RegFlushKey(void *key) { FAIL(failed_) return 0; }
int RegCloseKey(void *key) { FAIL(failed_) return 0; }

/* The device's registered paths for the GUID as a double-null multi-string; returns its length in characters. */
static int paths(const uint8_t *g, const char *id, WCHAR *out, int max)
{
    char guid[40], path[400]; int dev = find(id), n = 0;
    snprintf(guid, sizeof guid, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", *(const uint32_t *)g, *(const uint16_t *)(g + 4),
        *(const uint16_t *)(g + 6), g[8], g[9], g[10], g[11], g[12], g[13], g[14], g[15]);
    for (int i = 0; i < nif; i++)
    {
        if (ifs[i].dev != dev || strcasecmp(ifs[i].guid, guid)) continue;
        int length = snprintf(path, sizeof path, "\\\\?\\%s#%s", id, guid) + 1;
        for (char *p = path + 4; *p; p++) if (*p == '\\') *p = '#';
        if (out && n + length < max) widen(out + n, path, length);
        n += length;
    }
    if (out && n < max) out[n] = 0;
    return n + 1;
}

int CM_Get_Device_Interface_List_SizeW(int *size, const uint8_t *guid, const WCHAR *deviceId, int flags)
{
    FAIL(failed_)
    char id[256]; narrow(id, deviceId, sizeof id);
    if (find(id) < 0) return 0xD;
    *size = paths(guid, id, NULL, 0); return 0;
}

int CM_Get_Device_Interface_ListW(const uint8_t *guid, const WCHAR *deviceId, WCHAR *out, int size, int flags)
{
    FAIL(failed_)
    char id[256]; narrow(id, deviceId, sizeof id);
    if (find(id) < 0) return 0xD;
    return paths(guid, id, out, size) > size ? 0x1A : 0;
}
