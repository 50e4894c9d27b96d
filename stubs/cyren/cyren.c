/* Stand-in for the native cyren library (virtual-camera renderer, two-camera stitch through float maps, colour
   match): plain C, the cylindrical projection of Core's CameraClamp with bilinear sampling for bgr24, bgra,
   nv12 and yuv420p, a mask-weighted stitch and a mean-shift colour fit. */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#define API __attribute__((visibility("default")))

enum { BGR24, BGRA, NV12, YUV420P };
typedef struct { uint8_t y_lut[2][256]; float uv[2][6]; } Tables;
/* one picture: planes, strides and luma size; logical plane 0 = packed or luma, 1 = chroma (U,V pair at half size) */
typedef struct { uint8_t *p[3]; int s[3], w, h; } Img;

typedef struct {
	int fmt, nt, out_set, proj_set, has_tab, mw, mh;
	Img tex, out, l, r;                     /* stitch contexts: tex = the internal pano */
	float hfov, vfov, pitch, roll;
	const float *maps;
	uint8_t *pano;
	Tables tab;
} Ctx;

typedef struct { int fmt, n; Img l, r; float *pts; } Fit;

static int nlp(int fmt) { return fmt >= NV12 ? 2 : 1; }
static int nch(int fmt, int lp) { return lp ? 2 : fmt == BGR24 ? 3 : fmt == BGRA ? 4 : 1; }
static int pdim(int n, int lp) { return lp ? (n + 1) / 2 : n; }

static Img geom(int w, int h, int s0, int s1, int s2) { return (Img){ { 0 }, { s0, s1, s2 }, w, h }; }

/* fills the plane pointers; 0 if one the format needs is missing */
static int with(Img *m, int fmt, uint8_t *p0, uint8_t *p1, uint8_t *p2)
{
	m->p[0] = p0, m->p[1] = p1, m->p[2] = p2;
	return p0 && (fmt < NV12 || p1) && (fmt != YUV420P || p2);
}

static uint8_t *px(const Img *m, int fmt, int lp, int k, int x, int y)
{
	if (!lp) return m->p[0] + (size_t)y * m->s[0] + x * nch(fmt, 0) + k;
	if (fmt == NV12) return m->p[1] + (size_t)y * m->s[1] + 2 * x + k;
	return m->p[1 + k] + (size_t)y * m->s[1 + k] + x;
}

static void sample(const Img *m, int fmt, int lp, float x, float y, float *o)
{
	int w = pdim(m->w, lp), h = pdim(m->h, lp);
	x = fminf(fmaxf(x, 0), w - 1), y = fminf(fmaxf(y, 0), h - 1);
	int x0 = x, y0 = y, x1 = x0 + (x0 < w - 1), y1 = y0 + (y0 < h - 1);
	float fx = x - x0, fy = y - y0;
	for (int k = 0; k < nch(fmt, lp); k++)
		o[k] = (*px(m, fmt, lp, k, x0, y0) * (1 - fx) + *px(m, fmt, lp, k, x1, y0) * fx) * (1 - fy)
			+ (*px(m, fmt, lp, k, x0, y1) * (1 - fx) + *px(m, fmt, lp, k, x1, y1) * fx) * fy;
}

static void put(const Img *m, int fmt, int lp, int x, int y, const float *v)
{
	for (int k = 0; k < nch(fmt, lp); k++) *px(m, fmt, lp, k, x, y) = fminf(fmaxf(v[k] + .5f, 0), 255);
}

static void black(int fmt, int lp, float *o)
{
	o[0] = o[1] = o[2] = fmt < NV12 ? 0 : lp ? 128 : 16;
	o[3] = 255;
}

static int inside(const Img *m, float x, float y) { return x >= -.5f && y >= -.5f && x <= m->w - .5f && y <= m->h - .5f; }

