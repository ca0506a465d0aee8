/*
 * Shim, not part of the tool: Debian's Mono 6.8 sets the DTR and RTS lines when it opens a serial
 * port and fails when that does, but a pseudo-terminal answers the modem-line ioctls with ENOTTY
 * on Linux 5.13 and later. Loaded with LD_PRELOAD, this lets those calls succeed on a device that
 * has no modem lines, as later Mono releases do, so SerialPort opens the socat pty pair.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
