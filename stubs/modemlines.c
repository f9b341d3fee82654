/* Stand-in for a USB CDC port's modem-control lines (DTR, RTS, CTS, DSR, CD) on a pseudo-terminal.
 * Mono's SerialPort.Open sets DTR and RTS with TIOCMGET/TIOCMSET, which a pty refuses (ENOTTY).
 * Loaded with LD_PRELOAD, this lets those ioctls succeed on a pty and keeps the lines' state. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modemLines = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);

    if (!realIoctl)
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = realIoctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY)
    {
        switch (request)
        {
        case TIOCMGET: *arg = modemLines; return 0;
        case TIOCMSET: modemLines = *arg; return 0;
        case TIOCMBIS: modemLines |= *arg; return 0;
        case TIOCMBIC: modemLines &= ~*arg; return 0;
        }
    }
    return result;
}
