/* Stand-in for the native audio engines (device and renderer): the part both stand-in libraries
   share. A player clock without a sound device (the position advances with the clock at 48 kHz
   while playing), decoding through libsndfile, and the Options layout the interop part (010)
   passes to the renderer and to the live engine. */
#ifndef ENGINE_COMMON_H
#define ENGINE_COMMON_H
#include <pthread.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define RATE 48000
enum { STATE_STOPPED = 0, STATE_PLAYING = 1, STATE_PAUSED = 2 }; /* TelleZo.Audio.Interop.NativePlaybackState */

typedef struct { int32_t song_index; double start_beat; double source_start_seconds; double source_end_seconds; } Segment;
typedef struct { int32_t song_index; double start_beat; int32_t window_beats; } FinalOut;
typedef struct {
  const char* const* paths; const double* bpms; int32_t song_count;
  const int64_t* placements; const int64_t* in_offsets; const int64_t* out_offsets; int32_t transition_count;
  const char* output; const char* diagnostics;
  const int32_t* volume_song_indices; const double* volume_source_seconds; const double* volume_gains; int32_t volume_point_count;
  const double* tempo_timeline_seconds; const double* tempo_bpms; int32_t tempo_point_count;
  const int64_t* transition_volume_beat_frames; int32_t transition_volume_points_per_transition;
  const int32_t* tp_transition_index; const int32_t* tp_side; const double* tp_relative_beat; const double* tp_gain; int32_t tp_count;
  const double* source_beat_times; const int32_t* source_beat_offsets; const int32_t* source_beat_counts;
  const int32_t* in_anchor_beat_indices; const int32_t* out_anchor_beat_indices;
  const Segment* segments; int32_t segment_count; int32_t segmented;
} Options;
typedef int32_t (*export_progress_cb)(double fraction);

/* A player without a device: base is the frame at the moment started (monotonic seconds). */
typedef struct { pthread_mutex_t lock; int state; uint64_t base; double started; uint64_t end; uint64_t length; } Clock;
void clock_init(Clock* c);
void clock_play(Clock* c);
void clock_pause(Clock* c);
void clock_stop(Clock* c);
void clock_seek(Clock* c, uint64_t frame);
void clock_range(Clock* c, uint64_t start, uint64_t end);
void clock_set_length(Clock* c, uint64_t length);
uint64_t clock_position(Clock* c);
int clock_state(Clock* c);

void set_error(char* err, int32_t cap, const char* fmt, ...);
int64_t source_frames(const char* path, char* err, int32_t cap);          /* length at 48 kHz, -1 on failure */
float* decode_stereo(const char* path, int64_t* frames, char* err, int32_t cap); /* interleaved stereo at 48 kHz */
int32_t extract_peaks(const char* path, float* peaks, int32_t count, double* duration, char* err, int32_t cap);

/* Song k plays on the timeline from start[k] to end[k] (placement k, the last song to its end),
   from source frame offset[k] (0, then the incoming offset of transition k-1); start[k] is 0, then
   the placement of transition k-1 less the frames from that offset to the IN, so the IN sounds on
   the placement. Songs play at their own tempo: the class's tempo ramps in the transition windows
   are not applied, so the last song ends earlier or later than the timeline by the ramp's stretch. */
typedef struct { int32_t count; int64_t* start; int64_t* end; int64_t* offset; int64_t length; } Plan;
int plan_timeline(const Options* o, Plan* plan, char* err, int32_t cap);
void plan_free(Plan* plan);
#endif
