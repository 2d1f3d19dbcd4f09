/*
 * Stand-in for dch_32.dll, the vendor DLL of the DC-Hi-Net gateway (used by ValtetraInput, DcHiNetWrapper).
 * It is not the vendor's library: it talks to a "gateway" on a serial line (e.g. a socat pty) in
 * this plain line format of its own:
 *   stand-in -> gateway:  "?\n"                   asks for the number of channels (HINET_Init2)
 *   gateway -> stand-in:  "N <count>\n"           the number of channels
 *                         "<ch> <value>\n"        current value of channel ch (1..count)
 *                         "<ch> <value> T\n"      the same, taken over by channel ch's foot switch
 * Lines are read when HINET_Get is called (and while HINET_Init2 waits for the count); the trigger
 * flags HINET_Trigger reports belong to that reading. Only the current value (type 0) is kept.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <locale.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define MAXCH 2000

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int fd = -1;
static int channels;
static double values[MAXCH];
static int triggered[MAXCH];
static char line[256];
static size_t linelen;

static speed_t speed_of(int baud)
{
    switch (baud)
    {
        case 1200: return B1200;
        case 2400: return B2400;
        case 4800: return B4800;
        case 9600: return B9600;
        case 19200: return B19200;
        case 38400: return B38400;
        case 57600: return B57600;
        case 115200: return B115200;
        default: return B9600;
    }
}

static void parse_line(void)
{
    static locale_t c_locale;
    char *end, *rest;
    line[linelen] = 0;
    linelen = 0;
    if (line[0] == 'N')
    {
        long n = strtol(line + 1, NULL, 10);
        channels = n < 0 ? 0 : (n > MAXCH ? MAXCH : (int)n);
        return;
    }
    long ch = strtol(line, &end, 10);
    if (end == line || ch < 1 || ch > MAXCH)
        return;
    /* values always use '.', whatever locale the host process has set */
    if (!c_locale)
        c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    double v = strtod_l(end, &rest, c_locale);
    if (rest == end)
        return;
    values[ch - 1] = v;
    if (strchr(rest, 'T'))
        triggered[ch - 1] = 1;
}

/* Reads what the gateway has sent so far (non-blocking) and takes over every complete line. */
static void pump(void)
{
    char buf[256];
    ssize_t n;
    while (fd >= 0 && (n = read(fd, buf, sizeof buf)) > 0)
        for (ssize_t i = 0; i < n; i++)
        {
            if (buf[i] == '\n' || buf[i] == '\r')
            {
                if (linelen > 0)
                    parse_line();
            }
            else if (linelen < sizeof line - 1)
                line[linelen++] = buf[i];
        }
}

static void close_port(void)
{
    if (fd >= 0)
        close(fd);
    fd = -1;
    channels = 0;
    linelen = 0;
    memset(triggered, 0, sizeof triggered);
    memset(values, 0, sizeof values);
}

int HINET_Version(char *version)
{
    strcpy(version, "DCH-STUB 1.0");
    return 1;
}

/* init: "PORT:BAUD,n,8,1"; the port is everything before the last ':'. Answers the channel count. */
int HINET_Init2(const char *init)
{
    char port[512];
    const char *colon = init ? strrchr(init, ':') : NULL;
    if (!colon || (size_t)(colon - init) >= sizeof port)
        return 0;
    memcpy(port, init, colon - init);
    port[colon - init] = 0;

    pthread_mutex_lock(&lock);
    close_port();
    fd = open(port, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd >= 0)
    {
        struct termios t;
        if (tcgetattr(fd, &t) == 0)
        {
            cfmakeraw(&t);
            cfsetspeed(&t, speed_of(atoi(colon + 1)));
            tcsetattr(fd, TCSANOW, &t);
        }
        tcflush(fd, TCIFLUSH);
        if (write(fd, "?\n", 2) == 2)
        {
            /* waits up to 1 s for "N <count>" */
            for (int i = 0; i < 20 && channels == 0; i++)
            {
                struct pollfd p = { fd, POLLIN, 0 };
                poll(&p, 1, 50);
                pump();
            }
        }
        if (channels == 0)
            close_port();
    }
    int result = channels;
    pthread_mutex_unlock(&lock);
    return result;
}

int HINET_Exit(void)
{
    pthread_mutex_lock(&lock);
    close_port();
    pthread_mutex_unlock(&lock);
    return 1;
}

/* channel 0: values[i-1] = channel i for all channels; channel c: values[0] = channel c. */
int HINET_Get(int type, int channel, double *out, int wait)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    pump();
    if (fd >= 0 && type == 0 && channel >= 0 && channel <= channels)
    {
        if (channel == 0)
            memcpy(out, values, channels * sizeof(double));
        else
            out[0] = values[channel - 1];
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* 1 once per foot-switch reading of the channel taken in by HINET_Get. */
int HINET_Trigger(int channel)
{
    int fired = 0;
    pthread_mutex_lock(&lock);
    if (channel >= 1 && channel <= channels && triggered[channel - 1])
    {
        triggered[channel - 1] = 0;
        fired = 1;
    }
    pthread_mutex_unlock(&lock);
    return fired;
}

/* Non-zero while the gateway's line is open and not hung up (socat gone). */
int SINGLE_Version(char *version)
{
    int up = 0;
    pthread_mutex_lock(&lock);
    if (fd >= 0)
    {
        struct pollfd p = { fd, 0, 0 };
        up = poll(&p, 1, 0) >= 0 && !(p.revents & (POLLHUP | POLLERR | POLLNVAL));
        if (up && version)
            strcpy(version, "DCH-STUB");
    }
    pthread_mutex_unlock(&lock);
    return up;
}
