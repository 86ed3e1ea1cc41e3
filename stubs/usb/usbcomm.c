/* Stands in for the native Selnenia.Usb.dll that UsbCommunicator calls: the drive's blocks go over TCP to 127.0.0.1:$SELNENIA_USB_<drive> (the face device stand-in's --usb-tcp port), each as a 4-byte length and the block. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct { int fd; } usb_drive;

static int io_all(int fd, unsigned char *p, int n, int reading) {
  for (int done = 0; done < n; ) {
    ssize_t r = reading ? recv(fd, p + done, n - done, 0) : send(fd, p + done, n - done, MSG_NOSIGNAL);
    if (r <= 0) return 0;
    done += (int)r;
  }
  return 1;
}

void *usbcomm_open(char drive) {
  char name[32];
  snprintf(name, sizeof name, "SELNENIA_USB_%c", drive);
  const char *port = getenv(name);
  if (!port) return NULL;
  struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons((uint16_t)atoi(port)) };
  a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
  int fd = socket(AF_INET, SOCK_STREAM, 0);
  if (fd < 0 || connect(fd, (struct sockaddr *)&a, sizeof a) != 0) {
    if (fd >= 0) close(fd);
    return NULL;
  }
  usb_drive *d = malloc(sizeof *d);
  d->fd = fd;
  return d;
}

void usbcomm_close(void *handle) {
  usb_drive *d = handle;
  close(d->fd);
  free(d);
}

/* Writes one block, or reads one block (waiting up to timeout ms): returns its length, 0 on timeout, -1 when the link is gone. */
int usbcomm_transfer(void *handle, unsigned char *buffer, int offset, int length, int is_read, int timeout) {
  usb_drive *d = handle;
  uint32_t n;
  if (!is_read) {
    n = (uint32_t)length;
    return io_all(d->fd, (unsigned char *)&n, 4, 0) && io_all(d->fd, buffer + offset, length, 0) ? length : -1;
  }
  struct pollfd p = { .fd = d->fd, .events = POLLIN };
  int ready = poll(&p, 1, timeout);
  if (ready == 0) return 0;
  if (ready < 0 || !io_all(d->fd, (unsigned char *)&n, 4, 1)) return -1;
  int keep = (int)n < length ? (int)n : length;
  if (!io_all(d->fd, buffer + offset, keep, 1)) return -1;
  for (unsigned char skip[256]; n > (uint32_t)keep; ) { /* a block longer than the buffer loses its tail */
    int k = n - keep > sizeof skip ? (int)sizeof skip : (int)(n - keep);
    if (!io_all(d->fd, skip, k, 1)) return -1;
    n -= k;
  }
  return keep;
}
