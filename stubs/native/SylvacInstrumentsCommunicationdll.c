/* Stand-in for SylvacInstrumentsCommunicationdll.dll, the vendor DLL of the Bluetooth dongle that
 * plug-in SylvacBluetooth drives; it is not the real library. It stands for the dongles and the instruments in
 * their range, which come from the environment variable SYLVAC_STANDIN, read by SY_init: entries
 * separated by ';', each "dongleId" or "dongleId/mac/name/port", e.g.
 *   SYLVAC_STANDIN="DONGLE01/00:11:22:33:44:55/SY289/7101;DONGLE01/00:11:22:33:44:66/SY293/7102"
 * port is the loopback TCP port (127.0.0.1) the instrument's link listens on. SY_connectInstr
 * connects to it; each line ('\r' or '\n' ended) the instrument sends comes back as a DataMessage
 * callback (line, mac); SY_sendCmd writes the command and '\r' to the link. A scan lists the
 * dongle's unconnected instruments as found.
 * Strings cross as BSTR the way Mono passes them on Linux: malloc'ed, a 4-byte byte-length prefix,
 * UTF-16LE text, NUL; the pointer is to the text. Callbacks come from the library's own thread.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef uint16_t *BSTR;
typedef void (*callback_t)(BSTR arg1, BSTR arg2, int type);

enum { INFO_MESSAGE = 0, DATA_MESSAGE = 1, FOUND_INSTRUMENT = 4, CONNECT_SUCCESS = 6, CONNECT_FAIL = 7,
       DISCONNECT_EVENT = 8, DESIRED_DISCONNECT = 9, SCAN_START = 10, SCAN_STOP = 11, END_INIT = 12, ERROR_MSG = 14 };
enum { DONGLE_DEVICE = 1, TYPE_INSTRUMENT = 1, SYLVAC_INSTR = 0, DEVICE_CONNECTED = 3, DEVICE_DISCONNECTED = 8 };

typedef struct { uint32_t deviceNumber; int32_t type; BSTR uniqueId; BSTR description; } DeviceInfo;
typedef struct {
    uint32_t instrNumber; uint16_t bond; BSTR dongleAdress; BSTR macAdress; BSTR name;
    int32_t state; int32_t typeDevice; int32_t type; uint16_t writeHandle;
} BtInstrument;

#define MAX_DONGLES 8
#define MAX_INSTR 32
typedef struct { char id[64]; int scan; } dongle_t;     /* scan: id of the running scan, 0 = none */
typedef struct {
    int dongle; char mac[32]; char name[32]; int port;
    int found; int fd; int busy; int desired; uint16_t bond; uint16_t writeHandle;
} instr_t;                                               /* busy: connecting or connected (fd >= 0) */

static pthread_mutex_t st = PTHREAD_MUTEX_INITIALIZER;   /* guards the lists and the queue */
static pthread_cond_t queued = PTHREAD_COND_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static callback_t cb;
static int gen;                                          /* a new one per SY_init; older threads fall silent */
static dongle_t dongles[MAX_DONGLES];
static int ndongles;
static instr_t instrs[MAX_INSTR];
static int ninstrs;
static int scans;

static BSTR bstr(const char *s)
{
    size_t n = strlen(s);
    char *p = malloc(4 + 2 * n + 2);
    *(uint32_t *)p = (uint32_t)(2 * n);
    BSTR b = (BSTR)(p + 4);
    for (size_t i = 0; i <= n; i++)
        b[i] = (unsigned char)s[i];
    return b;
}

static void bstr_free(BSTR b)
{
    free((char *)b - 4);
}

static void narrow(char *out, size_t size, const uint16_t *b)
{
    size_t i = 0;
    for (; b && b[i] && i + 1 < size; i++)
        out[i] = (char)b[i];
    out[i] = 0;
}

/* Callbacks go through a queue to one thread of their own, in order, so no caller of the library
 * waits for a callback and no lock is held while one runs. */
typedef struct message { struct message *next; int gen; int type; char *arg1, *arg2; } message_t;
static message_t *head, *tail;

static void *dispatch_thread(void *arg)
{
    for (;;) {
        pthread_mutex_lock(&st);
        while (!head)
            pthread_cond_wait(&queued, &st);
        message_t *m = head;
        head = m->next;
        if (!head)
            tail = NULL;
        callback_t call = m->gen == gen ? cb : NULL;
        pthread_mutex_unlock(&st);
        if (call) {
            BSTR a = bstr(m->arg1), b = bstr(m->arg2);
            call(a, b, m->type);
            bstr_free(a);
            bstr_free(b);
        }
        free(m->arg1);
        free(m->arg2);
        free(m);
    }
    return NULL;
}

