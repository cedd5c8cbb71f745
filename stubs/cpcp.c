/*
 * Stand-in for libCpcp.dll, the vendor's native CPCP core (CAM and CCM), for Mono on Linux; built as
 * libCpcp.dll.so beside CpcpService.exe. It is one device on a network of its own: the device and the
 * applications registered through the service find each other and trade data and files inside this
 * process; no other device exists. Functions and structures mirror src/CpcpUtilities/NativeMethods.cs,
 * error codes and states the enums of src/CpcpAPI. No lock is held while calling back into the service.
 */
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* CpcpError */
enum { CPCP_SUCCESS, CPCP_FAILURE, CPCP_NOT_INITIALIZED, CPCP_ALREADY_INITIALIZED, CPCP_DESTINATION_NOT_FOUND,
       CPCP_NOT_SUPPORTED, CPCP_BAD_FILE, CPCP_BAD_HANDLE, CPCP_BAD_PARAMETER, CPCP_NO_RESOURCES,
       CPCP_COMMUNICATION_ERROR, CPCP_BAD_COMM_CHANNEL, CPCP_MATCH_NOT_FOUND, CPCP_FILE_TRANSFER_REJECTED,
       CPCP_TRANSFER_CANCELLED, CPCP_OPERATION_NOT_SUPPORTED, CPCP_OPERATION_NOT_SUPPORTED_BY_DESTINATION,
       CPCP_NO_NETWORK_CONNECTION, CPCP_TIMEOUT, CPCP_SERVICE_FAILURE, CPCP_TOO_MANY_COMM_CHANNELS,
       CPCP_UNSUPPORTED_COMM_CHANNEL_TYPE, CPCP_UNKNOWN_COMM_CHANNEL, CPCP_COMM_CHANNEL_ERROR,
       CPCP_BAD_COMM_CHANNEL_STATE, CPCP_DUPLICATE_COMM_CHANNEL };
/* CommChannelType, CommChannelState, CommStateEvent, CommChannelSelectionType */
enum { UNKNOWN_CHANNEL, ETHERNET, WIFI, CELLULAR, BLUETOOTH, NFC, MODEM, VPN };
enum { COMM_CHANNEL_NOT_CONFIGURED, COMM_CHANNEL_RECONFIGURING, COMM_CHANNEL_CONFIGURED, COMM_CHANNEL_ACTIVE,
       COMM_CHANNEL_STOPPED };
enum { INTERFACE_DISCONNECTED, INTERFACE_REMOVED, INTERFACE_CONNECTED, INTERFACE_CONFIG_CHANGE };
enum { ANY_CHANNEL, ETHERNET_CHANNELS, WIFI_CHANNELS, CELLULAR_CHANNELS, BLUETOOTH_CHANNELS, NFC_CHANNELS,
       MODEM_CHANNELS, ALL_CHANNELS, NO_CHANNELS, VPN_CHANNELS };
/* DataStatus, FileStatus */
enum { CPCP_DATA_COMPLETED, CPCP_DATA_FAILURE, CPCP_DATA_PENDING, CPCP_DATA_SENDING, CPCP_DATA_RECEIVED,
       CPCP_DATA_RESPONDING, CPCP_DATA_CANCELLING, CPCP_DATA_CANCELLED };
enum { CPCP_FILE_COMPLETED, CPCP_FILE_FAILURE, CPCP_FILE_IN_PROGRESS, CPCP_FILE_CANCELLING, CPCP_FILE_CANCELLED,
       CPCP_FILE_SAVE_FAILED };

#define CPCP_VERSION "1.2.82"
#define DISCOVERY_PORT 3702
#define METADATA_VERSION 1

typedef struct { char *ipV4addr, *ipV6addr; int32_t port; char *ssid, *domainName;
                 int32_t ipV4SubnetPrefix, ipV6SubnetPrefix; } Cpcp_CommChannelConfig_t;
typedef struct { int32_t type; char *identifier, *name; int32_t state;
                 Cpcp_CommChannelConfig_t configuration; } Cpcp_CommChannelDescription_t;
typedef struct { char *name, *types, *version, *handle; } Cpcp_ApplicationDescription_t;
typedef struct { char *name, *types, *version, *handle, *description, *publisher, *publisherUrl, *productUrl,
                 *customDeviceName, *customLocation, *customMetadata; } Cpcp_ApplicationMetadata_t;
typedef struct { char *identifier; uint32_t bytesSent, bytesReceived; int32_t status; } Cpcp_DataStatusInfo_t;
typedef struct { char *types, *handle; int32_t metadataVersion; } Cpcp_DeviceDescription_t;
typedef struct { char *addr, *ipV6addr, *domainName, *fqdn; } Cpcp_EnetProperties_t;
typedef struct { char *ssid, *addr, *ipV6addr, *domainName, *fqdn; } Cpcp_WifiProperties_t;
typedef struct { int32_t type; struct { Cpcp_EnetProperties_t enet; Cpcp_WifiProperties_t wifi; } properties; }
    Cpcp_CommChannelInfo_t;
typedef struct { char *manufacturer, *manufacturerUrl, *modelName, *modelNumber, *modelUrl, *presentationUrl; }
    Cpcp_DeviceModel_t;
typedef struct { char *name, *types, *handle, *osName, *osVersion, *cpcpVersion; Cpcp_DeviceModel_t deviceModel;
                 char *firmwareVersion, *serialNumber, *location, *geoLocation; int32_t metadataVersion;
                 Cpcp_CommChannelInfo_t commChannel; } Cpcp_DeviceMetadata_t;
typedef struct { char *filename; uint32_t filesize; char *identifier; uint32_t kBytesTransferred; int32_t status; }
    Cpcp_FileStatusInfo_t;
typedef struct { int32_t save; char *absolutePath; } Cpcp_SaveFileInfo_t;

typedef int (*RetrieveApplicationMetadata_f)(Cpcp_ApplicationMetadata_t *, const char *);
typedef int (*RetrieveDeviceMetadata_f)(Cpcp_DeviceMetadata_t *, const char *);
typedef int (*FoundApplication_f)(const char *, const char *, const char *, const char *, const char *, int,
                                  const char *);
typedef int (*FoundDevice_f)(const char *, int32_t, const char *, const char *, int, const char *);
typedef int (*ReceiveData_f)(const char *, const void *, int32_t, const char *, void **, int32_t *, const char *);
typedef int (*ReceiveDataAsync_f)(const char *, const char *, const void *, int32_t, const char *, void **,
                                  int32_t *, const char *);
typedef int (*ReceiveDataAsyncStatus_f)(int, const char *, uint32_t, uint32_t, int, const char *);
typedef int (*ReceiveFile_f)(const char *, const char *, const char *, const char *, uint32_t,
                             Cpcp_SaveFileInfo_t *, const char *);
typedef int (*ReceiveFileStatus_f)(int, const char *, uint32_t, const char *, uint32_t, int, const char *);
typedef int (*SendDataAsyncStatus_f)(int, const char *, const void *, uint32_t, uint32_t, uint32_t, int,
                                     const char *);
