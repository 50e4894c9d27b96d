/* Stand-in for the native ffio library: FrameReader_* and get_video_duration_via_pts (demux, decode, scale to
   the requested pixel format, audio resampled to s16 stereo 48 kHz), over Debian 12's FFmpeg 5.1. */
#include "ffio.h"
#include <math.h>
#include <stdatomic.h>
#include <stdlib.h>
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libavutil/imgutils.h>
#include <libavutil/time.h>
#include <libswresample/swresample.h>
#include <libswscale/swscale.h>

typedef struct {
	AVFormatContext *fc;
	AVCodecContext *dec[2];                 /* [AVMEDIA_TYPE_VIDEO], [AVMEDIA_TYPE_AUDIO] */
	int si[2], ow, oh, ofmt, bufsize, abufsize;
	struct SwsContext *sws;
	SwrContext *swr;
	AVPacket *pkt;
	AVFrame *frm;
	uint8_t *buf, *abuf;
	atomic_int exit, looping;
	double lwr, upr, last_ts;
	int ntp;                                /* "use_ntp": timestamps on the sender's clock (RTCP, PRFT) */
	double ntp_off[2];
	ffio_msg_cb msg;
	ffio_acquire_cb acquire;
	ffio_data_cb on[2];
} Reader;

static int interrupted(void *h)
{
	Reader *r = h;
	return atomic_load(&r->looping) && atomic_load(&r->exit);
}

static AVStream *vst(Reader *r) { return r->fc->streams[r->si[0]]; }

static AVCodecContext *open_decoder(Reader *r, int type)
{
	const AVCodec *codec;
	AVCodecContext *c;
	int i = av_find_best_stream(r->fc, type, -1, -1, &codec, 0);
	if (i < 0 || !(c = avcodec_alloc_context3(codec))) return NULL;
	avcodec_parameters_to_context(c, r->fc->streams[i]->codecpar);
	c->pkt_timebase = r->fc->streams[i]->time_base;
	c->thread_count = 0;
	if (avcodec_open2(c, codec, NULL) < 0) {
		ffio_msg(r->msg, "ffio: cannot open %s decoder", avcodec_get_name(codec->id));
		avcodec_free_context(&c);
		return NULL;
	}
	r->si[type] = i;
	return c;
}

API void FrameReader_close(void *h)
{
	Reader *r = h;
	if (!r) return;
	for (int t = 0; t < 2; t++) avcodec_free_context(&r->dec[t]);
	avformat_close_input(&r->fc);
	sws_freeContext(r->sws);
	swr_free(&r->swr);
	av_packet_free(&r->pkt);
	av_frame_free(&r->frm);
	av_free(r->buf);
	av_free(r->abuf);
	free(r);
}

API void *FrameReader_open(const char *path, const char *opt, const char *fmt, ffio_msg_cb msg)
{
	Reader *r = calloc(1, sizeof *r);
	AVDictionary *d = ffio_dict(opt);
	const AVInputFormat *ifmt = fmt && *fmt ? av_find_input_format(fmt) : NULL;
	int e;
	r->msg = msg, r->lwr = -INFINITY, r->si[0] = r->si[1] = -1;
	r->ntp = av_dict_get(d, "use_ntp", NULL, 0) && atoi(av_dict_get(d, "use_ntp", NULL, 0)->value);
	r->ntp_off[0] = r->ntp_off[1] = NAN;
	av_dict_set(&d, "use_ntp", NULL, 0);
	r->fc = avformat_alloc_context();
	r->fc->interrupt_callback = (AVIOInterruptCB){ interrupted, r };
	if (fmt && *fmt && !ifmt)
		ffio_msg(msg, "ffio: unknown input format '%s'", fmt);
	else if ((e = avformat_open_input(&r->fc, path, ifmt, &d)) < 0)
		ffio_msg(msg, "ffio: cannot open '%s': %s", path, av_err2str(e));
	else if (ffio_unused(msg, "FrameReader_open", d), (e = avformat_find_stream_info(r->fc, NULL)) < 0)
		ffio_msg(msg, "ffio: no stream info in '%s': %s", path, av_err2str(e));
	else if (!(r->dec[0] = open_decoder(r, AVMEDIA_TYPE_VIDEO)))
		ffio_msg(msg, "ffio: no decodable video stream in '%s'", path);
	else {
		r->dec[1] = open_decoder(r, AVMEDIA_TYPE_AUDIO);
		r->pkt = av_packet_alloc();
		r->frm = av_frame_alloc();
		av_dict_free(&d);
		return r;
	}
	av_dict_free(&d);
	FrameReader_close(r);
	return NULL;
}