static void init_once(void)
{
    pthread_t t;
    if (pthread_create(&t, NULL, dispatch_thread, NULL) == 0)
        pthread_detach(t);
}

static void notify(int g, const char *arg1, const char *arg2, int type)
{
    message_t *m = calloc(1, sizeof *m);
    m->gen = g;
    m->type = type;
    m->arg1 = strdup(arg1);
    m->arg2 = strdup(arg2);
    pthread_mutex_lock(&st);
    if (tail)
        tail->next = m;
    else
        head = m;
    tail = m;
    pthread_cond_signal(&queued);
    pthread_mutex_unlock(&st);
}

static void spawn(void *(*fn)(void *), intptr_t arg)
{
    pthread_t t;
    if (pthread_create(&t, NULL, fn, (void *)arg) == 0)
        pthread_detach(t);
}

static void fill(int i, BtInstrument *out)
{
    out->instrNumber = (uint32_t)i;
    out->bond = instrs[i].bond;
    out->dongleAdress = bstr(dongles[instrs[i].dongle].id);
    out->macAdress = bstr(instrs[i].mac);
    out->name = bstr(instrs[i].name);
    out->state = instrs[i].fd >= 0 ? DEVICE_CONNECTED : DEVICE_DISCONNECTED;
    out->typeDevice = TYPE_INSTRUMENT;
    out->type = SYLVAC_INSTR;
    out->writeHandle = instrs[i].writeHandle;
}

/* Index of the n-th instrument of a dongle that is found (which 1) or connected (which 2). */
static int nth(uint32_t dongle, int n, int which)
{
    for (int i = 0; i < ninstrs; i++)
        if (instrs[i].dongle == (int)dongle && (which == 1 ? instrs[i].found : instrs[i].fd >= 0) && n-- == 0)
            return i;
    return -1;
}

void SY_init(callback_t callback, int decimalSeparator)
{
    pthread_once(&once, init_once);
    pthread_mutex_lock(&st);
    for (int i = 0; i < ninstrs; i++)
        if (instrs[i].fd >= 0)
            shutdown(instrs[i].fd, SHUT_RDWR);
    ndongles = ninstrs = 0;
    const char *env = getenv("SYLVAC_STANDIN");
    char *conf = strdup(env ? env : ""), *save = NULL;
    for (char *e = strtok_r(conf, ";", &save); e; e = strtok_r(NULL, ";", &save)) {
        char *f[4] = { 0 }, *s2 = NULL;
        int n = 0;
        for (char *p = strtok_r(e, "/", &s2); p && n < 4; p = strtok_r(NULL, "/", &s2))
            f[n++] = p;
        int d = 0;
        while (d < ndongles && strcmp(dongles[d].id, f[0]))
            d++;
        if (d == ndongles && ndongles < MAX_DONGLES) {
            memset(&dongles[d], 0, sizeof dongles[d]);
            snprintf(dongles[d].id, sizeof dongles[d].id, "%s", f[0]);
            ndongles++;
        }
        if (n == 4 && d < ndongles && ninstrs < MAX_INSTR) {
            instr_t *in = &instrs[ninstrs++];
            memset(in, 0, sizeof *in);
            in->dongle = d;
            in->fd = -1;
            snprintf(in->mac, sizeof in->mac, "%s", f[1]);
            snprintf(in->name, sizeof in->name, "%s", f[2]);
            in->port = atoi(f[3]);
        }
    }
    free(conf);
    cb = callback;
    int g = ++gen;
    pthread_mutex_unlock(&st);
    notify(g, "Initialisation finished", "", END_INIT);
}

void SY_quit(void)
{
    pthread_mutex_lock(&st);
    gen++;
    cb = NULL;
    for (int i = 0; i < ninstrs; i++)
        if (instrs[i].fd >= 0)
            shutdown(instrs[i].fd, SHUT_RDWR);
    for (int d = 0; d < ndongles; d++)
        dongles[d].scan = 0;
    pthread_mutex_unlock(&st);
}

BSTR SY_getDLLVersion(void)
{
    return bstr("stand-in 1.0");
}

int SY_getNumberDeviceConnected(void)
{
    return ndongles;
}

void SY_getDeviceInfo(uint32_t index, DeviceInfo *device)
{
    pthread_mutex_lock(&st);
    if (index < (uint32_t)ndongles) {
        device->deviceNumber = index;
        device->type = DONGLE_DEVICE;
        device->uniqueId = bstr(dongles[index].id);
        device->description = bstr("");
    }
    pthread_mutex_unlock(&st);
}