typedef int (*SendFileAsyncStatus_f)(int, const char *, uint32_t, const char *, uint32_t, int, const char *);

typedef struct
{
    char *applicationName, *applicationType, *applicationVersion, *cpcpDeviceTypes, *ipAddress;
    int32_t port, channelType;
    RetrieveApplicationMetadata_f retrieveApplicationMetadataCB;
    RetrieveDeviceMetadata_f retrieveDeviceMetadataCB;
    FoundApplication_f foundApplicationCB;
    FoundDevice_f foundDeviceCB;
    ReceiveData_f receiveDataCB;
    ReceiveDataAsync_f receiveDataAsyncCB;
    ReceiveDataAsyncStatus_f receiveDataAsyncStatusCB;
    ReceiveFile_f receiveFileCB;
    ReceiveFileStatus_f receiveFileStatusCB;
    SendDataAsyncStatus_f sendDataAsyncStatusCB;
    SendFileAsyncStatus_f sendFileAsyncStatusCB;
} Cpcp_Init_t;

/* The device and the applications registered with the core */
typedef struct app
{
    char handle[37];
    int isDevice;
    char *name, *types, *version, *deviceTypes;
    Cpcp_Init_t init;                 /* its callbacks and preferred channel */
    char **enabled;                   /* identifiers of the channels enabled for it */
    int enabledCount;
    struct app *next;
} app_t;

typedef struct channel
{
    Cpcp_CommChannelDescription_t d;
    struct channel *next;
} channel_t;

/* A data or file transfer */
typedef struct txn
{
    char id[37];
    int isFile, status;
    uint32_t bytesSent, bytesReceived;
    char *filename;
    uint32_t filesize, kBytes;
    struct txn *next;
} txn_t;

/* What a search or transfer thread carries */
typedef struct
{
    char id[37], sender[37], destination[37];
    char *url, *name, *types, *deviceTypes, *metadata, *filename;
    void *buffer;
    uint32_t length, filesize;
    int findDevice;
} job_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t logLock = PTHREAD_MUTEX_INITIALIZER;
static app_t *apps;
static app_t *device;
static channel_t *channels;
static txn_t *txns;
static FILE *debugLog;

/* ---------------------------------------------------------------- helpers */

static char *dup(const char *s)
{
    return s ? strdup(s) : NULL;
}

static void replace(char **field, char *value)
{
    free(*field);
    *field = value;
}

static int same(const char *a, const char *b)
{
    return strcmp(a ? a : "", b ? b : "") == 0;
}

static void log_call(const char *call, const char *handle)
{
    pthread_mutex_lock(&logLock);
    if (debugLog != NULL)
    {
        fprintf(debugLog, "%s %s\n", call, handle ? handle : "-");
        fflush(debugLog);
    }
    pthread_mutex_unlock(&logLock);
}

