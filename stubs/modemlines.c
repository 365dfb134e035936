/* Stand-in for serial hardware's modem lines. A socat pty pair stands in for the cable, and a
 * pty refuses the ioctls with which Mono's SerialPort sets DTR and RTS. Loaded with LD_PRELOAD,
 * this answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC from one stored set of lines and passes
 * every other ioctl on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    switch (request) {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    }
    static int (*next)(int, unsigned long, void *);
    if (!next) next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    return next(fd, request, arg);
}
