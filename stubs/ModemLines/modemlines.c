/* LD_PRELOAD library for the tests on Linux: lets Mono's SerialPort open a pseudo-terminal. Mono's
   open sets the modem lines, which a pty refuses ("Inappropriate ioctl for device"); this answers
   TIOCMBIS/TIOCMBIC/TIOCMGET/TIOCMSET on a pty and passes every other ioctl on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	va_list ap;
	va_start(ap, request);
	void *arg = va_arg(ap, void *);
	va_end(ap);
	int modem = request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET;
	const char *name = modem ? ttyname(fd) : NULL;
	if (name && strncmp(name, "/dev/pts/", 9) == 0)
	{
		if (request == TIOCMGET)
			*(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		return 0;
	}
	return ((int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl"))(fd, request, arg);
}
