/* Stand-in for a real serial port's modem lines, preloaded with LD_PRELOAD under Mono.
 * Mono's SerialPort.Open always sets DTR and RTS, which a pseudo-terminal (the dongle
 * stand-in behind socat) refuses with "Inappropriate ioctl for device". Where the device
 * refuses TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, this answers with success instead.
 * Build: gcc -shared -fPIC -o ptyioctl.so ptyioctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
        return 0;
    if (result == -1 && request == TIOCMGET) {
        *(int *)arg = 0;
        return 0;
    }
    return result;
}