API void FrameReader_set_on_msg(void *h, ffio_msg_cb msg) { ((Reader *)h)->msg = msg; }

API double FrameReader_get_fps(void *h)
{
	AVRational q = av_guess_frame_rate(((Reader *)h)->fc, vst(h), NULL);
	return q.num > 0 && q.den > 0 ? av_q2d(q) : 0;
}

API double FrameReader_get_duration(void *h)
{
	int64_t d = ((Reader *)h)->fc->duration;
	return d > 0 ? d / (double)AV_TIME_BASE : 0;
}

API int64_t FrameReader_get_nframes(void *h)
{
	double d = FrameReader_get_duration(h), f = FrameReader_get_fps(h);
	return vst(h)->nb_frames > 0 ? vst(h)->nb_frames : d > 0 && f > 0 ? llround(d * f) : -1;
}

API const char *FrameReader_get_video_codec(void *h) { return avcodec_get_name(vst(h)->codecpar->codec_id); }

API const char *FrameReader_get_audio_codec(void *h)
{
	Reader *r = h;
	return r->si[1] < 0 ? "" : avcodec_get_name(r->fc->streams[r->si[1]]->codecpar->codec_id);
}

API int FrameReader_get_video_height(void *h) { return vst(h)->codecpar->height; }
API int FrameReader_get_video_width(void *h) { return vst(h)->codecpar->width; }

API double FrameReader_get_video_start_time(void *h)
{
	AVStream *s = vst(h);
	return s->start_time == AV_NOPTS_VALUE ? 0 : s->start_time * av_q2d(s->time_base);
}

API int FrameReader_is_sound_available(void *h) { return ((Reader *)h)->dec[1] != NULL; }

API int FrameReader_seek(void *h, double t)
{
	Reader *r = h;
	int64_t ts = (int64_t)(t * AV_TIME_BASE);
	if (avformat_seek_file(r->fc, -1, INT64_MIN, ts, ts, 0) < 0) return 0;
	for (int i = 0; i < 2; i++)
		if (r->dec[i]) avcodec_flush_buffers(r->dec[i]);
	swr_free(&r->swr);
	return 1;
}

API void FrameReader_set_loop_t_lwr(void *h, double t) { ((Reader *)h)->lwr = t; }
API double FrameReader_get_loop_t_lwr(void *h) { return ((Reader *)h)->lwr; }
API void FrameReader_set_loop_t_upr(void *h, double t) { ((Reader *)h)->upr = t; }
API double FrameReader_get_loop_t_upr(void *h) { return ((Reader *)h)->upr; }
API void Framereader_exit_loop(void *h) { atomic_store(&((Reader *)h)->exit, 1); }

static void video(Reader *r, AVFrame *f, double ts)
{
	uint8_t *d[4];
	int ls[4] = { 0 }, size;
	void *b = NULL;
	if (ts < r->lwr) return;
	if (r->upr > 0 && ts >= r->upr) { atomic_store(&r->exit, 1); return; }
	r->sws = sws_getCachedContext(r->sws, f->width, f->height, f->format, r->ow, r->oh, r->ofmt, SWS_BILINEAR, NULL, NULL, NULL);
	if (!r->sws) { ffio_msg(r->msg, "ffio: no scaler for this frame"); return; }
	if (r->acquire) {
		r->acquire(&b, ls, ts);
		if (!b) return;
		size = av_image_fill_pointers(d, r->ofmt, r->oh, b, ls);
	} else
		size = av_image_fill_arrays(d, ls, b = r->buf, r->ofmt, r->ow, r->oh, 1);
	sws_scale(r->sws, (const uint8_t *const *)f->data, f->linesize, 0, f->height, d, ls);
	r->on[0](b, size, ts);
}

static void audio(Reader *r, AVFrame *f, double ts)
{
	if (ts < r->lwr || (r->upr > 0 && ts >= r->upr)) return;
	if (!r->swr) {
		AVChannelLayout out = AV_CHANNEL_LAYOUT_STEREO, in = { 0 };
		if (f->ch_layout.order == AV_CHANNEL_ORDER_UNSPEC) av_channel_layout_default(&in, f->ch_layout.nb_channels);
		else av_channel_layout_copy(&in, &f->ch_layout);
		if (swr_alloc_set_opts2(&r->swr, &out, AV_SAMPLE_FMT_S16, 48000, &in, f->format, f->sample_rate, 0, NULL) < 0 || swr_init(r->swr) < 0) {
			ffio_msg(r->msg, "ffio: no audio resampler for this stream");
			swr_free(&r->swr);
		}
		av_channel_layout_uninit(&in);
		if (!r->swr) return;
	}
	int max = swr_get_out_samples(r->swr, f->nb_samples), n;
	if (max * 4 > r->abufsize) r->abuf = av_realloc(r->abuf, r->abufsize = max * 4);
	if ((n = swr_convert(r->swr, &r->abuf, max, (const uint8_t **)f->extended_data, f->nb_samples)) > 0)
		r->on[1](r->abuf, n * 4, ts);
}

