/* Stand-in for the native audio engines (device and renderer): shared clock, decoding (libsndfile)
   and timeline plan of libJaldeVoEngine.so and libPremierAudioEngine.so. No sound device. */
#include "engine_common.h"
#include <math.h>
#include <sndfile.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

void clock_init(Clock* c) { memset(c, 0, sizeof *c); pthread_mutex_init(&c->lock, NULL); }

/* Called with the lock held: folds the elapsed time into base and stops at the range or the end. */
static uint64_t advance(Clock* c) {
  if (c->state != STATE_PLAYING) return c->base;
  double t = now();
  c->base += (uint64_t)((t - c->started) * RATE);
  c->started = t;
  uint64_t limit = c->end ? c->end : c->length;
  if (limit && c->base >= limit) { c->base = limit; c->state = STATE_STOPPED; c->end = 0; }
  return c->base;
}

void clock_play(Clock* c) { pthread_mutex_lock(&c->lock); advance(c); c->started = now(); c->state = STATE_PLAYING; pthread_mutex_unlock(&c->lock); }
void clock_pause(Clock* c) { pthread_mutex_lock(&c->lock); advance(c); if (c->state == STATE_PLAYING) c->state = STATE_PAUSED; pthread_mutex_unlock(&c->lock); }
void clock_stop(Clock* c) { pthread_mutex_lock(&c->lock); c->state = STATE_STOPPED; c->base = 0; c->end = 0; pthread_mutex_unlock(&c->lock); }
void clock_seek(Clock* c, uint64_t frame) { pthread_mutex_lock(&c->lock); advance(c); c->base = frame; c->started = now(); c->end = 0; pthread_mutex_unlock(&c->lock); }
void clock_range(Clock* c, uint64_t start, uint64_t end) { pthread_mutex_lock(&c->lock); c->base = start; c->end = end; c->started = now(); c->state = STATE_PLAYING; pthread_mutex_unlock(&c->lock); }
void clock_set_length(Clock* c, uint64_t length) { pthread_mutex_lock(&c->lock); advance(c); c->length = length; pthread_mutex_unlock(&c->lock); }
uint64_t clock_position(Clock* c) { pthread_mutex_lock(&c->lock); uint64_t p = advance(c); pthread_mutex_unlock(&c->lock); return p; }
int clock_state(Clock* c) { pthread_mutex_lock(&c->lock); advance(c); int s = c->state; pthread_mutex_unlock(&c->lock); return s; }

void set_error(char* err, int32_t cap, const char* fmt, ...) {
  if (!err || cap <= 0) return;
  va_list args; va_start(args, fmt); vsnprintf(err, (size_t)cap, fmt, args); va_end(args);
}

static SNDFILE* open_source(const char* path, SF_INFO* info, char* err, int32_t cap) {
  memset(info, 0, sizeof *info);
  SNDFILE* f = path ? sf_open(path, SFM_READ, info) : NULL;
  if (!f) set_error(err, cap, "Cannot decode '%s': %s", path ? path : "(null)", sf_strerror(NULL));
  return f;
}

static int64_t at_rate(int64_t frames, int samplerate) { return (frames * RATE + samplerate / 2) / samplerate; }

int64_t source_frames(const char* path, char* err, int32_t cap) {
  SF_INFO info; SNDFILE* f = open_source(path, &info, err, cap);
  if (!f) return -1;
  sf_close(f);
  return at_rate(info.frames, info.samplerate);
}

float* decode_stereo(const char* path, int64_t* frames, char* err, int32_t cap) {
  SF_INFO info; SNDFILE* f = open_source(path, &info, err, cap);
  if (!f) return NULL;
  int ch = info.channels;
  float* raw = malloc(sizeof(float) * (size_t)(info.frames > 0 ? info.frames : 1) * ch);
  int64_t got = raw ? sf_readf_float(f, raw, info.frames) : -1;
  sf_close(f);
  int64_t n = got < 0 ? 0 : at_rate(got, info.samplerate);
  float* out = raw ? malloc(sizeof(float) * 2 * (size_t)(n > 0 ? n : 1)) : NULL;
  if (!out) { free(raw); set_error(err, cap, "Out of memory decoding '%s'", path); return NULL; }
  /* Linear interpolation to 48 kHz; mono is copied to both sides, channels past two are dropped. */
  double step = (double)info.samplerate / RATE;
  for (int64_t i = 0; i < n; i++) {
    double x = i * step; int64_t a = (int64_t)x; double w = x - a;
    int64_t b = a + 1 < got ? a + 1 : a;
    if (a >= got) a = b = got - 1;
    for (int s = 0; s < 2; s++) {
      int c = s < ch ? s : 0;
      out[2 * i + s] = (float)(raw[a * ch + c] * (1 - w) + raw[b * ch + c] * w);
    }
  }
  free(raw);
  *frames = n;
  return out;
}

