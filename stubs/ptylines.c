/* Stand-in for a serial adapter's modem lines, loaded with LD_PRELOAD: a pty has no DTR, RTS or
   CTS, so TIOCMGET on it fails and Mono's SerialPort.Open gives up. Here a terminal that can't
   answer TIOCMGET reports all lines idle; every other call is passed on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...) {
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    int (*real)(int, unsigned long, void *) = dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result != 0 && request == TIOCMGET && isatty(fd)) {
        *(int *)arg = 0;
        return 0;
    }
    return result;
}
