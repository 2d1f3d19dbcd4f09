/*
 * Stand-in for Mwl.dll, the vendor DLL of the Mahr i-Stick (USB radio stick for integrated-wireless
 * gauges), used by MahrIntegratedWireless through MwlWrapper.cs. Built as bin/libMwl.so; Mono finds DllImport("Mwl.dll")
 * as libMwl.so. It is no radio: it plays the stick and the gauges in range from these settings,
 * read from the environment when the library is used:
 *   MWL_STICKS   number of i-Sticks plugged in (default 1); watched while a message callback is
 *                registered, and each change is reported through it, as plugging a stick in or out
 *   MWL_GAUGES   comma list of device numbers of gauges in range; opening one of them connects it
 *   MWL_PAIRING  comma list of gauge type ids (MwlDeviceEnum) now in pairing mode; a pairing open
 *                of that type connects, and its device number then counts as in range
 *   MWL_VALUES   comma list deviceNo=value; a data request of that gauge is answered with the value
 *                (a gauge without one sends nothing)
 *   MWL_TRACE    file to which each open, close and data request is appended as a line
 * Messages reach the message callback from threads of the stand-in, as the stick's messages come
 * after the call that caused them: the device messages (opened, then connected) after a short delay.
 * The answer to a data request reaches the data callback registered for its channel the same way.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MCI_SUCCESS 0
#define MCI_FAILURE -1
#define MCI_INVALID_DEVID -2
#define MWL_NO_ISTICK -3
#define MWL_NO_FREE_CHANNEL -4
#define MWL_DEVICE_BUSY -5

#define WM_MarWL_UsbStickCountChanged 0x7ea
#define WM_MarWL_DeviceOpened 0x7eb
#define WM_MarWL_DeviceConnected 0x7ec
/* No message of the stick: posted for a data request, it goes to the channel's data callback. */
#define DATA_VALUE 0

#define CHANNELS_PER_STICK 8
#define MAX_CHANNELS 64

typedef struct { int major, minor, micro, nano; } MwlVersion;
typedef struct
{
    int DeviceId, DeviceNo, Eco, FreqId, DeviceTypeId, Pairing;
    unsigned int TimeOut;
    char PartNumber[8];
    char Serialnumber[9];
} MwlDevice;

typedef void (*MsgCallback)(int messageId, int deviceId, int parameter);
typedef void (*DataCallback)(int numDevices, int *deviceIds, double *data, void *context);

typedef struct { int open, seq, deviceNo; DataCallback data; void *context; } Channel;
typedef struct { int generation, seq, messageId, deviceId, parameter, delayMs; } Message;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized, generation, sequence, sticks, reportedSticks, watchedGeneration;
static MsgCallback msgCallback;
static Channel channels[MAX_CHANNELS];
static int pairedNumbers[MAX_CHANNELS], pairedCount;

/* Appends one line to the file named by MWL_TRACE, if set. */
static void trace(const char *call, int deviceId, int deviceNo)
{
    const char *path = getenv("MWL_TRACE");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    if (f)
    {
        fprintf(f, "%s %d %d\n", call, deviceId, deviceNo);
        fclose(f);
    }
}

/* Is value in the comma list held by the environment variable name? */
static int listed(const char *name, int value)
{
    const char *s = getenv(name);
    while (s && *s)
    {
        char *end;
        long v = strtol(s, &end, 10);
        if (end != s && v == value)
            return 1;
        s = strchr(s, ',');
        if (s)
            s++;
    }
    return 0;
}

/* The value MWL_VALUES gives the gauge deviceNo; 0 if it gives none. */
static int gaugeValue(int deviceNo, double *value)
{
    const char *s = getenv("MWL_VALUES");
    while (s && *s)
    {
        char *end;
        long v = strtol(s, &end, 10);
        if (end != s && *end == '=' && v == deviceNo)
        {
            *value = strtod(end + 1, NULL);
            return 1;
        }
        s = strchr(s, ',');
        if (s)
            s++;
    }
    return 0;
}

static int inRange(int deviceNo)
{
    for (int i = 0; i < pairedCount; i++)
        if (pairedNumbers[i] == deviceNo)
            return 1;
    return listed("MWL_GAUGES", deviceNo);
}

static int stickSetting(void)
{
    const char *s = getenv("MWL_STICKS");
    return s && *s ? atoi(s) : 1;
}

static void post(int messageId, int channel, int parameter, int delayMs);

/*
 * Polls MWL_STICKS while a message callback is registered and reports each change. It never calls
 * managed code itself (a thread Mono has met would keep the process from ending): post does.
 */
static void *watchSticks(void *arg)
{
    int gen = (int)(long)arg;
    for (;;)
    {
        pthread_mutex_lock(&lock);
        if (!initialized || generation != gen || !msgCallback)
        {
            if (watchedGeneration == gen)
                watchedGeneration = 0;
            pthread_mutex_unlock(&lock);
            return NULL;
        }
        sticks = stickSetting();
        if (sticks != reportedSticks)
        {
            reportedSticks = sticks;
            post(WM_MarWL_UsbStickCountChanged, -1, sticks, 0);
        }
        pthread_mutex_unlock(&lock);
        usleep(100000);
    }
}

