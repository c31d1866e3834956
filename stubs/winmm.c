/* Stand-in for winmm.dll (the sound card), loaded by Mono as libwinmm.so in its place.
 * Only the waveIn/waveOut functions that the Audio library calls. One device; a buffer is done
 * when the time its bytes take at the format's rate has passed, in the order it was added.
 * As winmm does, it keeps the caller's header, writes to it when done and hands it back;
 * a reset returns what is queued, and a device with buffers queued does not close.
 * Input is read from the raw PCM file named by WINMM_INPUT (silence without one or past
 * its end); what is played is appended to the file named by WINMM_OUTPUT.
 * Built with -z nodelete: a device left open plays on while Mono unloads libraries at exit. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <time.h>

#define MM_WOM_DONE 0x3BD
#define MM_WIM_DATA 0x3C0
#define MAXQ 64

typedef struct { int16_t tag, channels; int32_t rate, bytesPerSec; int16_t align, bits, cb; } FORMAT;
typedef struct { char *data; int length, recorded; void *user; int flags, loops; void *next; int reserved; } HDR;
typedef void (*CALLBACK)(void *dev, int msg, int user, HDR *hdr, int param);

typedef struct {
	int input, started, paused, closing, resets, busy;
	int bytesPerSec;
	CALLBACK callback;
	FILE *file;
	HDR *queue[MAXQ];
	int head, count;
	pthread_t thread;
	pthread_mutex_t lock;
	pthread_cond_t wake, idle;
} DEVICE;

static double now(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

typedef struct { DEVICE *device; HDR *hdr; } DONE;

/* Each callback runs on a thread of its own that ends with it: Mono waits at exit
 * for every thread that ran managed code, and a device left open must not hold it. */
static void *deliver(void *arg)
{
	DONE *done = arg;
	DEVICE *d = done->device;
	d->callback(d, d->input ? MM_WIM_DATA : MM_WOM_DONE, 0, done->hdr, 0);
	return NULL;
}

static void give_back(DEVICE *d, HDR *h)
{
	DONE done = { d, h };
	pthread_t caller;
	h->flags |= 1; /* WHDR_DONE */
	pthread_create(&caller, NULL, deliver, &done);
	pthread_join(caller, NULL);
}

static void *run(void *arg)
{
	DEVICE *d = arg;
	double due = 0;
	HDR *h;
	int resets;
	pthread_mutex_lock(&d->lock);
	while (!d->closing) {
		if (!d->count || !d->started || d->paused) {
			due = 0;
			pthread_cond_wait(&d->wake, &d->lock);
			continue;
		}
		h = d->queue[d->head];
		resets = d->resets;
		if (due == 0)
			due = now();
		due += (double)h->length / d->bytesPerSec;
		pthread_mutex_unlock(&d->lock);
		while (now() < due) {
			struct timespec t = { 0, 5000000 };
			nanosleep(&t, NULL);
		}
		pthread_mutex_lock(&d->lock);
		if (d->closing || d->paused || d->resets != resets)
			continue;
		d->head = (d->head + 1) % MAXQ;
		d->count--;
		d->busy = 1;
		pthread_mutex_unlock(&d->lock);
		if (d->input) {
			size_t n = d->file ? fread(h->data, 1, h->length, d->file) : 0;
			memset(h->data + n, 0, h->length - n);
			h->recorded = h->length;
		} else if (d->file) {
			fwrite(h->data, 1, h->length, d->file);
			fflush(d->file);
		}
		give_back(d, h);
		pthread_mutex_lock(&d->lock);
		d->busy = 0;
		pthread_cond_broadcast(&d->idle);
	}
	pthread_mutex_unlock(&d->lock);
	return NULL;
}

static int open_device(DEVICE **handle, FORMAT *format, CALLBACK callback, int input)
{
	const char *name = getenv(input ? "WINMM_INPUT" : "WINMM_OUTPUT");
	DEVICE *d = calloc(1, sizeof(DEVICE));
	d->input = input;
	d->started = !input;
	d->bytesPerSec = format->bytesPerSec > 0 ? format->bytesPerSec : 1;
	d->callback = callback;
	d->file = name && *name ? fopen(name, input ? "rb" : "ab") : NULL;
	pthread_mutex_init(&d->lock, NULL);
	pthread_cond_init(&d->wake, NULL);
	pthread_cond_init(&d->idle, NULL);
	pthread_create(&d->thread, NULL, run, d);
	*handle = d;
	return 0;
}