/* projection of Core's CameraClamp (pitch arrives negated): view centre (u,v) on a cylinder of hfov x vfov */
static void render(const Ctx *c, const Img *dst, const Img *src, float u, float v, float fov)
{
	double A = fmax(c->hfov * M_PI / 180, 1e-6), H = c->vfov > 0 ? c->vfov * M_PI / 180 : A * src->h / src->w;
	double p = c->pitch * M_PI / 180, rho = c->roll * M_PI / 180, t = tan(fov * M_PI / 360), asp = (double)dst->w / dst->h;
	double x = A * (0.5 - u), y = (1 - v) * H - H / 2, cp = cos(p), sp = sin(p);
	double d[3] = { cos(x) * cp - y * sp, cos(x) * sp + y * cp, sin(x) }, n = sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
	d[0] /= n, d[1] /= n, d[2] /= n;
	n = hypot(d[0], d[2]);
	double r0[3] = { d[2] / n, 0, -d[0] / n }, u0[3] = { d[1] * r0[2], d[2] * r0[0] - d[0] * r0[2], -d[1] * r0[0] }, R[3], U[3];
	for (int k = 0; k < 3; k++)   /* roll about d (Rodrigues; right, up are perpendicular to d) */
		R[k] = (r0[k] * cos(rho) + u0[k] * sin(rho)) * asp * t, U[k] = (u0[k] * cos(rho) - r0[k] * sin(rho)) * t;
	for (int lp = 0; lp < nlp(c->fmt); lp++) {
		int pw = pdim(dst->w, lp), ph = pdim(dst->h, lp), tw = pdim(src->w, lp), th = pdim(src->h, lp);
#pragma omp parallel for if (c->nt != 1)
		for (int j = 0; j < ph; j++)
			for (int i = 0; i < pw; i++) {
				double nx = 2 * (i + .5) / pw - 1, ny = 1 - 2 * (j + .5) / ph, s[3];
				for (int k = 0; k < 3; k++) s[k] = d[k] + R[k] * nx + U[k] * ny;
				double sx = s[0] * cp + s[1] * sp, sy = -s[0] * sp + s[1] * cp;
				double tu = (A / 2 - atan2(s[2], sx)) / A, tv = 1 - (sy / hypot(sx, s[2]) + H / 2) / H;
				float o[4];
				if (tu >= 0 && tu < 1 && tv >= 0 && tv < 1) sample(src, c->fmt, lp, tu * tw - .5, tv * th - .5, o);
				else black(c->fmt, lp, o);
				put(dst, c->fmt, lp, i, j, o);
			}
	}
}

/* the 5 map values at a (fractional) cell, bilinear; mask -1 if a contributing cell is invalid */
static void mapval(const float *maps, int mw, int mh, float x, float y, float *m)
{
	int N = mw * mh;
	x = fminf(fmaxf(x, 0), mw - 1), y = fminf(fmaxf(y, 0), mh - 1);
	int x0 = x, y0 = y;
	float fx = x - x0, fy = y - y0;
	memset(m, 0, 5 * sizeof *m);
	for (int q = 0; q < 4; q++) {
		float w = (q & 1 ? fx : 1 - fx) * (q & 2 ? fy : 1 - fy);
		int i = (y0 + (q >> 1 && y0 < mh - 1)) * mw + x0 + (q & 1 && x0 < mw - 1);
		if (w <= 0) continue;
		if (maps[4 * N + i] < 0) { m[4] = -1; return; }
		for (int k = 0; k < 4; k++) m[k] += w * maps[(k < 2 ? 0 : 2 * N) + 2 * i + (k & 1)];
		m[4] += w * maps[4 * N + i];
	}
}

static void colour(const Tables *t, int side, int lp, float *o)
{
	if (!lp) { o[0] = t->y_lut[side][(int)fminf(fmaxf(o[0] + .5f, 0), 255)]; return; }
	const float *m = t->uv[side];
	float u = o[0] - 128, v = o[1] - 128;
	o[0] = m[0] * u + m[1] * v + m[2] + 128, o[1] = m[3] * u + m[4] * v + m[5] + 128;
}

