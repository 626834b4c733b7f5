/*
 * modemlines.c - LD_PRELOAD shim for running the client against the device stub.
 *
 * It stands in for a USB serial adapter's line settings. A pseudo-terminal refuses
 * the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) that Mono's
 * SerialPort.Open issues, which a USB serial adapter accepts. When the real ioctl
 * fails with ENOTTY or EINVAL for one of these requests, the shim reports success;
 * TIOCMGET then reports DSR, CTS and CD as set. A pseudo-terminal also drops the
 * parity bit, so tcsetattr with parity (the USS link runs with even parity) fails
 * with EINVAL; the shim then sets the same attributes without parity. Every other
 * call goes to the real function unchanged.
 *
 * Build: cc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl
 * Use:   LD_PRELOAD=$PWD/stubs/modemlines.so mono client.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET ||
         request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return rc;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios without_parity;
    int rc;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    rc = real_tcsetattr(fd, optional_actions, termios_p);
    if (rc == -1 && errno == EINVAL && (termios_p->c_cflag & PARENB)) {
        without_parity = *termios_p;
        without_parity.c_cflag &= ~(PARENB | PARODD);
        rc = real_tcsetattr(fd, optional_actions, &without_parity);
    }
    return rc;
}
