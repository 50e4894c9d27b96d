/* Stand-in for the native waveplay library (audio output device): accepts PCM s16 stereo 48 kHz and discards
   it; play/pause/flush only update the device state. */
#include <stdlib.h>
#define API __attribute__((visibility("default")))

typedef struct { int playing; long long queued_bytes; } Device;

API int waveplay_init(void) { return 1; }
API void waveplay_deinit(void) {}
API void *waveplay_new(void) { return calloc(1, sizeof(Device)); }
API void waveplay_delete(void *d) { free(d); }
API void waveplay_queue(void *d, const void *buf, int nbytes, int volume) { (void)buf, (void)volume; ((Device *)d)->queued_bytes += nbytes; }
API void waveplay_play(void *d) { ((Device *)d)->playing = 1; }
API void waveplay_pause(void *d) { ((Device *)d)->playing = 0; }
API void waveplay_flush(void *d) { ((Device *)d)->queued_bytes = 0; }
API void waveplay_play_from_stream(const unsigned char *stream, int volume) { (void)stream, (void)volume; }
