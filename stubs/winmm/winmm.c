/*
 * Stands in for the sound device: the waveOut functions of Windows' winmm.dll that NAudio 1.10's
 * WaveOut and WaveOutEvent call, for Mono on Linux (mapped by NAudio.dll.config). One output
 * device; each waveOutOpen gets a player thread that takes the written buffers in order, holds
 * each for as long as its audio lasts at the opened format's byte rate, then marks it done
 * (WHDR_DONE, WHDR_INQUEUE cleared) and, for CALLBACK_FUNCTION, calls back WOM_DONE.
 *
 * CALLBACK_EVENT (what WaveOutEvent uses): on Mono the handle NAudio passes is not a native
 * event but Mono's own wait handle, which libmono exports no C call to set. So the player thread
 * attaches to Mono through the embedding API (looked up with dlsym, nothing linked) and sets it
 * with corlib's NativeEventCalls.SetEvent_internal(IntPtr), the call EventWaitHandle.Set makes.
 * Without Mono in the process the event is left alone: WaveOutEvent waits on it with a
 * DesiredLatency timeout and then polls every buffer's WHDR_INQUEUE flag anyway, so it still
 * plays to the end, only up to DesiredLatency late per buffer. CALLBACK_WINDOW is not supported.
 *
 * Every open, reset and close is logged, one line each, to the file named by GALSAVAN_WINMM_LOG
 * (appended) or else stderr; close says the format and the seconds of audio played.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t MMRESULT;
enum { MMSYSERR_NOERROR = 0, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7,
       WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum { WAVE_FORMAT_QUERY = 1, CALLBACK_TYPEMASK = 0x70000, CALLBACK_FUNCTION = 0x30000, CALLBACK_EVENT = 0x50000 };
enum { WOM_OPEN = 0x3BB, WOM_CLOSE = 0x3BC, WOM_DONE = 0x3BD };
enum { TIME_MS = 1, TIME_SAMPLES = 2, TIME_BYTES = 4 };

#pragma pack(push, 2)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)
typedef struct wavehdr { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser; uint32_t dwFlags, dwLoops; struct wavehdr *lpNext; uintptr_t reserved; } WAVEHDR;
typedef struct { uint32_t wType; uint32_t u[2]; } MMTIME;
typedef void (*WAVECB)(void *hwo, uint32_t msg, uintptr_t instance, uintptr_t p1, uintptr_t p2);

typedef struct {
    int id;
    WAVEFORMATEX fmt;
    uint32_t mode;
    WAVECB cb;
    uintptr_t instance;
    int signal;                /* CALLBACK_EVENT with Mono's SetEvent at hand */
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t thread;
    WAVEHDR *head, *tail;
    double left;               /* seconds still to play of head, < 0 when not started */
    int paused, closing;
    uint64_t played, total;    /* bytes: since the last reset (the position), since open */
    uint32_t volume;
} Device;

/* The Mono embedding calls that set an event handle, found at the first open. */
static struct {
    void *(*root)(void);
    void *(*attach)(void *domain);
    void *(*current)(void);
    void (*detach)(void *thread);
    void *(*invoke)(void *method, void *obj, void **args, void **exc);
    void *set_event;
} mono;
static pthread_once_t mono_once = PTHREAD_ONCE_INIT;

static void find_mono(void)
{
    void *(*corlib)(void) = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*cls)(void *, const char *, const char *) = (void *(*)(void *, const char *, const char *))dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method)(void *, const char *, int) = (void *(*)(void *, const char *, int))dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    *(void **)&mono.root = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    *(void **)&mono.attach = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    *(void **)&mono.current = dlsym(RTLD_DEFAULT, "mono_thread_current");
    *(void **)&mono.detach = dlsym(RTLD_DEFAULT, "mono_thread_detach");
    *(void **)&mono.invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    if (!corlib || !cls || !method || !mono.root || !mono.attach || !mono.current || !mono.detach || !mono.invoke) return;
    void *calls = cls(corlib(), "System.Threading", "NativeEventCalls");
    if (calls) mono.set_event = method(calls, "SetEvent_internal", 1);
}

static uint32_t g_volume = 0xFFFFFFFFu;
static int g_next_id = 1;

