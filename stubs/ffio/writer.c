/* Stand-in for the native ffio library: FrameWriter_* (encode and mux to a file, HLS, RTSP, FLV or MPEG-TS;
   audio AAC from s16 stereo 48 kHz), over Debian 12's FFmpeg 5.1. */
#include "ffio.h"
#include <math.h>
#include <stdlib.h>
#include <libavcodec/avcodec.h>
#include <libavformat/avformat.h>
#include <libavutil/audio_fifo.h>
#include <libavutil/imgutils.h>
#include <libswscale/swscale.h>

typedef struct {
	AVFormatContext *oc;
	AVCodecContext *enc[2];                 /* video, audio */
	AVStream *st[2];
	AVFrame *frm[2];
	AVPacket *pkt;
	struct SwsContext *sws;
	AVAudioFifo *fifo;
	int w, h, infmt;
	double t0;
	int64_t vpts, apts;
	ffio_msg_cb msg;
} Writer;

static void writer_free(Writer *w)
{
	for (int t = 0; t < 2; t++) avcodec_free_context(&w->enc[t]), av_frame_free(&w->frm[t]);
	if (w->oc && !(w->oc->oformat->flags & AVFMT_NOFILE)) avio_closep(&w->oc->pb);
	avformat_free_context(w->oc);
	sws_freeContext(w->sws);
	av_audio_fifo_free(w->fifo);
	av_packet_free(&w->pkt);
	free(w);
}

static AVCodecContext *add_stream(Writer *w, int t, const AVCodec *codec)
{
	w->st[t] = avformat_new_stream(w->oc, NULL);
	w->enc[t] = avcodec_alloc_context3(codec);
	if (w->oc->oformat->flags & AVFMT_GLOBALHEADER) w->enc[t]->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
	return w->enc[t];
}

static int finish_stream(Writer *w, int t)
{
	w->st[t]->time_base = w->enc[t]->time_base;
	w->st[t]->avg_frame_rate = w->enc[t]->framerate;
	return avcodec_parameters_from_context(w->st[t]->codecpar, w->enc[t]);
}

static int encode(Writer *w, int t, AVFrame *f)
{
	int e = avcodec_send_frame(w->enc[t], f);
	while (e >= 0 && (e = avcodec_receive_packet(w->enc[t], w->pkt)) >= 0) {
		av_packet_rescale_ts(w->pkt, w->enc[t]->time_base, w->st[t]->time_base);
		w->pkt->stream_index = t;
		e = av_interleaved_write_frame(w->oc, w->pkt);
	}
	if (e == AVERROR(EAGAIN) || e == AVERROR_EOF) return 0;
	ffio_msg(w->msg, "ffio: FrameWriter %s: %s", t ? "audio" : "video", av_err2str(e));
	return e;
}

