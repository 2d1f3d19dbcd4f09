/*
 * Stand-in for a serial port's modem lines (DTR, RTS, CTS, DSR, DCD, RI), used by tests and tries only.
 *
 * A pseudo-terminal (socat pty pair) has no modem lines: the kernel answers TIOCMGET/TIOCMSET/TIOCMBIS/
 * TIOCMBIC on a pty with ENOTTY, and Mono's SerialPort.Open() fails on it ("Inappropriate ioctl for
 * device"), because it always sets DTR and RTS. Loaded with LD_PRELOAD, this library wraps ioctl():
 * when one of those four calls fails on a terminal, it keeps the line states of that descriptor itself,
 * so setting a line succeeds and reading the lines gives back what was set. Everything else goes to the
 * real ioctl unchanged.
 *
 *   LD_PRELOAD=stubs/native/bin/libptymodem.so mono program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FDS 4096

/* line states per descriptor, kept only for terminals whose driver has no modem lines */
static int lines[MAX_FDS];

typedef int (*ioctl_fn)(int, unsigned long, ...);

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list ap;
    void *arg;
    int result, *bits;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
    {
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
    }
    result = real_ioctl(fd, request, arg);
    if (result == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FDS || !arg)
    {
        return result;
    }
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
    {
        return result;
    }
    if (!isatty(fd))
    {
        errno = ENOTTY;
        return result;
    }
    bits = (int *)arg;
    switch (request)
    {
        case TIOCMGET: *bits = lines[fd]; break;
        case TIOCMSET: lines[fd] = *bits; break;
        case TIOCMBIS: lines[fd] |= *bits; break;
        case TIOCMBIC: lines[fd] &= ~*bits; break;
    }
    return 0;
}
