/* Stands in for the native Selnenia.Usb.dll that UsbCommunicator calls: the drive's blocks go over TCP to 127.0.0.1:$SELNENIA_USB_<drive> (the face device stand-in's --usb-tcp port), each as a 4-byte length and the block. */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* users counts the transfers running; closed, set by usbcomm_close, makes the last of them free the drive. */
typedef struct { int fd, users, closed; pthread_mutex_t lock; } usb_drive;

static int io_all(int fd, unsigned char *p, int n, int reading) {
  for (int done = 0; done < n; ) {
    ssize_t r = reading ? recv(fd, p + done, n - done, 0) : send(fd, p + done, n - done, MSG_NOSIGNAL);
    if (r < 0 && errno == EINTR) continue; /* a signal cut the call short: the link is still there */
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
  usb_drive *d = calloc(1, sizeof *d);
  d->fd = fd;
  pthread_mutex_init(&d->lock, NULL);
  return d;
}

/* Counts a transfer in (+1) or out (-1), or closes (0); the last to leave a closed drive frees it. Returns 0 once it is closed. */
static int drive_use(usb_drive *d, int step) {
  pthread_mutex_lock(&d->lock);
  if (step == 0 && !d->closed) {
    d->closed = 1;
    shutdown(d->fd, SHUT_RDWR); /* a transfer still waiting ends: the link is gone */
  }
  int open = !d->closed;
  if (open || step < 0) d->users += step;
  int last = d->closed && d->users == 0;
  pthread_mutex_unlock(&d->lock);
  if (last) {
    close(d->fd);
    pthread_mutex_destroy(&d->lock);
    free(d);
  }
  return open;
}

void usbcomm_close(void *handle) {
  drive_use(handle, 0);
}

static int transfer(usb_drive *d, unsigned char *buffer, int offset, int length, int is_read, int timeout) {
  uint32_t n;
  if (!is_read) {
    n = (uint32_t)length;
    return io_all(d->fd, (unsigned char *)&n, 4, 0) && io_all(d->fd, buffer + offset, length, 0) ? length : -1;
  }
  struct pollfd p = { .fd = d->fd, .events = POLLIN };
  int ready;
  while ((ready = poll(&p, 1, timeout)) < 0 && errno == EINTR) {} /* a signal is no lost link: wait again */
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

/* Writes one block, or reads one block (waiting up to timeout ms): returns its length, 0 on timeout, -1 when the link is gone. */
int usbcomm_transfer(void *handle, unsigned char *buffer, int offset, int length, int is_read, int timeout) {
  usb_drive *d = handle;
  if (!drive_use(d, 1)) return -1;
  int r = transfer(d, buffer, offset, length, is_read, timeout);
  drive_use(d, -1);
  return r;
}