/* pano cell: w = clamp(mask,0,1) weighs the right sample; a side whose coordinates leave its image is ignored */
static void stitch(const Ctx *c, const Img *dst, const Img *L, const Img *R)
{
	for (int lp = 0; lp < nlp(c->fmt); lp++) {
		int sc = lp + 1, pw = pdim(c->mw, lp), ph = pdim(c->mh, lp);
#pragma omp parallel for if (c->nt != 1)
		for (int j = 0; j < ph; j++)
			for (int i = 0; i < pw; i++) {
				float m[5], a[4] = { 0 }, b[4] = { 0 }, o[4];
				mapval(c->maps, c->mw, c->mh, (i + .5f) * sc - .5f, (j + .5f) * sc - .5f, m);
				int okl = m[4] >= 0 && inside(L, m[0], m[1]), okr = m[4] >= 0 && inside(R, m[2], m[3]);
				float w = !okr ? 0 : !okl ? 1 : fminf(fmaxf(m[4], 0), 1);
				if (okl) sample(L, c->fmt, lp, (m[0] + .5f) / sc - .5f, (m[1] + .5f) / sc - .5f, a);
				if (okr) sample(R, c->fmt, lp, (m[2] + .5f) / sc - .5f, (m[3] + .5f) / sc - .5f, b);
				if (c->has_tab) colour(&c->tab, 0, lp, a), colour(&c->tab, 1, lp, b);
				if (okl || okr)
					for (int k = 0; k < 4; k++) o[k] = a[k] * (1 - w) + b[k] * w;
				else black(c->fmt, lp, o);
				put(dst, c->fmt, lp, i, j, o);
			}
	}
}

API void *cyren_context_create_render(int tw, int th, int s0, int s1, int s2, int fmt, int nt)
{
	if (tw <= 0 || th <= 0 || fmt < BGR24 || fmt > YUV420P || s0 < tw * nch(fmt, 0)) return NULL;
	Ctx *c = calloc(1, sizeof *c);
	c->fmt = fmt, c->nt = nt, c->tex = geom(tw, th, s0, s1, s2);
	return c;
}

API void *cyren_context_create_stitch(const float *maps, int mw, int mh, int ps0, int ps1, int ps2, int lw, int lh, int ls0, int ls1, int ls2,
	int rw, int rh, int rs0, int rs1, int rs2, int fmt, int nt)
{
	if (!maps || mw <= 0 || mh <= 0 || lw <= 0 || lh <= 0 || rw <= 0 || rh <= 0) return NULL;
	Ctx *c = cyren_context_create_render(mw, mh, ps0, ps1, ps2, fmt, nt);
	if (!c) return NULL;
	size_t ch = (mh + 1) / 2, n0 = (size_t)ps0 * mh, n1 = fmt >= NV12 ? (size_t)ps1 * ch : 0;
	c->pano = malloc(n0 + n1 + (fmt == YUV420P ? (size_t)ps2 * ch : 0));
	with(&c->tex, fmt, c->pano, c->pano + n0, c->pano + n0 + n1);
	c->maps = maps, c->mw = mw, c->mh = mh;
	c->l = geom(lw, lh, ls0, ls1, ls2), c->r = geom(rw, rh, rs0, rs1, rs2);
	return c;
}

API void cyren_context_free(void *h)
{
	Ctx *c = h;
	if (c) free(c->pano), free(c);
}

API int cyren_context_set_output(void *h, int ow, int oh, int d0, int d1, int d2)
{
	Ctx *c = h;
	if (!c) return -1;
	if (ow <= 0 || oh <= 0 || d0 < ow * nch(c->fmt, 0)) return -2;
	c->out = geom(ow, oh, d0, d1, d2), c->out_set = 1;
	return 0;
}

API int cyren_context_set_projection(void *h, float hfov, float vfov, float pitch, float roll)
{
	Ctx *c = h;
	if (!c) return -1;
	if (!(hfov > 0)) return -2;
	c->hfov = hfov, c->vfov = vfov, c->pitch = pitch, c->roll = roll, c->proj_set = 1;
	return 0;
}

API int cyren_render(void *h, uint8_t *d0, uint8_t *d1, uint8_t *d2, uint8_t *s0, uint8_t *s1, uint8_t *s2, float u, float v, float fov)
{
	Ctx *c = h;
	if (!c) return -1;
	Img dst = c->out, src = c->tex;
	if (!with(&dst, c->fmt, d0, d1, d2) || !with(&src, c->fmt, s0, s1, s2)) return -1;
	if (!c->out_set || !c->proj_set) return -3;
	if (!(fov > 0 && fov < 180)) return -2;
	render(c, &dst, &src, u, v, fov);
	return 0;
}

API int cyren_stitch(void *h, uint8_t *d0, uint8_t *d1, uint8_t *d2, uint8_t *l0, uint8_t *l1, uint8_t *l2, uint8_t *r0, uint8_t *r1, uint8_t *r2)
{
	Ctx *c = h;
	if (!c) return -1;
	Img dst = c->tex, L = c->l, R = c->r;
	if (!c->maps) return -3;
	if (!with(&dst, c->fmt, d0, d1, d2) || !with(&L, c->fmt, l0, l1, l2) || !with(&R, c->fmt, r0, r1, r2)) return -1;
	stitch(c, &dst, &L, &R);
	return 0;
}

