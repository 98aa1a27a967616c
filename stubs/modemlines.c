/*
 * Stand-in for a serial adapter's modem lines (DTR, RTS, CTS, ...), for runs on a
 * pseudo-terminal. A pseudo-terminal has no modem lines and refuses their ioctls, which
 * makes Mono's SerialPort.Open and DtrEnable/RtsEnable fail. Loaded with LD_PRELOAD, this
 * answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with success where the device refuses them,
 * keeping the lines set per file descriptor; every other ioctl goes to the C library.
 * Build: gcc -shared -fPIC -o libmodemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAXFD 4096
static int lines[MAXFD];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	int *arg, r;

	va_start(ap, request);
	arg = va_arg(ap, int *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	r = real_ioctl(fd, request, arg);
	if (r == -1 && (errno == ENOTTY || errno == EINVAL) && fd >= 0 && fd < MAXFD) {
		switch (request) {
		case TIOCMGET: *arg = lines[fd]; return 0;
		case TIOCMSET: lines[fd] = *arg; return 0;
		case TIOCMBIS: lines[fd] |= *arg; return 0;
		case TIOCMBIC: lines[fd] &= ~*arg; return 0;
		}
	}
	return r;
}
