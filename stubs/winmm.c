/*
 * Stand-in for the microphone of winmm.dll (waveIn*), for the dictation program under Mono.
 * Built as libwinmm.so (gcc), which Mono loads for "winmm.dll". The microphone is fed from a WAV file:
 * DIKTAT_MIKROFON names a 16 kHz mono 16-bit WAV; unset or unreadable, waveInOpen answers 2 (no device).
 * After waveInStart a thread fills the oldest queued buffer every 100 ms with the next dwBufferLength
 * bytes of the file's audio, silence once the file has ended, and marks it done. The event handle the
 * caller passes is not signalled: the caller polls.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define WAVERR_STILLPLAYING 33
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define MAX_QUEUE 64

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    unsigned char *audio;
    size_t length, pos;
    WAVEHDR *queue[MAX_QUEUE];
    int queued, running;
    pthread_t thread;
    pthread_mutex_t lock;
} device;

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const unsigned char *p) { return p[0] | p[1] << 8; }

/* Reads the audio of a 16 kHz mono 16-bit PCM WAV; 0 when the file is not one. */
static int load_wav(const char *path, unsigned char **audio, size_t *length)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *b = size > 12 ? malloc(size) : NULL;
    int ok = b && fread(b, 1, size, f) == (size_t)size && !memcmp(b, "RIFF", 4) && !memcmp(b + 8, "WAVE", 4);
    fclose(f);
    int format = 0;
    for (long at = 12; ok && at + 8 <= size; ) {
        uint32_t n = le32(b + at + 4);
        const unsigned char *body = b + at + 8;
        if (!memcmp(b + at, "fmt ", 4) && n >= 16 && at + 8 + 16 <= size)
            format = le16(body) == 1 && le16(body + 2) == 1 && le32(body + 4) == 16000 && le16(body + 14) == 16;
        if (!memcmp(b + at, "data", 4) && format) {
            *length = n < (uint32_t)(size - at - 8) ? n : (size_t)(size - at - 8);
            *audio = malloc(*length ? *length : 1);
            memcpy(*audio, body, *length);
            free(b);
            return 1;
        }
        at += 8 + n + (n & 1);
    }
    free(b);
    return 0;
}

int waveInOpen(device **h, int dev, const WAVEFORMATEX *fmt, void *cb, void *inst, uint32_t flags)
{
    (void)dev; (void)fmt; (void)cb; (void)inst; (void)flags;
    device *d = calloc(1, sizeof *d);
    if (!load_wav(getenv("DIKTAT_MIKROFON"), &d->audio, &d->length)) { free(d); return MMSYSERR_BADDEVICEID; }
    pthread_mutex_init(&d->lock, NULL);
    *h = d;
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(device *h, WAVEHDR *hdr, int size) { (void)h; (void)size; hdr->dwFlags |= WHDR_PREPARED; return MMSYSERR_NOERROR; }

int waveInUnprepareHeader(device *h, WAVEHDR *hdr, int size)
{
    (void)h; (void)size;
    if (hdr->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInAddBuffer(device *h, WAVEHDR *hdr, int size)
{
    (void)size;
    int result = MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&h->lock);
    if (h->queued < MAX_QUEUE) {
        hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        h->queue[h->queued++] = hdr;
        result = MMSYSERR_NOERROR;
    }
    pthread_mutex_unlock(&h->lock);
    return result;
}

/* Hands the oldest queued buffer back done; the caller holds the lock. */
static void finish_oldest(device *d)
{
    WAVEHDR *hdr = d->queue[0];
    memmove(d->queue, d->queue + 1, --d->queued * sizeof *d->queue);
    __atomic_store_n(&hdr->dwFlags, (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

static void *record(void *arg)
{
    device *d = arg;
    for (;;) {
        usleep(100000);
        pthread_mutex_lock(&d->lock);
        if (!d->running) { pthread_mutex_unlock(&d->lock); return NULL; }
        if (d->queued) {
            WAVEHDR *hdr = d->queue[0];
            size_t n = d->length - d->pos < hdr->dwBufferLength ? d->length - d->pos : hdr->dwBufferLength;
            memcpy(hdr->lpData, d->audio + d->pos, n);
            memset(hdr->lpData + n, 0, hdr->dwBufferLength - n);
            d->pos += n;
            hdr->dwBytesRecorded = hdr->dwBufferLength;
            finish_oldest(d);
        }
        pthread_mutex_unlock(&d->lock);
    }
}

int waveInStart(device *h)
{
    pthread_mutex_lock(&h->lock);
    if (!h->running) { h->running = 1; pthread_create(&h->thread, NULL, record, h); }
    pthread_mutex_unlock(&h->lock);
    return MMSYSERR_NOERROR;
}

int waveInReset(device *h)
{
    pthread_mutex_lock(&h->lock);
    int was_running = h->running;
    h->running = 0;
    pthread_mutex_unlock(&h->lock);
    if (was_running) pthread_join(h->thread, NULL);
    pthread_mutex_lock(&h->lock);
    while (h->queued) finish_oldest(h);
    pthread_mutex_unlock(&h->lock);
    return MMSYSERR_NOERROR;
}

int waveInClose(device *h)
{
    waveInReset(h);
    pthread_mutex_destroy(&h->lock);
    free(h->audio);
    free(h);
    return MMSYSERR_NOERROR;
}