BSTR SY_toString(uint32_t deviceNumber)
{
    char text[128] = "";
    pthread_mutex_lock(&st);
    if (deviceNumber < (uint32_t)ndongles)
        snprintf(text, sizeof text, "Dongle %s", dongles[deviceNumber].id);
    pthread_mutex_unlock(&st);
    return bstr(text);
}

typedef struct { int dongle; int ms; int gen; int id; } scan_t;

static void *scan_thread(void *arg)
{
    scan_t s = *(scan_t *)arg;
    free(arg);
    char id[64], mac[32];
    snprintf(id, sizeof id, "%s", dongles[s.dongle].id);
    notify(s.gen, "", id, SCAN_START);
    int waited = 0, stopped = 0;
    for (; waited < s.ms && !stopped; waited += 10) {
        if (waited == 300 || (s.ms <= 300 && waited == 0)) {
            for (int i = 0;; i++) {
                pthread_mutex_lock(&st);
                int go = i < ninstrs && dongles[s.dongle].scan == s.id;
                int hit = go && instrs[i].dongle == s.dongle && !instrs[i].busy;
                if (hit) {
                    instrs[i].found = 1;
                    snprintf(mac, sizeof mac, "%s", instrs[i].mac);
                }
                pthread_mutex_unlock(&st);
                if (!go)
                    break;
                if (hit)
                    notify(s.gen, mac, id, FOUND_INSTRUMENT);
            }
        }
        usleep(10000);
        pthread_mutex_lock(&st);
        stopped = dongles[s.dongle].scan != s.id;
        pthread_mutex_unlock(&st);
    }
    pthread_mutex_lock(&st);
    stopped = dongles[s.dongle].scan != s.id;
    if (!stopped)
        dongles[s.dongle].scan = 0;
    pthread_mutex_unlock(&st);
    if (!stopped) {
        char text[128];
        snprintf(text, sizeof text, "Scan finished on dongle %s", id);
        notify(s.gen, text, id, INFO_MESSAGE);
        notify(s.gen, "", id, SCAN_STOP);
    }
    return NULL;
}

void SY_runAScan(int typeScan, BSTR arg, uint32_t deviceNumber)
{
    char text[32];
    narrow(text, sizeof text, arg);
    pthread_mutex_lock(&st);
    if (deviceNumber >= (uint32_t)ndongles) {
        pthread_mutex_unlock(&st);
        return;
    }
    int busy = dongles[deviceNumber].scan != 0, g = gen, id = ++scans;
    if (!busy)
        dongles[deviceNumber].scan = id;
    pthread_mutex_unlock(&st);
    if (busy) {
        notify(g, "Dongle already scanning", dongles[deviceNumber].id, ERROR_MSG);
        return;
    }
    scan_t *s = malloc(sizeof *s);
    s->dongle = (int)deviceNumber;
    s->ms = atoi(text) > 0 ? atoi(text) : 1000;
    s->gen = g;
    s->id = id;
    spawn(scan_thread, (intptr_t)s);
}

void SY_stopScan(uint32_t deviceNumber)
{
    pthread_mutex_lock(&st);
    if (deviceNumber < (uint32_t)ndongles)
        dongles[deviceNumber].scan = 0;
    pthread_mutex_unlock(&st);
}

void SY_clearFoundInstrList(uint32_t dongleNumber)
{
    pthread_mutex_lock(&st);
    for (int i = 0; i < ninstrs; i++)
        if (instrs[i].dongle == (int)dongleNumber)
            instrs[i].found = 0;
    pthread_mutex_unlock(&st);
}

static int count(uint32_t dongle, int which)
{
    pthread_mutex_lock(&st);
    int n = 0;
    while (nth(dongle, n, which) >= 0)
        n++;
    pthread_mutex_unlock(&st);
    return n;
}

static int get(uint32_t dongle, int index, BtInstrument *out, int which)
{
    pthread_mutex_lock(&st);
    int i = nth(dongle, index, which);
    if (i >= 0)
        fill(i, out);
    pthread_mutex_unlock(&st);
    return i >= 0;
}

int SY_getNumberInstrFound(uint32_t dongleNumber) { return count(dongleNumber, 1); }
int SY_getNumberInstrConnectedByDongle(uint32_t dongleNumber) { return count(dongleNumber, 2); }
int SY_getFoundBTInstr(uint32_t dongleNumber, int index, BtInstrument *instr) { return get(dongleNumber, index, instr, 1); }
int SY_getBTInstrFromDongle(uint32_t dongleNumber, int index, BtInstrument *instr) { return get(dongleNumber, index, instr, 2); }

