/* Stand-in for winmm.dll, the Windows waveOut audio device: plays each buffer at once into a WAV file in $WINMM_OUT_DIR. */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7, MMSYSERR_NOTSUPPORTED = 8, MMSYSERR_INVALPARAM = 11, WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34,
       WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10, WAVE_MAPPER = -1, WAVE_FORMAT_QUERY = 1, CALLBACK_TYPEMASK = 0x70000 };

#pragma pack(push, 2) /* WAVEFORMATEX: 18 bytes, as WaveOutput.Format declares it */
typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t block_align, bits, extra; } Format;
#pragma pack(pop)
/* WAVEHDR as WaveOutput.Header declares it: natural alignment, 48 bytes on 64-bit (flags at 24), 32 on 32-bit */
typedef struct Header { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct Header *next; uintptr_t reserved; } Header;
typedef struct Device { Format format; int paused; Header *held; struct Device *next; } Device;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Device *devices;
static unsigned counter;

static int valid(Device *d) { for (Device *o = devices; o; o = o->next) if (o == d) return 1; return 0; }

static void put(unsigned char *p, uint32_t v, int n) { for (int i = 0; i < n; i++) p[i] = (unsigned char)(v >> (8 * i)); }

/* Writes the buffer as RIFF/WAVE PCM: sound-0001.wav, -0002... taking the next name not yet in the folder. */
static void play(Device *d, Header *h)
{
    const char *dir = getenv("WINMM_OUT_DIR");
    if (dir && *dir)
    {
        char path[4096]; int fd = -1;
        do snprintf(path, sizeof path, "%s/sound-%04u.wav", dir, ++counter);
        while ((fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644)) < 0 && errno == EEXIST);
        if (fd >= 0)
        {
            unsigned char w[44]; const Format *f = &d->format;
            memcpy(w, "RIFF", 4); put(w + 4, 36 + h->length + (h->length & 1), 4); memcpy(w + 8, "WAVEfmt ", 8); put(w + 16, 16, 4);
            put(w + 20, 1, 2); put(w + 22, f->channels, 2); put(w + 24, f->rate, 4); put(w + 28, f->bytes_per_second, 4);
            put(w + 32, f->block_align, 2); put(w + 34, f->bits, 2); memcpy(w + 36, "data", 4); put(w + 40, h->length, 4);
            int ok = write(fd, w, 44) == 44 && write(fd, h->data, h->length) == (ssize_t)h->length;
            if (h->length & 1) ok = ok && write(fd, "", 1) == 1; /* chunks are padded to even length */
            close(fd);
            if (!ok) fprintf(stderr, "winmm stand-in: could not write %s\n", path);
        }
        else fprintf(stderr, "winmm stand-in: could not create %s\n", path);
    }
    h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
}

/* Holds the lock until the calling function returns. */
static void unlock(int *unused) { (void)unused; pthread_mutex_unlock(&lock); }
#define LOCK pthread_mutex_lock(&lock); int locked_ __attribute__((cleanup(unlock))) = 0; (void)locked_
#define CHECK_HEADER if (!valid(d)) return MMSYSERR_INVALHANDLE; if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM

uint32_t waveOutOpen(Device **out, uint32_t id, const Format *f, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance;
    if (id != (uint32_t)WAVE_MAPPER && id != 0) return 2; /* MMSYSERR_BADDEVICEID */
    if (!f || (!out && !(flags & WAVE_FORMAT_QUERY))) return MMSYSERR_INVALPARAM;
    if (flags & CALLBACK_TYPEMASK) return MMSYSERR_NOTSUPPORTED; /* no notifications: WHDR_DONE is the only signal */
    if (f->tag != 1 || !f->channels || !f->rate || f->bits % 8 || !f->bits || f->bits > 32
        || f->block_align != f->channels * f->bits / 8 || f->bytes_per_second != f->rate * f->block_align) return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return 0;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->format = *f;
    LOCK;
    d->next = devices; devices = d; *out = d;
    return 0;
}

uint32_t waveOutPrepareHeader(Device *d, Header *h, uint32_t size)
{
    LOCK; CHECK_HEADER;
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(Device *d, Header *h, uint32_t size)
{
    LOCK; CHECK_HEADER;
    if (h->flags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->flags &= ~WHDR_PREPARED;
    return 0;
}

/* Plays at once unless paused; a paused device queues the buffer (through next) until restart or reset. */
uint32_t waveOutWrite(Device *d, Header *h, uint32_t size)
{
    LOCK; CHECK_HEADER;
    if (!(h->flags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (h->flags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->next = NULL;
    if (!d->paused) { play(d, h); return 0; }
    Header **tail = &d->held;
    while (*tail) tail = &(*tail)->next;
    *tail = h;
    return 0;
}

uint32_t waveOutPause(Device *d)
{
    LOCK; if (!valid(d)) return MMSYSERR_INVALHANDLE;
    d->paused = 1;
    return 0;
}

uint32_t waveOutRestart(Device *d)
{
    LOCK; if (!valid(d)) return MMSYSERR_INVALHANDLE;
    d->paused = 0;
    for (Header *h = d->held, *n; h; h = n) { n = h->next; play(d, h); }
    d->held = NULL;
    return 0;
}

/* Returns queued buffers unplayed, marked done, and leaves the device unpaused. */
uint32_t waveOutReset(Device *d)
{
    LOCK; if (!valid(d)) return MMSYSERR_INVALHANDLE;
    for (Header *h = d->held; h; h = h->next) h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->held = NULL; d->paused = 0;
    return 0;
}

uint32_t waveOutClose(Device *d)
{
    LOCK; if (!valid(d)) return MMSYSERR_INVALHANDLE;
    if (d->held) return WAVERR_STILLPLAYING;
    for (Device **p = &devices; *p; p = &(*p)->next) if (*p == d) { *p = d->next; break; }
    free(d);
    return 0;
}
