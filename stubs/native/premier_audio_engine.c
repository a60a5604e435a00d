/* Stand-in for the native renderer engine PremierAudioEngine, built as libPremierAudioEngine.so
   with the entry points the interop part (010) imports: the library/calibration preview player
   (no sound device: state and a position that advances with the clock at 48 kHz while playing),
   waveform peaks from the file decoded by libsndfile, and the offline renderer, which writes a
   48 kHz stereo 16-bit WAV from the decoded sources placed on the timeline (song i+1 takes over
   at transition i). Volumes, tempo, final out and Audio Premier are not applied. */
#include "engine_common.h"
#include <sndfile.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { Clock clock; } Preview;

static int32_t load(Preview* p, const char* path, char* err, int32_t cap) {
  int64_t frames = source_frames(path, err, cap);
  if (frames < 0) return 1;
  clock_stop(&p->clock);
  clock_set_length(&p->clock, (uint64_t)frames);
  return 0;
}

EXPORT void* premier_audio_realtime_create(const char* wav, char* err, int32_t cap) {
  Preview* p = calloc(1, sizeof(Preview));
  if (!p) { set_error(err, cap, "Out of memory"); return NULL; }
  clock_init(&p->clock);
  if (load(p, wav, err, cap)) { pthread_mutex_destroy(&p->clock.lock); free(p); return NULL; }
  return p;
}

EXPORT int32_t premier_audio_realtime_init_device(void* h, char* err, int32_t cap) { (void)h; (void)err; (void)cap; return 0; }
EXPORT void premier_audio_realtime_play(void* h) { clock_play(&((Preview*)h)->clock); }
EXPORT void premier_audio_realtime_pause(void* h) { clock_pause(&((Preview*)h)->clock); }
EXPORT void premier_audio_realtime_resume(void* h) { clock_play(&((Preview*)h)->clock); }
EXPORT void premier_audio_realtime_stop(void* h) { clock_stop(&((Preview*)h)->clock); }
EXPORT void premier_audio_realtime_seek(void* h, uint64_t frame) { clock_seek(&((Preview*)h)->clock, frame); }
EXPORT void premier_audio_realtime_seek_smooth(void* h, uint64_t frame) { clock_seek(&((Preview*)h)->clock, frame); }
EXPORT int32_t premier_audio_realtime_replace(void* h, const char* wav, char* err, int32_t cap) { return load(h, wav, err, cap); }
EXPORT void premier_audio_realtime_set_preview_gain(void* h, double gain) { (void)h; (void)gain; }
EXPORT void premier_audio_realtime_set_rate_automation(void* h, const double* seconds, const double* rates, int32_t count) { (void)h; (void)seconds; (void)rates; (void)count; }
EXPORT void premier_audio_realtime_set_metronome(void* h, const double* seconds, const int32_t* accents, int32_t count) { (void)h; (void)seconds; (void)accents; (void)count; }
EXPORT void premier_audio_realtime_preview_transition(void* h, uint64_t start, uint64_t end, uint64_t before, uint64_t after) {
  clock_range(&((Preview*)h)->clock, start > before ? start - before : 0, end + after);
}
EXPORT uint64_t premier_audio_realtime_position(void* h) { return clock_position(&((Preview*)h)->clock); }
EXPORT int32_t premier_audio_realtime_state(void* h) { return clock_state(&((Preview*)h)->clock); }
EXPORT void premier_audio_realtime_destroy(void* h) { Preview* p = h; pthread_mutex_destroy(&p->clock.lock); free(p); }

EXPORT int32_t premier_audio_extract_peaks(const char* path, float* peaks, int32_t count, char* err, int32_t cap) {
  return extract_peaks(path, peaks, count, NULL, err, cap);
}

EXPORT int32_t premier_audio_extract_peaks_v2(const char* path, float* peaks, int32_t count, double* duration_s, char* err, int32_t cap) {
  return extract_peaks(path, peaks, count, duration_s, err, cap);
}

EXPORT int32_t premier_audio_timeline_volume_version(void) { return 1; }

/* Writes the timeline song after song in blocks of one second, reporting the fraction written. */
static int32_t render(const Options* o, export_progress_cb progress, char* err, int32_t cap) {
  Plan plan;
  if (plan_timeline(o, &plan, err, cap)) return 1;
  SF_INFO info = { .samplerate = RATE, .channels = 2, .format = SF_FORMAT_WAV | SF_FORMAT_PCM_16 };
  SNDFILE* out = o->output ? sf_open(o->output, SFM_WRITE, &info) : NULL;
  if (!out) { set_error(err, cap, "Cannot write '%s': %s", o->output ? o->output : "(null)", sf_strerror(NULL)); plan_free(&plan); return 1; }
  sf_command(out, SFC_SET_CLIPPING, NULL, SF_TRUE);
  float* block = malloc(sizeof(float) * 2 * RATE);
  int64_t written = 0; int32_t result = block ? 0 : 1;
  for (int32_t k = 0; k < plan.count && !result; k++) {
    if (plan.end[k] <= written) continue;
    int64_t frames;
    float* song = decode_stereo(o->paths[k], &frames, err, cap);
    if (!song) { result = 1; break; }
    while (written < plan.end[k] && !result) {
      int64_t n = plan.end[k] - written < RATE ? plan.end[k] - written : RATE;
      for (int64_t i = 0; i < n; i++) {
        int64_t source = plan.offset[k] + written + i - plan.start[k];
        int inside = source >= 0 && source < frames;
        block[2 * i] = inside ? song[2 * source] : 0;
        block[2 * i + 1] = inside ? song[2 * source + 1] : 0;
      }
      if (sf_writef_float(out, block, n) != n) { set_error(err, cap, "Write failed: %s", sf_strerror(out)); result = 1; }
      written += n;
      if (progress && progress((double)written / plan.length)) { set_error(err, cap, "Render cancelled"); result = 1; }
    }
    free(song);
  }
  free(block);
  sf_close(out);
  if (result) remove(o->output);
  plan_free(&plan);
  return result;
}

EXPORT int32_t premier_audio_render_playlist(const Options* o, char* err, int32_t cap) { return render(o, NULL, err, cap); }
EXPORT int32_t premier_audio_render_playlist_v2(const Options* o, int32_t audio_premier, char* err, int32_t cap) { (void)audio_premier; return render(o, NULL, err, cap); }
EXPORT int32_t premier_audio_render_playlist_observed(const Options* o, int32_t audio_premier, export_progress_cb progress, char* err, int32_t cap) {
  (void)audio_premier; return render(o, progress, err, cap);
}
EXPORT int32_t premier_audio_render_playlist_final_out_v1(const Options* o, const FinalOut* f, int32_t audio_premier, export_progress_cb progress, char* err, int32_t cap) {
  (void)f; (void)audio_premier; return render(o, progress, err, cap);
}
EXPORT int32_t premier_audio_render_playlist_final_out_v2(const Options* o, const FinalOut* f, const double* beats, const double* gains, int32_t count, int32_t audio_premier, export_progress_cb progress, char* err, int32_t cap) {
  (void)f; (void)beats; (void)gains; (void)count; (void)audio_premier; return render(o, progress, err, cap);
}
