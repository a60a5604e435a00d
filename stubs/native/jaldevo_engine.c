/* Stand-in for the native device engine JaldeVoEngine (the class player), built as
   libJaldeVoEngine.so with the entry points the interop part (010) imports. There is no sound
   device: the player keeps its state and a position that advances with the clock at 48 kHz while
   playing; a publish keeps the length of the timeline it is given; the output is silent. */
#include "engine_common.h"
#include <stdlib.h>

typedef struct { Clock clock; uint64_t requested; int32_t audio_premier; } Live;

EXPORT const char* jaldevo_version(void) { return "JaldeVoEngine stand-in 1.0"; }

EXPORT void* jaldevo_live_create(void) {
  Live* live = calloc(1, sizeof(Live));
  if (live) clock_init(&live->clock);
  return live;
}

EXPORT void jaldevo_live_destroy(void* h) {
  Live* live = h;
  pthread_mutex_destroy(&live->clock.lock);
  free(live);
}

EXPORT void jaldevo_live_request_revision(void* h, uint64_t revision) { ((Live*)h)->requested = revision; }
EXPORT int32_t jaldevo_live_init_device(void* h, char* err, int32_t cap) { (void)h; (void)err; (void)cap; return 0; }

/* A publish of an older generation than the one requested is dropped; the others set the timeline. */
EXPORT int32_t jaldevo_live_publish(void* h, uint64_t revision, const Options* o, char* err, int32_t cap) {
  Live* live = h;
  if (revision < live->requested) return 0;
  Plan plan;
  if (plan_timeline(o, &plan, err, cap)) return 1;
  clock_set_length(&live->clock, (uint64_t)(plan.length > 0 ? plan.length : 0));
  plan_free(&plan);
  return 0;
}

EXPORT int32_t jaldevo_live_publish_monitored(void* h, uint64_t revision, const Options* o, const char* ids, char* err, int32_t cap) {
  (void)ids; return jaldevo_live_publish(h, revision, o, err, cap);
}

EXPORT int32_t jaldevo_live_publish_final_out_v1(void* h, uint64_t revision, const Options* o, const FinalOut* f, const char* ids, char* err, int32_t cap) {
  (void)f; (void)ids; return jaldevo_live_publish(h, revision, o, err, cap);
}

EXPORT int32_t jaldevo_live_publish_final_out_v2(void* h, uint64_t revision, const Options* o, const FinalOut* f, const double* beats, const double* gains, int32_t count, const char* ids, char* err, int32_t cap) {
  (void)f; (void)beats; (void)gains; (void)count; (void)ids; return jaldevo_live_publish(h, revision, o, err, cap);
}

EXPORT int32_t jaldevo_live_set_monitoring_muted(void* h, const char* ids, char* err, int32_t cap) { (void)h; (void)ids; (void)err; (void)cap; return 0; }
EXPORT void jaldevo_live_set_audio_premier(void* h, int32_t enabled) { ((Live*)h)->audio_premier = enabled; }
EXPORT void jaldevo_live_play(void* h) { clock_play(&((Live*)h)->clock); }
EXPORT void jaldevo_live_pause(void* h) { clock_pause(&((Live*)h)->clock); }
EXPORT void jaldevo_live_stop(void* h) { clock_stop(&((Live*)h)->clock); }
EXPORT void jaldevo_live_seek(void* h, uint64_t frame) { clock_seek(&((Live*)h)->clock, frame); }
EXPORT void jaldevo_live_preview(void* h, uint64_t start, uint64_t end) { clock_range(&((Live*)h)->clock, start, end); }
EXPORT uint64_t jaldevo_live_position(void* h) { return clock_position(&((Live*)h)->clock); }
EXPORT int32_t jaldevo_live_state(void* h) { return clock_state(&((Live*)h)->clock); }
EXPORT uint64_t jaldevo_live_underruns(void* h) { (void)h; return 0; }

/* Nothing reaches a device, so the output peaks are silence. */
EXPORT void jaldevo_live_consume_peaks(void* h, float* left, float* right) { (void)h; *left = 0; *right = 0; }
