/*
 * Stand-in for a serial device's modem-control lines, preloaded into Mono (LD_PRELOAD) so that
 * Mono's SerialPort can open the echo device's pty: a pty refuses TIOCMGET and TIOCMSET with
 * ENOTTY, and Mono then fails to open it. Only those two refusals are answered with success
 * (TIOCMGET: no line set); every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (real == 0) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real(fd, request, arg);
    if (ret == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET) *(int *)arg = 0;
        ret = 0;
    }
    return ret;
}