static void decode(Reader *r, int t, AVPacket *p)
{
	AVCodecContext *c = r->dec[t];
	if (!c || avcodec_send_packet(c, p) < 0) return;
	while (!atomic_load(&r->exit) && avcodec_receive_frame(c, r->frm) >= 0) {
		int64_t pts = r->frm->best_effort_timestamp;
		double fps = t || pts != AV_NOPTS_VALUE ? 0 : FrameReader_get_fps(r);   /* no pts: last + 1/fps */
		double ts = pts != AV_NOPTS_VALUE ? pts * av_q2d(r->fc->streams[r->si[t]]->time_base) : r->last_ts + (fps > 0 ? 1 / fps : t ? 0 : 0.04);
		if (r->ntp) {   /* frames before the first clock anchor are held back */
			if (isnan(r->ntp_off[t])) { av_frame_unref(r->frm); continue; }
			ts += r->ntp_off[t];
		}
		if (t) audio(r, r->frm, ts);
		else video(r, r->frm, r->last_ts = ts);
		av_frame_unref(r->frm);
	}
}

API void FrameReader_start_loop(void *h, int oh, int ow, const char *pix, ffio_before_iter_cb before, ffio_acquire_cb acquire, ffio_data_cb on_video, ffio_data_cb on_audio)
{
	Reader *r = h;
	int size, e;
	r->ow = ow > 0 ? ow : vst(r)->codecpar->width;
	r->oh = oh > 0 ? oh : vst(r)->codecpar->height;
	r->ofmt = av_get_pix_fmt(pix);
	r->acquire = acquire, r->on[0] = on_video, r->on[1] = on_audio;
	atomic_store(&r->exit, 0);
	if ((size = av_image_get_buffer_size(r->ofmt, r->ow, r->oh, 1)) < 0) {
		ffio_msg(r->msg, "ffio: cannot deliver '%s' at %dx%d", pix, r->ow, r->oh);
		atomic_store(&r->exit, 1);
	} else if (size > r->bufsize)
		r->buf = av_realloc(r->buf, r->bufsize = size);
	atomic_store(&r->looping, 1);
	while (!atomic_load(&r->exit)) {
		before();
		if (atomic_load(&r->exit)) break;
		if ((e = av_read_frame(r->fc, r->pkt)) == AVERROR(EAGAIN)) { av_usleep(1000); continue; }
		if (e < 0) {
			if (e != AVERROR_EOF && !atomic_load(&r->exit)) ffio_msg(r->msg, "ffio: read error: %s", av_err2str(e));
			decode(r, 0, NULL);
			decode(r, 1, NULL);
			break;
		}
		for (int t = 0; t < 2; t++) {
			AVProducerReferenceTime *prft = r->ntp ? (void *)av_packet_get_side_data(r->pkt, AV_PKT_DATA_PRFT, NULL) : NULL;
			if (r->pkt->stream_index != r->si[t]) continue;
			if (prft && r->pkt->pts != AV_NOPTS_VALUE)   /* sender wall clock of this packet */
				r->ntp_off[t] = prft->wallclock / 1e6 - r->pkt->pts * av_q2d(r->fc->streams[r->si[t]]->time_base);
			decode(r, t, r->pkt);
		}
		av_packet_unref(r->pkt);
	}
	atomic_store(&r->looping, 0);
	on_video(NULL, 0, r->last_ts);
	on_audio(NULL, 0, r->last_ts);
}

API double get_video_duration_via_pts(const char *path)
{
	AVFormatContext *fc = NULL;
	AVPacket *p = av_packet_alloc();
	int64_t lo = INT64_MAX, hi = INT64_MIN;
	double d = 0;
	if (avformat_open_input(&fc, path, NULL, NULL) >= 0 && avformat_find_stream_info(fc, NULL) >= 0) {
		int i = av_find_best_stream(fc, AVMEDIA_TYPE_VIDEO, -1, -1, NULL, 0);
		while (i >= 0 && av_read_frame(fc, p) >= 0) {
			if (p->stream_index == i && p->pts != AV_NOPTS_VALUE) lo = FFMIN(lo, p->pts), hi = FFMAX(hi, p->pts + p->duration);
			av_packet_unref(p);
		}
		if (hi > lo) d = (hi - lo) * av_q2d(fc->streams[i]->time_base);
	}
	avformat_close_input(&fc);
	av_packet_free(&p);
	return d;
}