/* Connects an instrument's link, then turns each line it sends into a DataMessage. */
static void *link_thread(void *arg)
{
    int i = (int)(intptr_t)arg;
    pthread_mutex_lock(&st);
    int g = gen, port = instrs[i].port;
    char mac[32], id[64];
    snprintf(mac, sizeof mac, "%s", instrs[i].mac);
    snprintf(id, sizeof id, "%s", dongles[instrs[i].dongle].id);
    pthread_mutex_unlock(&st);

    int fd = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port) };
    sa.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || connect(fd, (struct sockaddr *)&sa, sizeof sa) < 0) {
        if (fd >= 0)
            close(fd);
        pthread_mutex_lock(&st);
        instrs[i].busy = 0;
        pthread_mutex_unlock(&st);
        notify(g, mac, id, CONNECT_FAIL);
        return NULL;
    }
    pthread_mutex_lock(&st);
    instrs[i].fd = fd;
    instrs[i].found = 0;
    instrs[i].desired = 0;
    instrs[i].bond = (uint16_t)(i + 1);
    instrs[i].writeHandle = (uint16_t)(0x20 + i);
    pthread_mutex_unlock(&st);
    notify(g, mac, id, CONNECT_SUCCESS);

    char line[256], buf[256];
    size_t len = 0;
    ssize_t n;
    while ((n = read(fd, buf, sizeof buf)) > 0) {
        for (ssize_t k = 0; k < n; k++) {
            if (buf[k] == '\r' || buf[k] == '\n') {
                line[len] = 0;
                if (len > 0)
                    notify(g, line, mac, DATA_MESSAGE);
                len = 0;
            } else if (len + 1 < sizeof line) {
                line[len++] = buf[k];
            }
        }
    }
    pthread_mutex_lock(&st);
    int desired = instrs[i].desired;
    if (instrs[i].fd == fd) {
        instrs[i].fd = -1;
        instrs[i].busy = 0;
    }
    pthread_mutex_unlock(&st);
    close(fd);
    notify(g, mac, id, desired ? DESIRED_DISCONNECT : DISCONNECT_EVENT);
    return NULL;
}

int SY_connectInstr(uint32_t dongleNumber, uint32_t instrNumber)
{
    pthread_mutex_lock(&st);
    int ok = instrNumber < (uint32_t)ninstrs && instrs[instrNumber].dongle == (int)dongleNumber
             && !instrs[instrNumber].busy;
    if (ok)
        instrs[instrNumber].busy = 1;
    pthread_mutex_unlock(&st);
    if (ok)
        spawn(link_thread, (intptr_t)instrNumber);
    return ok;
}

void SY_disconnectInstr(uint32_t dongleNumber, uint32_t instrNumber, int withRST)
{
    pthread_mutex_lock(&st);
    if (instrNumber < (uint32_t)ninstrs && instrs[instrNumber].dongle == (int)dongleNumber && instrs[instrNumber].fd >= 0) {
        instrs[instrNumber].desired = 1;
        shutdown(instrs[instrNumber].fd, SHUT_RDWR);
    }
    pthread_mutex_unlock(&st);
}

void SY_disconnect(DeviceInfo *device)
{
    for (int i = 0; i < ninstrs; i++)
        SY_disconnectInstr(device->deviceNumber, (uint32_t)i, 0);
}

int SY_sendCmd(BSTR cmd, DeviceInfo *device, int instrNumber)
{
    char text[256];
    narrow(text, sizeof text - 1, cmd);
    strcat(text, "\r");
    int sent = 0;
    pthread_mutex_lock(&st);
    for (int i = 0; i < ninstrs; i++)
        if (instrs[i].dongle == (int)device->deviceNumber && instrs[i].fd >= 0 && (instrNumber < 0 || instrNumber == i))
            sent |= write(instrs[i].fd, text, strlen(text)) == (ssize_t)strlen(text);
    pthread_mutex_unlock(&st);
    return sent;
}

void SY_deleteBond(uint32_t dongleNumber, uint16_t bond)
{
    pthread_mutex_lock(&st);
    for (int i = 0; i < ninstrs; i++)
        if (instrs[i].dongle == (int)dongleNumber && instrs[i].bond == bond)
            instrs[i].bond = 0;
    pthread_mutex_unlock(&st);
}
