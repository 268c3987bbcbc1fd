/* Stand-in for a serial adapter's modem lines, for the stand-in board only: Mono's SerialPort
   sets DTR and RTS when it opens a port, which a pseudo-terminal refuses. Preloaded, this answers
   the modem-line ioctls of a pseudo-terminal as if the lines were there and hands every other
   call on unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    va_list rest;
    va_start(rest, request);
    void *arg = va_arg(rest, void *);
    va_end(rest);
    static int (*next)(int, unsigned long, void *);
    if (!next) next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    const char *name = modem ? ttyname(fd) : NULL;
    if (name == NULL || strncmp(name, "/dev/pts/", 9) != 0) return next(fd, request, arg);
    int *value = arg;
    if (request == TIOCMGET) *value = lines;
    else if (request == TIOCMSET) lines = *value;
    else if (request == TIOCMBIS) lines |= *value;
    else lines &= ~*value;
    return 0;
}