API int cyren_fused(void *h, uint8_t *d0, uint8_t *d1, uint8_t *d2, uint8_t *l0, uint8_t *l1, uint8_t *l2, uint8_t *r0, uint8_t *r1, uint8_t *r2,
	float u, float v, float fov)
{
	Ctx *c = h;
	int e = c && c->pano ? cyren_stitch(c, c->tex.p[0], c->tex.p[1], c->tex.p[2], l0, l1, l2, r0, r1, r2) : c ? -3 : -1;
	return e < 0 ? e : cyren_render(c, d0, d1, d2, c->tex.p[0], c->tex.p[1], c->tex.p[2], u, v, fov);
}

API int cyren_context_set_color_tables(void *h, const Tables *t)
{
	Ctx *c = h;
	if (!c) return -1;
	if (!t) return c->has_tab = 0;
	if (c->fmt < NV12) return -7;
	c->tab = *t, c->has_tab = 1;
	return 0;
}

API void *cyren_color_fit_create(const float *maps, int mw, int mh, int lw, int lh, int ls0, int ls1, int ls2, int rw, int rh, int rs0, int rs1, int rs2,
	int fmt, int max_cells)
{
	if (!maps || mw <= 0 || mh <= 0 || max_cells <= 0 || fmt < NV12 || fmt > YUV420P) return NULL;
	int N = mw * mh, step = (N + max_cells - 1) / max_cells;
	Fit *f = calloc(1, sizeof *f);
	f->fmt = fmt, f->l = geom(lw, lh, ls0, ls1, ls2), f->r = geom(rw, rh, rs0, rs1, rs2);
	f->pts = malloc(sizeof(float) * 4 * (N / step + 1));
	for (int i = 0; i < N; i += step) {
		const float *L = maps + 2 * i, *R = maps + 2 * N + 2 * i;
		if (maps[4 * N + i] >= 0 && inside(&f->l, L[0], L[1]) && inside(&f->r, R[0], R[1]))
			memcpy(f->pts + 4 * f->n, L, 8), memcpy(f->pts + 4 * f->n++ + 2, R, 8);
	}
	if (f->n) return f;
	free(f->pts), free(f);
	return NULL;
}

/* shifts both sides' mean Y, U, V onto their average */
API int cyren_color_fit_compute(void *h, uint8_t *l0, uint8_t *l1, uint8_t *l2, uint8_t *r0, uint8_t *r1, uint8_t *r2, Tables *out)
{
	Fit *f = h;
	Img side[2];
	double mean[2][3] = { 0 };
	if (!f || !out) return -1;
	side[0] = f->l, side[1] = f->r;
	if (!with(&side[0], f->fmt, l0, l1, l2) || !with(&side[1], f->fmt, r0, r1, r2)) return -1;
	if (f->n < 64) return 1;
	for (int i = 0; i < f->n; i++)
		for (int s = 0; s < 2; s++) {
			const float *q = f->pts + 4 * i + 2 * s;
			float y, uv[2];
			sample(&side[s], f->fmt, 0, q[0], q[1], &y);
			sample(&side[s], f->fmt, 1, (q[0] + .5f) / 2 - .5f, (q[1] + .5f) / 2 - .5f, uv);
			mean[s][0] += y / f->n, mean[s][1] += uv[0] / f->n, mean[s][2] += uv[1] / f->n;
		}
	for (int s = 0; s < 2; s++) {
		double dy = (mean[0][0] + mean[1][0]) / 2 - mean[s][0];
		for (int y = 0; y < 256; y++) out->y_lut[s][y] = fmin(fmax(y + dy + .5, 0), 255);
		float *m = out->uv[s];
		m[0] = 1, m[1] = 0, m[2] = (mean[0][1] + mean[1][1]) / 2 - mean[s][1];
		m[3] = 0, m[4] = 1, m[5] = (mean[0][2] + mean[1][2]) / 2 - mean[s][2];
	}
	return 0;
}

API void cyren_color_fit_free(void *h)
{
	Fit *f = h;
	if (f) free(f->pts), free(f);
}