static void *deliver(void *arg)
{
    Message m = *(Message *)arg;
    free(arg);
    usleep(m.delayMs * 1000);
    pthread_mutex_lock(&lock);
    MsgCallback cb = initialized && m.generation == generation ? msgCallback : NULL;
    DataCallback data = initialized && m.generation == generation ? channels[m.deviceId].data : NULL;
    void *context = channels[m.deviceId].context;
    double value;
    /* A device message or value is dropped when its channel was closed (or reused) in the meantime. */
    if (m.seq && !(channels[m.deviceId].open && channels[m.deviceId].seq == m.seq))
    {
        cb = NULL;
        data = NULL;
    }
    if (m.messageId != DATA_VALUE || !gaugeValue(channels[m.deviceId].deviceNo, &value))
        data = NULL;
    pthread_mutex_unlock(&lock);
    if (data)
        data(1, &m.deviceId, &value, context);
    else if (cb && m.messageId != DATA_VALUE)
        cb(m.messageId, m.deviceId, m.parameter);
    return NULL;
}

/* Delivers a message from a thread of its own; channel is -1 for none. Called with the lock held. */
static void post(int messageId, int channel, int parameter, int delayMs)
{
    Message *m = malloc(sizeof *m);
    pthread_t t;
    *m = (Message){ generation, channel >= 0 ? channels[channel].seq : 0, messageId, channel >= 0 ? channel : 0, parameter, delayMs };
    if (pthread_create(&t, NULL, deliver, m) == 0)
        pthread_detach(t);
    else
        free(m);
}

static int validId(int id)
{
    return id >= 0 && id < MAX_CHANNELS && channels[id].open;
}

int MwlInitializeLibrary(void)
{
    pthread_mutex_lock(&lock);
    if (!initialized)
    {
        initialized = 1;
        generation++;
        sticks = stickSetting();
        memset(channels, 0, sizeof channels);
    }
    pthread_mutex_unlock(&lock);
    return MCI_SUCCESS;
}

int MwlFreeLibrary(void)
{
    pthread_mutex_lock(&lock);
    int result = initialized ? MCI_SUCCESS : MCI_FAILURE;
    initialized = 0;
    msgCallback = NULL;
    memset(channels, 0, sizeof channels);
    pthread_mutex_unlock(&lock);
    return result;
}

int MwlGetVersion(MwlVersion *version)
{
    *version = (MwlVersion){ 1, 0, 0, 0 };
    return initialized ? MCI_SUCCESS : MCI_FAILURE;
}

int MwlRegisterMsgCallback(MsgCallback cb)
{
    pthread_mutex_lock(&lock);
    int result = initialized ? MCI_SUCCESS : MCI_FAILURE;
    if (initialized)
    {
        pthread_t t;
        msgCallback = cb;
        reportedSticks = -1;
        if (watchedGeneration != generation && pthread_create(&t, NULL, watchSticks, (void *)(long)generation) == 0)
        {
            watchedGeneration = generation;
            pthread_detach(t);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MwlUnregisterMsgCallback(void)
{
    pthread_mutex_lock(&lock);
    msgCallback = NULL;
    pthread_mutex_unlock(&lock);
    return initialized ? MCI_SUCCESS : MCI_FAILURE;
}

int MwlOpen(MwlDevice *device)
{
    int result = MWL_NO_FREE_CHANNEL, id;
    pthread_mutex_lock(&lock);
    if (!initialized)
        result = MCI_FAILURE;
    else if (sticks <= 0)
        result = MWL_NO_ISTICK;
    else
    {
        for (id = 0; id < sticks * CHANNELS_PER_STICK && id < MAX_CHANNELS; id++)
        {
            if (channels[id].open)
                continue;
            channels[id] = (Channel){ 1, ++sequence, device->DeviceNo, NULL, NULL };
            device->DeviceId = id;
            result = MCI_SUCCESS;
            post(WM_MarWL_DeviceOpened, id, 0, 20);
            if (device->Pairing ? listed("MWL_PAIRING", device->DeviceTypeId) : inRange(device->DeviceNo))
            {
                if (device->Pairing && pairedCount < MAX_CHANNELS)
                    pairedNumbers[pairedCount++] = device->DeviceNo;
                post(WM_MarWL_DeviceConnected, id, 1, 100);
            }
            trace("MwlOpen", id, device->DeviceNo);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MwlClose(int deviceId)
{
    pthread_mutex_lock(&lock);
    int result = validId(deviceId) ? MCI_SUCCESS : MCI_INVALID_DEVID;
    if (result == MCI_SUCCESS)
    {
        trace("MwlClose", deviceId, channels[deviceId].deviceNo);
        channels[deviceId].open = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MwlRequestData(int deviceId)
{
    pthread_mutex_lock(&lock);
    int result = validId(deviceId) ? MCI_SUCCESS : MCI_INVALID_DEVID;
    if (result == MCI_SUCCESS)
    {
        trace("MwlRequestData", deviceId, channels[deviceId].deviceNo);
        post(DATA_VALUE, deviceId, 0, 20);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MwlRegisterDataCallback(DataCallback cb, int numDevices, int *deviceIds, void *context)
{
    int result = MCI_SUCCESS;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < numDevices; i++)
    {
        if (!validId(deviceIds[i]))
            result = MCI_INVALID_DEVID;
        else
        {
            channels[deviceIds[i]].data = cb;
            channels[deviceIds[i]].context = context;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int MwlUnregisterDataCallback(DataCallback cb)
{
    int result = MCI_FAILURE;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_CHANNELS; i++)
    {
        if (channels[i].data == cb)
        {
            channels[i].data = NULL;
            result = MCI_SUCCESS;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}