static void new_uuid(char out[37])
{
    unsigned char b[16];
    FILE *f = fopen("/dev/urandom", "rb");
    int i;

    if (f == NULL || fread(b, 1, sizeof(b), f) != sizeof(b))
        for (i = 0; i < 16; i++)
            b[i] = (unsigned char)rand();
    if (f != NULL)
        fclose(f);
    b[6] = (b[6] & 0x0f) | 0x40;
    b[8] = (b[8] & 0x3f) | 0x80;
    sprintf(out, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x", b[0], b[1], b[2], b[3],
            b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}

static int is_uuid(const char *s)
{
    int i;

    if (strlen(s) != 36)
        return 0;
    for (i = 0; i < 36; i++)
        if ((i == 8 || i == 13 || i == 18 || i == 23) ? s[i] != '-' : !strchr("0123456789abcdefABCDEF", s[i]))
            return 0;
    return 1;
}

static app_t *find_app(const char *handle)
{
    app_t *a;

    for (a = apps; handle != NULL && a != NULL; a = a->next)
        if (strcasecmp(a->handle, handle) == 0)
            return a;
    return NULL;
}

static app_t *find_application(const char *handle)
{
    app_t *a = find_app(handle);
    return a != NULL && !a->isDevice ? a : NULL;
}

static channel_t *find_channel(const char *identifier)
{
    channel_t *c;

    for (c = channels; identifier != NULL && c != NULL; c = c->next)
        if (strcasecmp(c->d.identifier, identifier) == 0)
            return c;
    return NULL;
}

static txn_t *find_txn(const char *id, int isFile)
{
    txn_t *t;

    for (t = txns; id != NULL && t != NULL; t = t->next)
        if (strcasecmp(t->id, id) == 0 && t->isFile == isFile)
            return t;
    return NULL;
}

/* The callback at offset in the registration of handle, NULL when it is gone or has none. */
static void *callback_of(const char *handle, size_t offset)
{
    void *fn = NULL;
    app_t *a;

    pthread_mutex_lock(&lock);
    a = find_app(handle);
    if (a != NULL)
        fn = *(void **)((char *)&a->init + offset);
    pthread_mutex_unlock(&lock);
    return fn;
}

#define CALLBACK(handle, field) callback_of(handle, offsetof(Cpcp_Init_t, field))

static void start_thread(void *(*run)(void *), job_t *job)
{
    pthread_t thread;
    pthread_attr_t attr;

    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    pthread_create(&thread, &attr, run, job);
    pthread_attr_destroy(&attr);
}

static void free_job(job_t *job)
{
    free(job->url);
    free(job->name);
    free(job->types);
    free(job->deviceTypes);
    free(job->metadata);
    free(job->filename);
    free(job->buffer);
    free(job);
}

/* Whether entry (n bytes) is one of the comma-separated entries of list. */
static int in_list(const char *list, const char *entry, size_t n)
{
    const char *p = list;

    while (p != NULL && *p != '\0')
    {
        const char *end = strchr(p, ',');
        const char *last = end ? end : p + strlen(p);
        while (p < last && *p == ' ')
            p++;
        while (last > p && last[-1] == ' ')
            last--;
        if ((size_t)(last - p) == n && strncmp(p, entry, n) == 0)
            return 1;
        p = end ? end + 1 : NULL;
    }
    return 0;
}

/* An empty or NULL filter matches everything, otherwise one entry must be in common. */
static int types_match(const char *filter, const char *types)
{
    const char *p = filter;

    if (filter == NULL || *filter == '\0')
        return 1;
    while (p != NULL)
    {
        const char *end = strchr(p, ',');
        const char *last = end ? end : p + strlen(p);
        while (p < last && *p == ' ')
            p++;
        while (last > p && last[-1] == ' ')
            last--;
        if (last > p && in_list(types, p, last - p))
            return 1;
        p = end ? end + 1 : NULL;
    }
    return 0;
}

/* Whether http://host:port names this device: localhost, 127.x or a channel's IPv4 address, and the discovery port. */
static int url_names_device(const char *url)
{
    char host[256];
    const char *colon, *p;
    char *end;
    channel_t *c;

    if (device == NULL || url == NULL || strncasecmp(url, "http://", 7) != 0)
        return 0;
    p = url + 7;
    colon = strrchr(p, ':');
    if (colon == NULL || (size_t)(colon - p) >= sizeof(host) || strtol(colon + 1, &end, 10) != DISCOVERY_PORT || *end)
        return 0;
    memcpy(host, p, colon - p);
    host[colon - p] = '\0';
    if (strcasecmp(host, "localhost") == 0 || strncmp(host, "127.", 4) == 0)
        return 1;
    for (c = channels; c != NULL; c = c->next)
        if (c->d.configuration.ipV4addr != NULL && strcmp(c->d.configuration.ipV4addr, host) == 0)
            return 1;
    return 0;
}

static int type_in_selection(int type, int selection)
{
    switch (selection)
    {
    case ANY_CHANNEL:
    case ALL_CHANNELS: return 1;
    case ETHERNET_CHANNELS: return type == ETHERNET;
    case WIFI_CHANNELS: return type == WIFI;
    case CELLULAR_CHANNELS: return type == CELLULAR;
    case BLUETOOTH_CHANNELS: return type == BLUETOOTH;
    case NFC_CHANNELS: return type == NFC;
    case MODEM_CHANNELS: return type == MODEM;
    case VPN_CHANNELS: return type == VPN;
    default: return 0;
    }
}

static int enabled_index(app_t *a, const char *identifier)
{
    int i;

    for (i = 0; i < a->enabledCount; i++)
        if (strcasecmp(a->enabled[i], identifier) == 0)
            return i;
    return -1;
}

static void enable_channel(app_t *a, const char *identifier, int enable)
{
    int i = enabled_index(a, identifier);

    if (enable && i < 0)
    {
        a->enabled = realloc(a->enabled, (a->enabledCount + 1) * sizeof(char *));
        a->enabled[a->enabledCount++] = strdup(identifier);
    }
    else if (!enable && i >= 0)
    {
        free(a->enabled[i]);
        a->enabled[i] = a->enabled[--a->enabledCount];
    }
}

static void copy_config(Cpcp_CommChannelConfig_t *dest, const Cpcp_CommChannelConfig_t *src)
{
    dest->ipV4addr = dup(src->ipV4addr);
    dest->ipV6addr = dup(src->ipV6addr);
    dest->port = src->port;
    dest->ssid = dup(src->ssid);
    dest->domainName = dup(src->domainName);
    dest->ipV4SubnetPrefix = src->ipV4SubnetPrefix;
    dest->ipV6SubnetPrefix = src->ipV6SubnetPrefix;
}

static void free_config(Cpcp_CommChannelConfig_t *config)
{
    free(config->ipV4addr);
    free(config->ipV6addr);
    free(config->ssid);
    free(config->domainName);
}

static void copy_description(Cpcp_CommChannelDescription_t *dest, const Cpcp_CommChannelDescription_t *src)
{
    dest->type = src->type;
    dest->identifier = dup(src->identifier);
    dest->name = dup(src->name);
    dest->state = src->state;
    copy_config(&dest->configuration, &src->configuration);
}

static void free_description(Cpcp_CommChannelDescription_t *d)
{
    free(d->identifier);
    free(d->name);
    free_config(&d->configuration);
}

static void free_app(app_t *a)
{
    int i;

    for (i = 0; i < a->enabledCount; i++)
        free(a->enabled[i]);
    free(a->enabled);
    free(a->name);
    free(a->types);
    free(a->version);
    free(a->deviceTypes);
    free(a->init.ipAddress);
    free(a);
}

/* The registered applications that match (device types filter the device), as a contiguous array. */
static int collect_applications(const char *name, const char *types, const char *deviceTypes,
                                Cpcp_ApplicationDescription_t **list, int32_t *count)
{
    app_t *a;
    int n = 0;

    *list = NULL;
    *count = 0;
    if (device == NULL || !types_match(deviceTypes, device->deviceTypes))
        return CPCP_SUCCESS;
    for (a = apps; a != NULL; a = a->next)
    {
        if (a->isDevice || (name != NULL && !same(name, a->name)) || !types_match(types, a->types))
            continue;
        *list = realloc(*list, (n + 1) * sizeof(Cpcp_ApplicationDescription_t));
        (*list)[n].name = dup(a->name);
        (*list)[n].types = dup(a->types);
        (*list)[n].version = dup(a->version);
        (*list)[n].handle = dup(a->handle);
        n++;
    }
    *count = n;
    return CPCP_SUCCESS;
}

/* A UTF-16 string as UTF-8; 0 when it does not fit. */
static int utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;

    for (; *in; in++)
    {
        uint32_t c = *in;
        if (c >= 0xd800 && c < 0xdc00 && in[1] >= 0xdc00 && in[1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (*++in - 0xdc00);
        if (n + 5 > size)
            return 0;
        if (c < 0x80)
            out[n++] = c;
        else if (c < 0x800)
        {
            out[n++] = 0xc0 | (c >> 6);
            out[n++] = 0x80 | (c & 0x3f);
        }
        else if (c < 0x10000)
        {
            out[n++] = 0xe0 | (c >> 12);
            out[n++] = 0x80 | ((c >> 6) & 0x3f);
            out[n++] = 0x80 | (c & 0x3f);
        }
        else
        {
            out[n++] = 0xf0 | (c >> 18);
            out[n++] = 0x80 | ((c >> 12) & 0x3f);
            out[n++] = 0x80 | ((c >> 6) & 0x3f);
            out[n++] = 0x80 | (c & 0x3f);
        }
    }
    out[n] = '\0';
    return 1;
}

/* ---------------------------------------------------------------- constants, strings and logging */

void CamGetCpcpConstantsCs(void **discoveryPort, const char **versionNumber)
{
    log_call("CamGetCpcpConstantsCs", NULL);
    *discoveryPort = (void *)(intptr_t)DISCOVERY_PORT;
    *versionNumber = CPCP_VERSION;
}

int CamGetStringLengthCs(const char *s)
{
    log_call("CamGetStringLengthCs", NULL);
    return s ? (int)strlen(s) : 0;
}

void CamFreeIdentifierCs(char *identifier)
{
    log_call("CamFreeIdentifierCs", identifier);
    free(identifier);
}

int CamEnableDebugLogCs(int32_t yesNo, const uint16_t *filename, int32_t mode)
{
    char path[4096];
    FILE *f = NULL;

    if (yesNo)
    {
        if (filename == NULL || !utf16_to_utf8(filename, path, sizeof(path)) ||
            (f = fopen(path, mode == 1 ? "w" : "a")) == NULL)
            return CPCP_BAD_FILE;
    }
    pthread_mutex_lock(&logLock);
    if (debugLog != NULL)
        fclose(debugLog);
    debugLog = f;
    pthread_mutex_unlock(&logLock);
    log_call("CamEnableDebugLogCs", NULL);
    return CPCP_SUCCESS;
}

/* ---------------------------------------------------------------- life cycle */

int CamInitializeCs(Cpcp_Init_t params, const char *handle, const char **returnedHandle,
                    const char **channelIdentifier)
{
    int isDevice = params.retrieveDeviceMetadataCB != NULL;
    int rc = CPCP_SUCCESS;
    app_t *a, **tail;
    channel_t *c;

    log_call("CamInitializeCs", handle);
    *returnedHandle = NULL;
    *channelIdentifier = NULL;
    if (handle != NULL && *handle != '\0' && !is_uuid(handle))
        return CPCP_BAD_HANDLE;

    pthread_mutex_lock(&lock);
    if (find_app(handle) != NULL || (isDevice && device != NULL))
        rc = CPCP_ALREADY_INITIALIZED;
    else if (!isDevice && device == NULL)
        rc = CPCP_NOT_INITIALIZED;
    else
    {
        a = calloc(1, sizeof(app_t));
        if (handle != NULL && *handle != '\0')
            strcpy(a->handle, handle);
        else
            new_uuid(a->handle);
        a->isDevice = isDevice;
        a->name = dup(params.applicationName);
        a->types = dup(params.applicationType);
        a->version = dup(params.applicationVersion);
        a->deviceTypes = dup(params.cpcpDeviceTypes);
        a->init = params;
        a->init.applicationName = a->init.applicationType = a->init.applicationVersion = NULL;
        a->init.cpcpDeviceTypes = NULL;
        a->init.ipAddress = dup(params.ipAddress);
        for (c = channels; !isDevice && c != NULL; c = c->next)
        {
            if (type_in_selection(c->d.type, params.channelType) &&
                (params.ipAddress == NULL || *params.ipAddress == '\0' ||
                 same(params.ipAddress, c->d.configuration.ipV4addr)))
            {
                enable_channel(a, c->d.identifier, 1);
                if (*channelIdentifier == NULL)
                    *channelIdentifier = c->d.identifier;
            }
        }
        for (tail = &apps; *tail != NULL; tail = &(*tail)->next)
            ;
        *tail = a;
        if (isDevice)
            device = a;
        *returnedHandle = a->handle;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

void CamDeinitializeCs(const char *handle)
{
    app_t *a, **link;

    log_call("CamDeinitializeCs", handle);
    pthread_mutex_lock(&lock);
    a = find_app(handle);
    if (a != NULL && a->isDevice)
    {
        while (apps != NULL)
        {
            a = apps;
            apps = a->next;
            free_app(a);
        }
        while (channels != NULL)
        {
            channel_t *c = channels;
            channels = c->next;
            free_description(&c->d);
            free(c);
        }
        while (txns != NULL)
        {
            txn_t *t = txns;
            txns = t->next;
            free(t->filename);
            free(t);
        }
        device = NULL;
    }
    else if (a != NULL)
    {
        for (link = &apps; *link != a; link = &(*link)->next)
            ;
        *link = a->next;
        free_app(a);
    }
    pthread_mutex_unlock(&lock);
}

/* ---------------------------------------------------------------- communication channels (CCM) */

int CcmAddCommChannelCs(int32_t type, Cpcp_CommChannelConfig_t config, const char *interfaceName,
                        Cpcp_CommChannelDescription_t **description)
{
    channel_t *c, **tail;

    log_call("CcmAddCommChannelCs", interfaceName);
    *description = NULL;
    if (type != ETHERNET && type != WIFI && type != VPN)
        return CPCP_UNSUPPORTED_COMM_CHANNEL_TYPE;

    pthread_mutex_lock(&lock);
    for (c = channels; c != NULL; c = c->next)
    {
        if (same(c->d.name, interfaceName) && same(c->d.configuration.ipV4addr, config.ipV4addr))
        {
            pthread_mutex_unlock(&lock);
            return CPCP_DUPLICATE_COMM_CHANNEL;
        }
    }
    c = calloc(1, sizeof(channel_t));
    c->d.type = type;
    c->d.identifier = malloc(37);
    new_uuid(c->d.identifier);
    c->d.name = dup(interfaceName);
    c->d.state = config.ipV4addr != NULL && *config.ipV4addr ? COMM_CHANNEL_ACTIVE : COMM_CHANNEL_CONFIGURED;
    copy_config(&c->d.configuration, &config);
    for (tail = &channels; *tail != NULL; tail = &(*tail)->next)
        ;
    *tail = c;
    *description = calloc(1, sizeof(Cpcp_CommChannelDescription_t));
    copy_description(*description, &c->d);
    pthread_mutex_unlock(&lock);
    return CPCP_SUCCESS;
}

void CcmFreeCommChannelDescriptionCs(Cpcp_CommChannelDescription_t *description)
{
    log_call("CcmFreeCommChannelDescriptionCs", NULL);
    if (description != NULL)
        free_description(description);
    free(description);
}

int CcmInformCommChannelChangeCs(const char *identifier, int32_t event, Cpcp_CommChannelConfig_t config)
{
    channel_t *c, **link;

    log_call("CcmInformCommChannelChangeCs", identifier);
    pthread_mutex_lock(&lock);
    c = find_channel(identifier);
    if (c == NULL)
    {
        pthread_mutex_unlock(&lock);
        return CPCP_UNKNOWN_COMM_CHANNEL;
    }
    switch (event)
    {
    case INTERFACE_CONNECTED:
    case INTERFACE_CONFIG_CHANGE:
        if (event == INTERFACE_CONNECTED)
            c->d.state = COMM_CHANNEL_ACTIVE;
        free_config(&c->d.configuration);
        copy_config(&c->d.configuration, &config);
        break;
    case INTERFACE_DISCONNECTED:
        c->d.state = COMM_CHANNEL_STOPPED;
        break;
    case INTERFACE_REMOVED:
        for (link = &channels; *link != c; link = &(*link)->next)
            ;
        *link = c->next;
        free_description(&c->d);
        free(c);
        break;
    }
    pthread_mutex_unlock(&lock);
    return CPCP_SUCCESS;
}

int CamGetCommChannelsCs(const char *handle, int32_t selection, int32_t applicationOnly,
                         Cpcp_CommChannelDescription_t **list, int32_t *count)
{
    app_t *a;
    channel_t *c;
    int n = 0;

    log_call("CamGetCommChannelsCs", handle);
    *list = NULL;
    *count = 0;
    pthread_mutex_lock(&lock);
    a = find_app(handle);
    if (a == NULL)
    {
        pthread_mutex_unlock(&lock);
        return CPCP_BAD_HANDLE;
    }
    for (c = channels; c != NULL; c = c->next)
    {
        if (!type_in_selection(c->d.type, selection) || (applicationOnly && enabled_index(a, c->d.identifier) < 0))
            continue;
        *list = realloc(*list, (n + 1) * sizeof(Cpcp_CommChannelDescription_t));
        copy_description(&(*list)[n++], &c->d);
    }
    *count = n;
    pthread_mutex_unlock(&lock);
    return CPCP_SUCCESS;
}

int CamFreeCommChannelListCs(Cpcp_CommChannelDescription_t *list, int32_t count)
{
    int i;

    log_call("CamFreeCommChannelListCs", NULL);
    for (i = 0; list != NULL && i < count; i++)
        free_description(&list[i]);
    free(list);
    return CPCP_SUCCESS;
}

int CamSetCommChannelCs(const char *handle, const char *identifier, int32_t enable)
{
    app_t *a;
    int rc = CPCP_SUCCESS;

    log_call("CamSetCommChannelCs", handle);
    pthread_mutex_lock(&lock);
    a = find_app(handle);
    if (a == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (find_channel(identifier) == NULL)
        rc = CPCP_UNKNOWN_COMM_CHANNEL;
    else
        enable_channel(a, identifier, enable);
    pthread_mutex_unlock(&lock);
    return rc;
}

/* ---------------------------------------------------------------- discovery */

int CamFindDeviceByUrlCs(const char *handle, const char *url, const char *deviceTypes,
                         Cpcp_DeviceDescription_t **description)
{
    int rc = CPCP_SUCCESS;

    log_call("CamFindDeviceByUrlCs", handle);
    *description = NULL;
    pthread_mutex_lock(&lock);
    if (find_app(handle) == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (!url_names_device(url))
        rc = CPCP_DESTINATION_NOT_FOUND;
    else if (!types_match(deviceTypes, device->deviceTypes))
        rc = CPCP_MATCH_NOT_FOUND;
    else
    {
        *description = calloc(1, sizeof(Cpcp_DeviceDescription_t));
        (*description)->types = dup(device->deviceTypes);
        (*description)->handle = dup(device->handle);
        (*description)->metadataVersion = METADATA_VERSION;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

void CamFreeDeviceDescriptionCs(Cpcp_DeviceDescription_t **description)
{
    log_call("CamFreeDeviceDescriptionCs", NULL);
    if (*description != NULL)
    {
        free((*description)->types);
        free((*description)->handle);
        free(*description);
        *description = NULL;
    }
}

int CamFindApplicationByUrlCs(const char *handle, const char *url, const char *name, const char *types,
                              const char *deviceTypes, Cpcp_ApplicationDescription_t **list, int32_t *count)
{
    int rc;

    log_call("CamFindApplicationByUrlCs", handle);
    *list = NULL;
    *count = 0;
    pthread_mutex_lock(&lock);
    if (find_app(handle) == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (!url_names_device(url))
        rc = CPCP_DESTINATION_NOT_FOUND;
    else
        rc = collect_applications(name, types, deviceTypes, list, count);
    pthread_mutex_unlock(&lock);
    return rc;
}

int CamGetApplicationListCs(const char *handle, const char *destinationHandle, const char *applicationType,
                            Cpcp_ApplicationDescription_t **list, int32_t *count)
{
    int rc;

    log_call("CamGetApplicationListCs", handle);
    *list = NULL;
    *count = 0;
    pthread_mutex_lock(&lock);
    if (find_app(handle) == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (device == NULL || find_app(destinationHandle) != device)
        rc = CPCP_DESTINATION_NOT_FOUND;
    else
        rc = collect_applications(NULL, applicationType, NULL, list, count);
    pthread_mutex_unlock(&lock);
    return rc;
}

void CamFreeApplicationListCs(Cpcp_ApplicationDescription_t *list, int32_t count)
{
    int i;

    log_call("CamFreeApplicationListCs", NULL);
    for (i = 0; list != NULL && i < count; i++)
    {
        free(list[i].name);
        free(list[i].types);
        free(list[i].version);
        free(list[i].handle);
    }
    free(list);
}

/* Reports each match of an asynchronous search to the caller's callback, then the end of the search. */
static void *search_thread(void *arg)
{
    job_t *job = arg;
    Cpcp_ApplicationDescription_t *list = NULL;
    int32_t count = 0, i;
    char *types = NULL, handle[37] = "";

    pthread_mutex_lock(&lock);
    if ((job->url == NULL || url_names_device(job->url)) && device != NULL)
    {
        if (job->findDevice)
        {
            if (types_match(job->deviceTypes, device->deviceTypes))
            {
                types = dup(device->deviceTypes);
                strcpy(handle, device->handle);
            }
        }
        else
            collect_applications(job->name, job->types, job->deviceTypes, &list, &count);
    }
    pthread_mutex_unlock(&lock);

    if (job->findDevice)
    {
        FoundDevice_f found = CALLBACK(job->sender, foundDeviceCB);
        if (found != NULL && *handle)
            found(types, METADATA_VERSION, handle, job->id, CPCP_SUCCESS, job->sender);
        found = CALLBACK(job->sender, foundDeviceCB);
        if (found != NULL)
            found(NULL, 0, NULL, job->id, CPCP_TIMEOUT, job->sender);
    }
    else
    {
        FoundApplication_f found;
        for (i = 0; i < count; i++)
        {
            found = CALLBACK(job->sender, foundApplicationCB);
            if (found != NULL)
                found(list[i].name, list[i].types, list[i].version, list[i].handle, job->id, CPCP_SUCCESS,
                      job->sender);
        }
        found = CALLBACK(job->sender, foundApplicationCB);
        if (found != NULL)
            found(NULL, NULL, NULL, NULL, job->id, CPCP_TIMEOUT, job->sender);
    }
    free(types);
    CamFreeApplicationListCs(list, count);
    free_job(job);
    return NULL;
}

static int start_search(const char *handle, size_t callback, job_t *job, char **identifier)
{
    app_t *a;
    int rc = CPCP_SUCCESS;

    *identifier = NULL;
    pthread_mutex_lock(&lock);
    a = find_app(handle);
    if (a == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (*(void **)((char *)&a->init + callback) == NULL)
        rc = CPCP_OPERATION_NOT_SUPPORTED;
    else
        strcpy(job->sender, a->handle);
    pthread_mutex_unlock(&lock);
    if (rc != CPCP_SUCCESS)
    {
        free_job(job);
        return rc;
    }
    new_uuid(job->id);
    *identifier = strdup(job->id);
    start_thread(search_thread, job);
    return rc;
}

int CamFindDeviceCs(const char *handle, const char *url, const char *deviceTypes, int32_t timeout, char **identifier)
{
    job_t *job = calloc(1, sizeof(job_t));

    log_call("CamFindDeviceCs", handle);
    job->url = dup(url);
    job->deviceTypes = dup(deviceTypes);
    job->findDevice = 1;
    return start_search(handle, offsetof(Cpcp_Init_t, foundDeviceCB), job, identifier);
}

int CamFindApplicationCs(const char *handle, const char *url, const char *name, const char *types,
                         const char *deviceTypes, int32_t timeout, char **identifier)
{
    job_t *job = calloc(1, sizeof(job_t));

    log_call("CamFindApplicationCs", handle);
    job->url = dup(url);
    job->name = dup(name);
    job->types = dup(types);
    job->deviceTypes = dup(deviceTypes);
    return start_search(handle, offsetof(Cpcp_Init_t, foundApplicationCB), job, identifier);
}

/* ---------------------------------------------------------------- metadata */

#define DEVICE_STRINGS(X) X(name) X(types) X(handle) X(osName) X(osVersion) X(cpcpVersion) \
    X(deviceModel.manufacturer) X(deviceModel.manufacturerUrl) X(deviceModel.modelName) \
    X(deviceModel.modelNumber) X(deviceModel.modelUrl) X(deviceModel.presentationUrl) X(firmwareVersion) \
    X(serialNumber) X(location) X(geoLocation) X(commChannel.properties.enet.addr) \
    X(commChannel.properties.enet.ipV6addr) X(commChannel.properties.enet.domainName) \
    X(commChannel.properties.enet.fqdn) X(commChannel.properties.wifi.ssid) X(commChannel.properties.wifi.addr) \
    X(commChannel.properties.wifi.ipV6addr) X(commChannel.properties.wifi.domainName) \
    X(commChannel.properties.wifi.fqdn)
#define APPLICATION_STRINGS(X) X(name) X(types) X(version) X(handle) X(description) X(publisher) X(publisherUrl) \
    X(productUrl) X(customDeviceName) X(customLocation) X(customMetadata)
#define COPY_FIELD(f) replace(&dest->f, dup(src.f));
#define FREE_FIELD(f) free(metadata->f);

int CamAllocAndCopyDeviceMetadataFieldsCs(Cpcp_DeviceMetadata_t *dest, Cpcp_DeviceMetadata_t src)
{
    log_call("CamAllocAndCopyDeviceMetadataFieldsCs", NULL);
    if (dest == NULL)
        return CPCP_BAD_PARAMETER;
    DEVICE_STRINGS(COPY_FIELD)
    dest->metadataVersion = src.metadataVersion;
    dest->commChannel.type = src.commChannel.type;
    return CPCP_SUCCESS;
}

int CamAllocAndCopyApplicationMetadataFieldsCs(Cpcp_ApplicationMetadata_t *dest, Cpcp_ApplicationMetadata_t src)
{
    log_call("CamAllocAndCopyApplicationMetadataFieldsCs", NULL);
    if (dest == NULL)
        return CPCP_BAD_PARAMETER;
    APPLICATION_STRINGS(COPY_FIELD)
    return CPCP_SUCCESS;
}

void CamFreeDeviceMetadataCs(Cpcp_DeviceMetadata_t **deviceMetadata)
{
    Cpcp_DeviceMetadata_t *metadata = *deviceMetadata;

    log_call("CamFreeDeviceMetadataCs", NULL);
    if (metadata != NULL)
    {
        DEVICE_STRINGS(FREE_FIELD)
        free(metadata);
        *deviceMetadata = NULL;
    }
}

void CamFreeApplicationMetadataCs(Cpcp_ApplicationMetadata_t **applicationMetadata)
{
    Cpcp_ApplicationMetadata_t *metadata = *applicationMetadata;

    log_call("CamFreeApplicationMetadataCs", NULL);
    if (metadata != NULL)
    {
        APPLICATION_STRINGS(FREE_FIELD)
        free(metadata);
        *applicationMetadata = NULL;
    }
}

int CamGetDeviceMetadataCs(const char *handle, const char *destinationHandle, Cpcp_DeviceMetadata_t **deviceMetadata)
{
    RetrieveDeviceMetadata_f retrieve = NULL;
    Cpcp_DeviceMetadata_t *m;
    char deviceHandle[37];
    channel_t *c;
    int rc = CPCP_SUCCESS;

    log_call("CamGetDeviceMetadataCs", handle);
    *deviceMetadata = NULL;
    pthread_mutex_lock(&lock);
    if (find_app(handle) == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (device == NULL || find_app(destinationHandle) != device)
        rc = CPCP_DESTINATION_NOT_FOUND;
    else
    {
        retrieve = device->init.retrieveDeviceMetadataCB;
        strcpy(deviceHandle, device->handle);
    }
    pthread_mutex_unlock(&lock);
    if (rc != CPCP_SUCCESS)
        return rc;

    m = calloc(1, sizeof(Cpcp_DeviceMetadata_t));
    rc = retrieve(m, deviceHandle);
    if (rc != CPCP_SUCCESS)
    {
        CamFreeDeviceMetadataCs(&m);
        return rc;
    }
    replace(&m->handle, strdup(deviceHandle));
    replace(&m->cpcpVersion, strdup(CPCP_VERSION));
    m->metadataVersion = METADATA_VERSION;
    pthread_mutex_lock(&lock);
    for (c = channels; c != NULL && c->d.state != COMM_CHANNEL_ACTIVE; c = c->next)
        ;
    if (c != NULL)
    {
        Cpcp_CommChannelConfig_t *config = &c->d.configuration;
        m->commChannel.type = c->d.type;
        if (c->d.type == WIFI || c->d.type == VPN)
        {
            replace(&m->commChannel.properties.wifi.ssid, dup(config->ssid));
            replace(&m->commChannel.properties.wifi.addr, dup(config->ipV4addr));
            replace(&m->commChannel.properties.wifi.ipV6addr, dup(config->ipV6addr));
            replace(&m->commChannel.properties.wifi.domainName, dup(config->domainName));
        }
        else
        {
            replace(&m->commChannel.properties.enet.addr, dup(config->ipV4addr));
            replace(&m->commChannel.properties.enet.ipV6addr, dup(config->ipV6addr));
            replace(&m->commChannel.properties.enet.domainName, dup(config->domainName));
        }
    }
    pthread_mutex_unlock(&lock);
    *deviceMetadata = m;
    return CPCP_SUCCESS;
}

int CamGetApplicationMetadataCs(const char *handle, const char *destinationHandle,
                                Cpcp_ApplicationMetadata_t **applicationMetadata)
{
    RetrieveApplicationMetadata_f retrieve = NULL;
    Cpcp_ApplicationMetadata_t *m;
    char *name = NULL, *types = NULL, *version = NULL, destination[37];
    app_t *a;
    int rc = CPCP_SUCCESS;

    log_call("CamGetApplicationMetadataCs", handle);
    *applicationMetadata = NULL;
    pthread_mutex_lock(&lock);
    a = find_application(destinationHandle);
    if (find_app(handle) == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (a == NULL)
        rc = CPCP_DESTINATION_NOT_FOUND;
    else
    {
        retrieve = a->init.retrieveApplicationMetadataCB;
        strcpy(destination, a->handle);
        name = dup(a->name);
        types = dup(a->types);
        version = dup(a->version);
    }
    pthread_mutex_unlock(&lock);
    if (rc != CPCP_SUCCESS)
        return rc;

    m = calloc(1, sizeof(Cpcp_ApplicationMetadata_t));
    if (retrieve != NULL)
        rc = retrieve(m, destination);
    replace(&m->name, name);
    replace(&m->types, types);
    replace(&m->version, version);
    replace(&m->handle, strdup(destination));
    if (rc != CPCP_SUCCESS)
        CamFreeApplicationMetadataCs(&m);
    *applicationMetadata = m;
    return rc;
}

/* ---------------------------------------------------------------- data and file transfer */

int CamAllocAndCopyBufferCs(void **dest, const void *src, int32_t size)
{
    log_call("CamAllocAndCopyBufferCs", NULL);
    *dest = malloc(size > 0 ? size : 1);
    if (size > 0)
        memcpy(*dest, src, size);
    return CPCP_SUCCESS;
}

void CamFreeSendDataCs(void *responseBuffer)
{
    log_call("CamFreeSendDataCs", NULL);
    free(responseBuffer);
}

int CamAllocAndCopySaveFileInfoFieldsCs(Cpcp_SaveFileInfo_t *dest, Cpcp_SaveFileInfo_t src)
{
    log_call("CamAllocAndCopySaveFileInfoFieldsCs", NULL);
    if (dest == NULL)
        return CPCP_BAD_PARAMETER;
    dest->save = src.save;
    replace(&dest->absolutePath, dup(src.absolutePath));
    return CPCP_SUCCESS;
}

/* The checks common to the transfers; on success the job names the sender and the destination. */
static int check_transfer(const char *handle, const char *destinationHandle, size_t callback, job_t *job)
{
    app_t *a, *d;
    int rc = CPCP_SUCCESS;

    pthread_mutex_lock(&lock);
    a = find_app(handle);
    d = find_application(destinationHandle);
    if (a == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (d == NULL)
        rc = CPCP_DESTINATION_NOT_FOUND;
    else if (*(void **)((char *)&d->init + callback) == NULL)
        rc = CPCP_OPERATION_NOT_SUPPORTED_BY_DESTINATION;
    else
    {
        strcpy(job->sender, a->handle);
        strcpy(job->destination, d->handle);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* Records a new transfer for the job and hands its identifier out. */
static void add_txn(job_t *job, int isFile, int status, char **identifier)
{
    txn_t *t = calloc(1, sizeof(txn_t));

    new_uuid(job->id);
    strcpy(t->id, job->id);
    t->isFile = isFile;
    t->status = status;
    t->filename = dup(job->filename);
    t->filesize = job->filesize;
    pthread_mutex_lock(&lock);
    t->next = txns;
    txns = t;
    pthread_mutex_unlock(&lock);
    *identifier = strdup(job->id);
}

int CamSendDataCs(const char *handle, const char *destinationHandle, const char *metadata, const void *sendBuffer,
                  uint32_t sendBufferLength, void **responseBuffer, uint32_t *responseBufferLength)
{
    job_t job;
    ReceiveData_f receive;
    void *response = NULL;
    int32_t length = 0;
    int rc;

    log_call("CamSendDataCs", handle);
    *responseBuffer = NULL;
    *responseBufferLength = 0;
    rc = check_transfer(handle, destinationHandle, offsetof(Cpcp_Init_t, receiveDataCB), &job);
    if (rc != CPCP_SUCCESS)
        return rc;
    receive = CALLBACK(job.destination, receiveDataCB);
    rc = receive ? receive(metadata, sendBuffer, sendBufferLength, job.sender, &response, &length, job.destination)
                 : CPCP_DESTINATION_NOT_FOUND;
    if (rc == CPCP_SUCCESS && response != NULL)
    {
        *responseBuffer = response;
        *responseBufferLength = length;
    }
    else
        free(response);
    return rc;
}

/* Delivers an asynchronous data transfer, records its result and reports its status. */
static void *data_thread(void *arg)
{
    job_t *job = arg;
    ReceiveDataAsync_f receive = CALLBACK(job->destination, receiveDataAsyncCB);
    ReceiveDataAsyncStatus_f receiveStatus;
    SendDataAsyncStatus_f sendStatus;
    void *response = NULL;
    int32_t length = 0;
    int rc = CPCP_TRANSFER_CANCELLED, deliver, status = CPCP_DATA_CANCELLED;
    uint32_t sent = 0, received = 0;
    txn_t *t;

    pthread_mutex_lock(&lock);
    t = find_txn(job->id, 0);
    deliver = t != NULL && t->status == CPCP_DATA_PENDING;
    if (deliver)
        t->status = CPCP_DATA_SENDING;
    pthread_mutex_unlock(&lock);

    if (deliver)
    {
        int result = receive ? receive(job->id, job->metadata, job->buffer, job->length, job->sender, &response,
                                       &length, job->destination)
                             : CPCP_DESTINATION_NOT_FOUND;
        pthread_mutex_lock(&lock);
        t = find_txn(job->id, 0);
        if (t != NULL && t->status == CPCP_DATA_SENDING)
        {
            rc = result;
            t->status = result == CPCP_SUCCESS ? CPCP_DATA_COMPLETED : CPCP_DATA_FAILURE;
            t->bytesSent = job->length;
            t->bytesReceived = result == CPCP_SUCCESS && response != NULL ? length : 0;
        }
        if (t != NULL)
        {
            status = t->status;
            sent = t->bytesSent;
            received = t->bytesReceived;
        }
        pthread_mutex_unlock(&lock);
    }

    receiveStatus = CALLBACK(job->destination, receiveDataAsyncStatusCB);
    if (receiveStatus != NULL)
        receiveStatus(rc, job->id, sent, received, status, job->destination);
    sendStatus = CALLBACK(job->sender, sendDataAsyncStatusCB);
    if (sendStatus != NULL)
        sendStatus(rc, job->id, rc == CPCP_SUCCESS ? response : NULL, rc == CPCP_SUCCESS ? received : 0, sent,
                   received, status, job->sender);
    free(response);
    free_job(job);
    return NULL;
}

int CamSendDataAsyncCs(const char *handle, const char *destinationHandle, const char *metadata,
                       const void *sendBuffer, uint32_t sendBufferLength, char **identifier)
{
    job_t *job = calloc(1, sizeof(job_t));
    int rc;

    log_call("CamSendDataAsyncCs", handle);
    *identifier = NULL;
    rc = check_transfer(handle, destinationHandle, offsetof(Cpcp_Init_t, receiveDataAsyncCB), job);
    if (rc != CPCP_SUCCESS)
    {
        free_job(job);
        return rc;
    }
    job->metadata = dup(metadata);
    job->buffer = malloc(sendBufferLength ? sendBufferLength : 1);
    if (sendBufferLength)
        memcpy(job->buffer, sendBuffer, sendBufferLength);
    job->length = sendBufferLength;
    add_txn(job, 0, CPCP_DATA_PENDING, identifier);
    start_thread(data_thread, job);
    return CPCP_SUCCESS;
}

static int data_status(const char *call, const char *handle, const char *identifier, int cancel,
                       Cpcp_DataStatusInfo_t **info)
{
    txn_t *t;
    int rc = CPCP_SUCCESS;

    log_call(call, handle);
    *info = NULL;
    pthread_mutex_lock(&lock);
    t = find_txn(identifier, 0);
    if (find_app(handle) == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (t == NULL)
        rc = CPCP_MATCH_NOT_FOUND;
    else
    {
        if (cancel && (t->status == CPCP_DATA_PENDING || t->status == CPCP_DATA_SENDING))
            t->status = CPCP_DATA_CANCELLED;
        *info = calloc(1, sizeof(Cpcp_DataStatusInfo_t));
        (*info)->identifier = strdup(t->id);
        (*info)->bytesSent = t->bytesSent;
        (*info)->bytesReceived = t->bytesReceived;
        (*info)->status = t->status;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int CamGetSendDataStatusCs(const char *handle, const char *identifier, Cpcp_DataStatusInfo_t **info)
{
    return data_status("CamGetSendDataStatusCs", handle, identifier, 0, info);
}

int CamCancelSendDataCs(const char *handle, const char *identifier, Cpcp_DataStatusInfo_t **info)
{
    return data_status("CamCancelSendDataCs", handle, identifier, 1, info);
}

void CamFreeDataStatusInfoCs(Cpcp_DataStatusInfo_t *info)
{
    log_call("CamFreeDataStatusInfoCs", NULL);
    if (info != NULL)
        free(info->identifier);
    free(info);
}

/* Copies the file; the number of bytes copied, or -1. */
static long copy_file(const char *from, const char *to)
{
    char block[65536];
    FILE *in = fopen(from, "rb"), *out = to ? fopen(to, "wb") : NULL;
    long total = 0;
    size_t n;

    while (in != NULL && out != NULL && (n = fread(block, 1, sizeof(block), in)) > 0)
    {
        if (fwrite(block, 1, n, out) != n)
            total = -1;
        else if (total >= 0)
            total += n;
    }
    if (in == NULL || out == NULL || ferror(in))
        total = -1;
    if (in != NULL)
        fclose(in);
    if (out != NULL && fclose(out) != 0)
        total = -1;
    return total;
}

/* Offers the file to the destination, saves it where it answers and reports the status. */
static void *file_thread(void *arg)
{
    job_t *job = arg;
    ReceiveFile_f receive = CALLBACK(job->destination, receiveFileCB);
    ReceiveFileStatus_f receiveStatus;
    SendFileAsyncStatus_f sendStatus;
    Cpcp_SaveFileInfo_t save = { 0, NULL };
    int rc = CPCP_TRANSFER_CANCELLED, deliver, status = CPCP_FILE_CANCELLED;
    uint32_t kBytes = 0;
    txn_t *t;

    pthread_mutex_lock(&lock);
    t = find_txn(job->id, 1);
    deliver = t != NULL && t->status == CPCP_FILE_IN_PROGRESS;
    pthread_mutex_unlock(&lock);

    if (deliver)
    {
        int result = receive ? receive(job->sender, job->metadata, job->id, job->filename, job->filesize, &save,
                                       job->destination)
                             : CPCP_DESTINATION_NOT_FOUND;
        pthread_mutex_lock(&lock);
        t = find_txn(job->id, 1);
        if (t != NULL && t->status == CPCP_FILE_IN_PROGRESS)
        {
            rc = result == CPCP_SUCCESS && !save.save ? CPCP_FILE_TRANSFER_REJECTED : result;
            t->status = CPCP_FILE_FAILURE;
            if (rc == CPCP_SUCCESS)
            {
                long bytes = copy_file(job->filename, save.absolutePath);
                if (bytes < 0)
                {
                    rc = CPCP_BAD_FILE;
                    t->status = CPCP_FILE_SAVE_FAILED;
                }
                else
                {
                    t->status = CPCP_FILE_COMPLETED;
                    t->kBytes = bytes / 1024;
                }
            }
        }
        if (t != NULL)
        {
            status = t->status;
            kBytes = t->kBytes;
        }
        pthread_mutex_unlock(&lock);
    }

    receiveStatus = CALLBACK(job->destination, receiveFileStatusCB);
    if (receiveStatus != NULL)
        receiveStatus(rc, job->filename, job->filesize, job->id, kBytes, status, job->destination);
    sendStatus = CALLBACK(job->sender, sendFileAsyncStatusCB);
    if (sendStatus != NULL)
        sendStatus(rc, job->filename, job->filesize, job->id, kBytes, status, job->sender);
    free(save.absolutePath);
    free_job(job);
    return NULL;
}

int CamSendFileCs(const char *handle, const char *destinationHandle, const char *metadata, const char *filename,
                  uint32_t filesize, int32_t blocking, char **identifier)
{
    job_t *job = calloc(1, sizeof(job_t));
    FILE *f = NULL;
    int rc;

    log_call("CamSendFileCs", handle);
    *identifier = NULL;
    rc = check_transfer(handle, destinationHandle, offsetof(Cpcp_Init_t, receiveFileCB), job);
    if (rc == CPCP_SUCCESS && (filename == NULL || (f = fopen(filename, "rb")) == NULL))
        rc = CPCP_BAD_FILE;
    if (rc != CPCP_SUCCESS)
    {
        free_job(job);
        return rc;
    }
    fclose(f);
    job->metadata = dup(metadata);
    job->filename = strdup(filename);
    job->filesize = filesize;
    add_txn(job, 1, CPCP_FILE_IN_PROGRESS, identifier);
    start_thread(file_thread, job);
    return CPCP_SUCCESS;
}

static int file_status(const char *call, const char *handle, const char *identifier, int cancel,
                       Cpcp_FileStatusInfo_t **info)
{
    txn_t *t;
    int rc = CPCP_SUCCESS;

    log_call(call, handle);
    *info = NULL;
    pthread_mutex_lock(&lock);
    t = find_txn(identifier, 1);
    if (find_app(handle) == NULL)
        rc = CPCP_BAD_HANDLE;
    else if (t == NULL)
        rc = CPCP_MATCH_NOT_FOUND;
    else
    {
        if (cancel && t->status == CPCP_FILE_IN_PROGRESS)
            t->status = CPCP_FILE_CANCELLED;
        *info = calloc(1, sizeof(Cpcp_FileStatusInfo_t));
        (*info)->filename = dup(t->filename);
        (*info)->filesize = t->filesize;
        (*info)->identifier = strdup(t->id);
        (*info)->kBytesTransferred = t->kBytes;
        (*info)->status = t->status;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int CamGetFileStatusCs(const char *handle, const char *identifier, Cpcp_FileStatusInfo_t **info)
{
    return file_status("CamGetFileStatusCs", handle, identifier, 0, info);
}

int CamCancelSendFileCs(const char *handle, const char *identifier, Cpcp_FileStatusInfo_t **info)
{
    return file_status("CamCancelSendFileCs", handle, identifier, 1, info);
}

void CamFreeFileStatusInfoCs(Cpcp_FileStatusInfo_t *info)
{
    log_call("CamFreeFileStatusInfoCs", NULL);
    if (info != NULL)
    {
        free(info->filename);
        free(info->identifier);
    }
    free(info);
}
