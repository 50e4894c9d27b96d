/* Stand-in for the native ffio library (FFmpeg wrapper behind Nornevia's FrameReader, FrameWriter and
   ImageConverter): shared declarations of the three ffio sources, over Debian 12's FFmpeg 5.1. */
#pragma once
#include <stddef.h>
#include <stdint.h>
#include <libavutil/dict.h>
#define API __attribute__((visibility("default")))

typedef void (*ffio_msg_cb)(const char *msg);
typedef void (*ffio_before_iter_cb)(void);
typedef void (*ffio_acquire_cb)(void **buffer, int *linesize, double timestamp);
typedef void (*ffio_data_cb)(const uint8_t *data, size_t size, double timestamp);

void ffio_msg(ffio_msg_cb cb, const char *fmt, ...);
AVDictionary *ffio_dict(const char *opt);                   /* "key::value;key::value;" */
void ffio_unused(ffio_msg_cb cb, const char *what, AVDictionary *left);
