/* Stands in for a serial port's modem-control lines on a pseudo-terminal (socat's PTY): preloaded (LD_PRELOAD) into a
   program that opens the pty as a serial port, it lets the modem-line ioctls a pty refuses (ENOTTY) succeed, with all lines low. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
  static int (*real)(int, unsigned long, ...);
  va_list ap;
  va_start(ap, request);
  void *arg = va_arg(ap, void *);
  va_end(ap);
  if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
  int r = real(fd, request, arg);
  if (r == -1 && errno == ENOTTY
      && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
    if (request == TIOCMGET) *(int *)arg = 0;
    return 0;
  }
  return r;
}