int32_t extract_peaks(const char* path, float* peaks, int32_t count, double* duration, char* err, int32_t cap) {
  if (!peaks || count <= 0) { set_error(err, cap, "Peak count must be positive"); return 1; }
  SF_INFO info; SNDFILE* f = open_source(path, &info, err, cap);
  if (!f) return 1;
  memset(peaks, 0, sizeof(float) * (size_t)count);
  /* Bucket b holds the largest absolute sample of frames [b*N/count, (b+1)*N/count). */
  enum { CHUNK = 4096 };
  float* block = malloc(sizeof(float) * CHUNK * info.channels);
  int64_t frame = 0, got;
  while (block && (got = sf_readf_float(f, block, CHUNK)) > 0)
    for (int64_t i = 0; i < got; i++, frame++) {
      int64_t b = info.frames > 0 ? frame * count / info.frames : 0;
      if (b >= count) b = count - 1;
      for (int c = 0; c < info.channels; c++) {
        float v = fabsf(block[i * info.channels + c]);
        if (v > peaks[b]) peaks[b] = v;
      }
    }
  free(block);
  sf_close(f);
  if (duration) *duration = (double)frame / info.samplerate;
  return 0;
}

/* Frames from song k's incoming offset to its IN (the source beat at the IN anchor beat index),
   so that the IN falls on the placement; 0 where the options carry no beat grid for it. */
static int64_t in_lead(const Options* o, int32_t k) {
  if (k == 0 || !o->in_offsets || !o->source_beat_times || !o->in_anchor_beat_indices) return 0;
  int32_t beat = o->in_anchor_beat_indices[k - 1];
  if (beat < 0 || beat >= o->source_beat_counts[k]) return 0;
  return llround(o->source_beat_times[o->source_beat_offsets[k] + beat] * RATE) - o->in_offsets[k - 1];
}

int plan_timeline(const Options* o, Plan* plan, char* err, int32_t cap) {
  memset(plan, 0, sizeof *plan);
  if (!o || o->song_count <= 0 || !o->paths) { set_error(err, cap, "The playlist has no songs"); return 1; }
  if (o->transition_count != o->song_count - 1 || (o->transition_count > 0 && !o->placements)) {
    set_error(err, cap, "Expected %d transitions, got %d", o->song_count - 1, o->transition_count); return 1;
  }
  int32_t n = plan->count = o->song_count;
  plan->start = calloc((size_t)n, sizeof(int64_t)); plan->end = calloc((size_t)n, sizeof(int64_t)); plan->offset = calloc((size_t)n, sizeof(int64_t));
  if (!plan->start || !plan->end || !plan->offset) { plan_free(plan); set_error(err, cap, "Out of memory"); return 1; }
  for (int32_t k = 0; k < n; k++) {
    plan->start[k] = k == 0 ? 0 : o->placements[k - 1] - in_lead(o, k);
    plan->offset[k] = k == 0 || !o->in_offsets ? 0 : o->in_offsets[k - 1];
    if (k < n - 1) plan->end[k] = o->placements[k];
    else {
      int64_t frames = source_frames(o->paths[k], err, cap);
      if (frames < 0) { plan_free(plan); return 1; }
      plan->end[k] = plan->start[k] + frames - plan->offset[k];
    }
    if (plan->end[k] > plan->length) plan->length = plan->end[k];
  }
  return 0;
}

void plan_free(Plan* plan) { free(plan->start); free(plan->end); free(plan->offset); plan->start = plan->end = plan->offset = NULL; }