static void say(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
static void say(const char *fmt, ...)
{
    const char *path = getenv("GALSAVAN_WINMM_LOG");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    FILE *out = f ? f : stderr;
    struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
    struct tm tm; localtime_r(&ts.tv_sec, &tm);
    fprintf(out, "%02d:%02d:%02d.%03ld winmm: ", tm.tm_hour, tm.tm_min, tm.tm_sec, ts.tv_nsec / 1000000);
    va_list ap; va_start(ap, fmt); vfprintf(out, fmt, ap); va_end(ap);
    fputc('\n', out);
    if (f) fclose(f); else fflush(out);
}

static double now(void)
{
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static const char *kind(const WAVEFORMATEX *f)
{
    return f->wFormatTag == 1 ? "pcm" : f->wFormatTag == 3 ? "float" : f->wFormatTag == 0xFFFE ? "extensible" : "other";
}

/* Marks a buffer done and tells the owner; called with the lock held, which the callback must not see.
   The event is set only from the player thread, the one attached to Mono. */
static void finish(Device *d, WAVEHDR *h, int on_player)
{
    h->dwFlags = (h->dwFlags & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE;
    if (d->signal && on_player) {
        void *args[1] = { &d->cb };           /* the event handle came in as the callback */
        pthread_mutex_unlock(&d->mu);
        mono.invoke(mono.set_event, NULL, args, NULL);
        pthread_mutex_lock(&d->mu);
    } else if (d->mode == CALLBACK_FUNCTION && d->cb) {
        pthread_mutex_unlock(&d->mu);
        d->cb(d, WOM_DONE, d->instance, (uintptr_t)h, 0);
        pthread_mutex_lock(&d->mu);
    }
}

static void *player(void *arg)
{
    Device *d = arg;
    if (d->signal) mono.attach(mono.root());
    pthread_mutex_lock(&d->mu);
    for (;;) {
        while (!d->closing && (!d->head || d->paused)) pthread_cond_wait(&d->cv, &d->mu);
        if (d->closing) break;
        WAVEHDR *h = d->head;
        if (d->left < 0) d->left = (double)h->dwBufferLength / d->fmt.nAvgBytesPerSec;
        double start = now(), end = start + d->left;
        struct timespec until = { (time_t)end, (long)((end - (time_t)end) * 1e9) };
        pthread_cond_timedwait(&d->cv, &d->mu, &until);
        if (d->head != h) continue;                 /* reset took it */
        d->left -= now() - start;
        if (d->left > 0) continue;                  /* woken early: pause, write or close */
        d->head = h->lpNext;
        if (!d->head) d->tail = NULL;
        d->left = -1;
        d->played += h->dwBufferLength;
        d->total += h->dwBufferLength;
        finish(d, h, 1);
    }
    pthread_mutex_unlock(&d->mu);
    if (d->signal) mono.detach(mono.current());
    return NULL;
}

uint32_t waveOutGetNumDevs(void) { return 1; }

/* NAudio's WAVEOUTCAPS has a 32-character name; Mono may marshal it as 8- or 16-bit characters,
   which the size tells apart (52/100 bytes narrow, 84/132 wide, without/with the GUIDs). */
MMRESULT waveOutGetDevCaps(intptr_t id, void *caps, uint32_t size)
{
    if (id != 0 && id != -1) return MMSYSERR_BADDEVICEID;
    static const char name[] = "GALSAVAN stand-in output";
    int wide = size == 84 || size == 132;
    unsigned char *p = caps;
    memset(p, 0, size);
    p[0] = 1; p[2] = 1;                              /* wMid, wPid */
    p[4] = 1;                                        /* vDriverVersion */
    size_t at = 8;
    for (size_t i = 0; i < sizeof name; i++) { p[at + (wide ? 2 * i : i)] = (unsigned char)name[i]; }
    at += wide ? 64 : 32;
    uint32_t formats = 0xFFFFF; memcpy(p + at, &formats, 4);
    uint16_t channels = 2; memcpy(p + at + 4, &channels, 2);
    uint32_t support = 0x4 | 0x8 | 0x20;             /* WAVECAPS_VOLUME | LRVOLUME | SAMPLEACCURATE */
    memcpy(p + at + 8, &support, 4);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutOpen(Device **out, intptr_t id, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    if (id != 0 && id != -1) return MMSYSERR_BADDEVICEID;
    if (!fmt || fmt->nAvgBytesPerSec == 0) return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->id = __sync_fetch_and_add(&g_next_id, 1);
    d->fmt = *fmt;
    d->mode = flags & CALLBACK_TYPEMASK;
    pthread_once(&mono_once, find_mono);
    d->signal = d->mode == CALLBACK_EVENT && callback && mono.set_event;
    d->cb = (WAVECB)callback;
    d->instance = instance;
    d->left = -1;
    d->volume = g_volume;
    pthread_mutex_init(&d->mu, NULL);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);   /* the player's deadlines are on now()'s clock */
    pthread_cond_init(&d->cv, &ca);
    pthread_condattr_destroy(&ca);
    pthread_create(&d->thread, NULL, player, d);
    *out = d;
    say("open #%d %u Hz %u ch %u-bit %s, %s callback", d->id, fmt->nSamplesPerSec, fmt->nChannels, fmt->wBitsPerSample, kind(fmt),
        d->mode == CALLBACK_EVENT ? (d->signal ? "event" : "polled event") : d->mode == CALLBACK_FUNCTION ? "function" : "no");
    if (d->mode == CALLBACK_FUNCTION && d->cb) d->cb(d, WOM_OPEN, instance, 0, 0);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutPrepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    (void)d; (void)size;
    h->dwFlags = (h->dwFlags | WHDR_PREPARED) & ~(uint32_t)WHDR_DONE;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    (void)d; (void)size;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags &= ~(uint32_t)WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutWrite(Device *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->mu);
    h->dwFlags = (h->dwFlags & ~(uint32_t)WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

/* Stops at once: every queued buffer comes back done, and the position goes back to zero. */
MMRESULT waveOutReset(Device *d)
{
    pthread_mutex_lock(&d->mu);
    int n = 0;
    uint64_t played = d->played;
    while (d->head) {
        WAVEHDR *h = d->head;
        d->head = h->lpNext;
        if (!d->head) d->tail = NULL;
        n++;
        finish(d, h, 0);
    }
    d->left = -1;
    d->paused = 0;
    d->played = 0;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    say("reset #%d after %.2f s, %d buffer(s) dropped", d->id, (double)played / d->fmt.nAvgBytesPerSec, n);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutPause(Device *d)
{
    pthread_mutex_lock(&d->mu);
    d->paused = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutRestart(Device *d)
{
    pthread_mutex_lock(&d->mu);
    d->paused = 0;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutClose(Device *d)
{
    pthread_mutex_lock(&d->mu);
    if (d->head) { pthread_mutex_unlock(&d->mu); return WAVERR_STILLPLAYING; }
    d->closing = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    say("close #%d %u Hz %u ch %u-bit %s, played %.2f s", d->id, d->fmt.nSamplesPerSec, d->fmt.nChannels, d->fmt.wBitsPerSample,
        kind(&d->fmt), (double)d->total / d->fmt.nAvgBytesPerSec);
    if (d->mode == CALLBACK_FUNCTION && d->cb) d->cb(d, WOM_CLOSE, d->instance, 0, 0);
    pthread_mutex_destroy(&d->mu);
    pthread_cond_destroy(&d->cv);
    free(d);
    return MMSYSERR_NOERROR;
}

/* Bytes played so far (whole buffers), in the unit asked for; anything but ms or samples gets bytes. */
MMRESULT waveOutGetPosition(Device *d, MMTIME *t, uint32_t size)
{
    (void)size;
    pthread_mutex_lock(&d->mu);
    uint64_t bytes = d->played;
    pthread_mutex_unlock(&d->mu);
    if (t->wType == TIME_MS) t->u[0] = (uint32_t)(bytes * 1000 / d->fmt.nAvgBytesPerSec);
    else if (t->wType == TIME_SAMPLES) t->u[0] = (uint32_t)(bytes / (d->fmt.nBlockAlign ? d->fmt.nBlockAlign : 1));
    else { t->wType = TIME_BYTES; t->u[0] = (uint32_t)bytes; }
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutSetVolume(Device *d, uint32_t volume)
{
    if (d) d->volume = volume; else g_volume = volume;
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutGetVolume(Device *d, uint32_t *volume)
{
    *volume = d ? d->volume : g_volume;
    return MMSYSERR_NOERROR;
}