static int set(DEVICE *d, int *field, int value)
{
	if (!d)
		return 5; /* MMSYSERR_INVALHANDLE */
	pthread_mutex_lock(&d->lock);
	*field = value;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	return 0;
}

static int add(DEVICE *d, HDR *hdr)
{
	int result = 0;
	if (!d)
		return 5;
	pthread_mutex_lock(&d->lock);
	if (d->count == MAXQ)
		result = 1;
	else
		d->queue[(d->head + d->count++) % MAXQ] = hdr;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	return result;
}

static int close_device(DEVICE *d)
{
	if (!d)
		return 5;
	if (d->count)
		return 33; /* WAVERR_STILLPLAYING */
	set(d, &d->closing, 1);
	pthread_join(d->thread, NULL);
	if (d->file)
		fclose(d->file);
	return 0; /* the device itself is kept: a late callback may still name it */
}

/* Stops the device and hands back each queued buffer, done, in order; once it returns,
 * no buffer is touched or handed back any more. */
static int reset(DEVICE *d)
{
	HDR *queued[MAXQ];
	int i, n;
	if (!d)
		return 5;
	pthread_mutex_lock(&d->lock);
	for (n = 0; d->count; n++, d->count--, d->head = (d->head + 1) % MAXQ)
		queued[n] = d->queue[d->head];
	d->resets++;
	if (d->input)
		d->started = 0;
	while (d->busy)
		pthread_cond_wait(&d->idle, &d->lock);
	pthread_mutex_unlock(&d->lock);
	for (i = 0; i < n; i++)
		give_back(d, queued[i]);
	return 0;
}

static int none(void) { return 0; }

int waveInOpen(DEVICE **h, int id, FORMAT *f, CALLBACK cb, int inst, int flags) { return open_device(h, f, cb, 1); }
int waveOutOpen(DEVICE **h, int id, FORMAT *f, CALLBACK cb, int inst, int flags) { return open_device(h, f, cb, 0); }
int waveInClose(DEVICE *d) { return close_device(d); }
int waveOutClose(DEVICE *d) { return close_device(d); }
int waveInStart(DEVICE *d) { return d ? set(d, &d->started, 1) : 5; }
int waveInStop(DEVICE *d) { return d ? set(d, &d->started, 0) : 5; }
int waveInReset(DEVICE *d) { return reset(d); }
int waveOutReset(DEVICE *d) { return reset(d); }
int waveOutPause(DEVICE *d) { return d ? set(d, &d->paused, 1) : 5; }
int waveOutRestart(DEVICE *d) { return d ? set(d, &d->paused, 0) : 5; }
int waveInAddBuffer(DEVICE *d, HDR *h, unsigned size) { return add(d, h); }
int waveOutWrite(DEVICE *d, HDR *h, unsigned size) { return add(d, h); }
int waveInPrepareHeader(void) { return none(); }
int waveInUnprepareHeader(void) { return none(); }
int waveOutPrepareHeader(void) { return none(); }
int waveOutUnprepareHeader(void) { return none(); }
int waveInGetNumDevs(void) { return 1; }

/* The capabilities as winmm has them: WAVEINCAPSA (48 bytes, the name in single bytes)
 * and WAVEINCAPSW (80 bytes, the name in UTF-16). */
static int get_caps(unsigned id, unsigned char *caps, unsigned size, int wide)
{
	const char *name = "Stand-in sound card";
	int i;
	if (id != 0 || size < (wide ? 80 : 48))
		return 2; /* MMSYSERR_BADDEVICEID */
	memset(caps, 0, size);
	for (i = 0; name[i]; i++)
		caps[8 + (wide ? 2 * i : i)] = name[i];
	return 0;
}

int waveInGetDevCapsA(unsigned id, unsigned char *c, unsigned size) { return get_caps(id, c, size, 0); }
int waveInGetDevCapsW(unsigned id, unsigned char *c, unsigned size) { return get_caps(id, c, size, 1); }
