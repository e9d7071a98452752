/* Stand-in for the modem lines of a serial cable, preloaded (LD_PRELOAD) into the service's process.
 * A pseudo-terminal has no modem lines, so TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC fail on it with ENOTTY.
 * Here they answer as a null-modem cable to a ready device would: the lines the port raises (DTR, RTS) are kept,
 * and the device's lines (CTS, DSR, CD) read as raised. Every other call goes on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int raised = 0;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...) = 0;
    va_list args;
    int *bits;
    int result;

    va_start(args, request);
    bits = va_arg(args, int *);
    va_end(args);
    if (!next)
        next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = next(fd, request, bits);
    if (result == 0 || errno != ENOTTY || !isatty(fd))
        return result;
    switch (request)
    {
    case TIOCMGET:
        *bits = raised | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    case TIOCMSET:
        raised = *bits & (TIOCM_DTR | TIOCM_RTS);
        return 0;
    case TIOCMBIS:
        raised |= *bits & (TIOCM_DTR | TIOCM_RTS);
        return 0;
    case TIOCMBIC:
        raised &= ~*bits;
        return 0;
    }
    return result;
}
