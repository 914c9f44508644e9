/*
 * Stand-in for a serial driver (LD_PRELOAD library), for pseudo-terminals only.
 *
 * Mono's SerialPort cannot open a pseudo-terminal: the modem-control ioctls answer ENOTTY,
 * and the kernel keeps no parity or data-bit setting on a pty. For pty descriptors this
 * library lets those ioctls succeed, and on every tcsetattr writes the line settings that
 * were asked for ("baud databits parity stopbits", e.g. "19200 8 E 1") to
 * $PTY_LINE_DIR/pts<N> (default /tmp), where the device stand-in (modbus_device.py) reads
 * them. Other descriptors are left alone.
 *
 * Build: gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>

static int pty_number(int fd)
{
    struct stat st;
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return -1;
    unsigned int major_no = major(st.st_rdev);
    if (major_no < 136 || major_no > 143)
        return -1;
    return (int)((major_no - 136) * 256 + minor(st.st_rdev));
}

static long speed_value(speed_t speed)
{
    static const struct { speed_t code; long baud; } table[] = {
        {B300, 300}, {B600, 600}, {B1200, 1200}, {B2400, 2400}, {B4800, 4800}, {B9600, 9600},
        {B19200, 19200}, {B38400, 38400}, {B57600, 57600}, {B115200, 115200}, {B230400, 230400},
    };
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++)
        if (table[i].code == speed)
            return table[i].baud;
    return 0;
}

static void record_settings(int number, const struct termios *t)
{
    const char *dir = getenv("PTY_LINE_DIR");
    char path[512], tmp[520];
    snprintf(path, sizeof path, "%s/pts%d", dir && *dir ? dir : "/tmp", number);
    snprintf(tmp, sizeof tmp, "%s.new", path);
    int bits = (t->c_cflag & CSIZE) == CS5 ? 5 : (t->c_cflag & CSIZE) == CS6 ? 6
             : (t->c_cflag & CSIZE) == CS7 ? 7 : 8;
    char parity = !(t->c_cflag & PARENB) ? 'N' : (t->c_cflag & PARODD) ? 'O' : 'E';
    FILE *f = fopen(tmp, "w");
    if (!f)
        return;
    fprintf(f, "%ld %d %c %d\n", speed_value(cfgetospeed(t)), bits, parity, (t->c_cflag & CSTOPB) ? 2 : 1);
    fclose(f);
    rename(tmp, path);
}

int tcsetattr(int fd, int action, const struct termios *t)
{
    static int (*real)(int, int, const struct termios *);
    if (!real)
        real = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int number = pty_number(fd);
    if (number < 0)
        return real(fd, action, t);
    record_settings(number, t);
    /* The pty itself carries no parity or character size: ask it for 8 bits, no parity. */
    struct termios plain = *t;
    plain.c_cflag &= ~(PARENB | PARODD | CSIZE);
    plain.c_cflag |= CS8;
    real(fd, action, &plain);
    return 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && pty_number(fd) >= 0)
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        return 0;
    }
    return real(fd, request, arg);
}
