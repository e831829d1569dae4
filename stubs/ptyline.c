/* Stand-in for a serial adapter's modem-control lines (DTR, RTS, ...), which a pseudo-terminal lacks.
 * Preloaded (LD_PRELOAD), it answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC itself where the real
 * ioctl fails with ENOTTY, keeping the lines' state, so that SerialPort.Open with DTR or RTS enabled
 * works on the device stand-in's pseudo-terminal. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    int *arg, result;

    va_start(args, request);
    arg = va_arg(args, int *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET: *arg = lines; return 0;
        case TIOCMSET: lines = *arg; return 0;
        case TIOCMBIS: lines |= *arg; return 0;
        case TIOCMBIC: lines &= ~*arg; return 0;
        }
    }
    return result;
}