API void *FrameWriter_open(const char *out, int width, int height, double fps, const char *vcodec, const char *opt, const char *in_pixfmt, int vbitrate, int gop, int has_audio, ffio_msg_cb msg)
{
	Writer *w = calloc(1, sizeof *w);
	AVDictionary *d = ffio_dict(opt), *ed = NULL, *md = NULL;
	const AVDictionaryEntry *f = av_dict_get(d, "f", NULL, 0), *o = NULL;
	const AVCodec *vc = avcodec_find_encoder_by_name(vcodec), *ac = avcodec_find_encoder(AV_CODEC_ID_AAC);
	int e = 0;
	w->msg = msg, w->w = width, w->h = height, w->t0 = NAN, w->vpts = w->apts = -1;
	w->infmt = av_get_pix_fmt(in_pixfmt);
	avformat_alloc_output_context2(&w->oc, NULL, f ? f->value : NULL, out);
	av_dict_set(&d, "f", NULL, 0);
	if (!w->oc || !vc || w->infmt == AV_PIX_FMT_NONE) {
		ffio_msg(msg, "ffio: FrameWriter_open '%s': no muxer, encoder '%s' or input format '%s'", out, vcodec, in_pixfmt);
		goto fail;
	}
	AVCodecContext *v = add_stream(w, 0, vc);
	v->width = width, v->height = height, v->time_base = (AVRational){ 1, 1000 }, v->framerate = av_d2q(fps, 100000);
	v->bit_rate = vbitrate, v->gop_size = gop, v->pix_fmt = vc->pix_fmts ? vc->pix_fmts[0] : AV_PIX_FMT_YUV420P;
	for (const enum AVPixelFormat *p = vc->pix_fmts; p && *p != AV_PIX_FMT_NONE; p++)
		if (*p == AV_PIX_FMT_YUV420P) v->pix_fmt = *p;
	av_dict_copy(&ed, d, 0);
	if ((e = avcodec_open2(v, vc, &ed)) < 0 || (e = finish_stream(w, 0)) < 0) goto fail;
	if (has_audio) {
		AVCodecContext *a = add_stream(w, 1, ac);
		a->sample_fmt = AV_SAMPLE_FMT_FLTP, a->sample_rate = 48000, a->bit_rate = 192000, a->time_base = (AVRational){ 1, 48000 };
		a->ch_layout = (AVChannelLayout)AV_CHANNEL_LAYOUT_STEREO;
		if ((e = avcodec_open2(a, ac, NULL)) < 0 || (e = finish_stream(w, 1)) < 0) goto fail;
		w->fifo = av_audio_fifo_alloc(a->sample_fmt, 2, a->frame_size);
		w->frm[1] = av_frame_alloc();
		w->frm[1]->format = a->sample_fmt, w->frm[1]->nb_samples = a->frame_size, w->frm[1]->sample_rate = 48000;
		av_channel_layout_copy(&w->frm[1]->ch_layout, &a->ch_layout);
		if ((e = av_frame_get_buffer(w->frm[1], 0)) < 0) goto fail;
	}
	if (!(w->oc->oformat->flags & AVFMT_NOFILE) && (e = avio_open(&w->oc->pb, out, AVIO_FLAG_WRITE)) < 0) goto fail;
	av_dict_copy(&md, d, 0);
	if ((e = avformat_write_header(w->oc, &md)) < 0) goto fail;
	while ((o = av_dict_get(d, "", o, AV_DICT_IGNORE_SUFFIX)))
		if (av_dict_get(ed, o->key, NULL, 0) && av_dict_get(md, o->key, NULL, 0)) ffio_msg(msg, "ffio: FrameWriter_open: option '%s' not used", o->key);
	w->frm[0] = av_frame_alloc();
	w->frm[0]->format = v->pix_fmt, w->frm[0]->width = width, w->frm[0]->height = height;
	w->sws = sws_getContext(width, height, w->infmt, width, height, v->pix_fmt, SWS_BILINEAR, NULL, NULL, NULL);
	w->pkt = av_packet_alloc();
	if (!w->sws || (e = av_frame_get_buffer(w->frm[0], 0)) < 0) goto fail;
	av_dict_free(&d), av_dict_free(&ed), av_dict_free(&md);
	return w;
fail:
	if (e < 0) ffio_msg(msg, "ffio: FrameWriter_open '%s': %s", out, av_err2str(e));
	av_dict_free(&d), av_dict_free(&ed), av_dict_free(&md);
	writer_free(w);
	return NULL;
}

/* inputs carry raw source time: rebase to the first pts of either stream, drop what comes before it */
static int rebase(Writer *w, double pts)
{
	if (isnan(w->t0)) w->t0 = pts;
	return pts >= w->t0;
}

API int FrameWriter_encode_video(void *h, const uint8_t *frame, double pts)
{
	Writer *w = h;
	uint8_t *src[4];
	int ls[4];
	if (!rebase(w, pts)) return 0;
	av_image_fill_arrays(src, ls, frame, w->infmt, w->w, w->h, 1);
	if (av_frame_make_writable(w->frm[0]) < 0) return -1;
	sws_scale(w->sws, (const uint8_t *const *)src, ls, 0, w->h, w->frm[0]->data, w->frm[0]->linesize);
	int64_t p = llround((pts - w->t0) * 1000);
	w->frm[0]->pts = w->vpts = p > w->vpts ? p : w->vpts + 1;
	return encode(w, 0, w->frm[0]);
}

static int write_audio(Writer *w, int last)
{
	AVFrame *f = w->frm[1];
	int e = 0, fs = w->enc[1]->frame_size, n;
	while (e >= 0 && ((n = av_audio_fifo_size(w->fifo)) >= fs || (last && n > 0))) {
		if ((e = av_frame_make_writable(f)) < 0) break;
		f->nb_samples = av_audio_fifo_read(w->fifo, (void **)f->data, fs);
		f->pts = w->apts, w->apts += f->nb_samples;
		e = encode(w, 1, f);
	}
	return e;
}

API int FrameWriter_encode_audio(void *h, const uint8_t *pcm, size_t nbytes, double pts)
{
	Writer *w = h;
	int n = nbytes / 4;
	if (!w->enc[1]) return -1;
	if (!rebase(w, pts)) return 0;
	if (w->apts < 0) w->apts = llround((pts - w->t0) * 48000);
	float *pl = malloc(n * 2 * sizeof(float) + 1), *pp[2] = { pl, pl + n };
	for (int i = 0; i < n; i++)
		for (int c = 0; c < 2; c++) pp[c][i] = ((const int16_t *)pcm)[2 * i + c] / 32768.f;
	av_audio_fifo_write(w->fifo, (void **)pp, n);
	free(pl);
	return write_audio(w, 0);
}

API void FrameWriter_close(void *h)
{
	Writer *w = h;
	if (!w) return;
	if (w->enc[1]) write_audio(w, 1), encode(w, 1, NULL);
	encode(w, 0, NULL);
	av_write_trailer(w->oc);
	writer_free(w);
}
