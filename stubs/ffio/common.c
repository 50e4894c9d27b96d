/* Stand-in for the native ffio library: option strings, messages, the global message sink (set_on_msg) and
   the ImageConverter entry points, over Debian 12's FFmpeg 5.1 (libswscale). */
#include "ffio.h"
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libavutil/imgutils.h>
#include <libavutil/log.h>
#include <libswscale/swscale.h>

void ffio_msg(ffio_msg_cb cb, const char *fmt, ...)
{
	char buf[1024];
	va_list ap;
	if (!cb) return;
	va_start(ap, fmt);
	vsnprintf(buf, sizeof buf, fmt, ap);
	va_end(ap);
	cb(buf);
}

AVDictionary *ffio_dict(const char *opt)
{
	AVDictionary *d = NULL;
	char *s = strdup(opt ? opt : ""), *save, *sep;
	for (char *p = strtok_r(s, ";", &save); p; p = strtok_r(NULL, ";", &save))
		if ((sep = strstr(p, "::"))) *sep = 0, av_dict_set(&d, p, sep + 2, 0);
	free(s);
	return d;
}

void ffio_unused(ffio_msg_cb cb, const char *what, AVDictionary *left)
{
	const AVDictionaryEntry *e = NULL;
	while ((e = av_dict_get(left, "", e, AV_DICT_IGNORE_SUFFIX)))
		ffio_msg(cb, "ffio: %s: option '%s' not used", what, e->key);
}

static ffio_msg_cb global_cb;

static void log_bridge(void *avcl, int level, const char *fmt, va_list vl)
{
	char line[1024];
	int prefix = 1;
	ffio_msg_cb cb = global_cb;
	if (!cb || level > AV_LOG_WARNING) return;
	av_log_format_line(avcl, level, fmt, vl, line, sizeof line, &prefix);
	cb(line);
}

API void set_on_msg(ffio_msg_cb cb)
{
	global_cb = cb;
	av_log_set_callback(cb ? log_bridge : av_log_default_callback);
}

typedef struct { struct SwsContext *sws; int src_h; } Converter;

API void *ImageConverterContext_create(int sw, int sh, const char *sf, int dw, int dh, const char *df, int alg)
{
	static const int flags[] = { SWS_FAST_BILINEAR, SWS_BILINEAR, SWS_BICUBIC, SWS_LANCZOS, SWS_POINT };
	enum AVPixelFormat s = av_get_pix_fmt(sf), d = av_get_pix_fmt(df);
	if (s == AV_PIX_FMT_NONE || d == AV_PIX_FMT_NONE || alg < 0 || alg > 4) return NULL;
	struct SwsContext *sws = sws_getContext(sw, sh, s, dw, dh, d, flags[alg], NULL, NULL, NULL);
	if (!sws) return NULL;
	Converter *c = malloc(sizeof *c);
	c->sws = sws, c->src_h = sh;
	return c;
}

API int ImageConverter_convert(void *h, uint8_t *const src[4], const int src_ls[4], uint8_t *const dst[4], const int dst_ls[4])
{
	Converter *c = h;
	return c ? sws_scale(c->sws, (const uint8_t *const *)src, src_ls, 0, c->src_h, dst, dst_ls) : -1;
}

API int ImageConverter_calc_buffer_size(int w, int h, const char *fmt, int align)
{
	return av_image_get_buffer_size(av_get_pix_fmt(fmt), w, h, align);
}

API void ImageConverterContext_destroy(void *h)
{
	Converter *c = h;
	if (!c) return;
	sws_freeContext(c->sws);
	free(c);
}
