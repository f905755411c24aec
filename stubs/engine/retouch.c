/* Plain stand-in for the native stacking engine LANVETIA.Engine.dll: manual clone retouching. The
 * canvas is a copy of the target; a stroke lays feathered circular dabs of the source over it, each
 * pixel taking the strongest coverage any dab of the stroke gave it, and whole strokes are undone. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "engine.h"

typedef struct { int x, y, w, h; uint16_t *px; } undo_rec;

typedef struct lv_retouch {
    int w, h;
    uint16_t *canvas;
    lv_image *src;
    int dx, dy;
    int drawing, dabbed;
    float radius, feather, lx, ly;
    float *alpha;                /* coverage of the open stroke, 0 = untouched */
    uint16_t *orig;              /* canvas before the stroke, valid where alpha > 0 */
    int bx0, by0, bx1, by1;      /* bbox of the open stroke, inclusive; empty when bx0 > bx1 */
    undo_rec *hist;
    int count, cap;
} lv_retouch;

static void set_rect(int32_t *r, int x0, int y0, int x1, int y1)
{
    if (!r) return;
    if (x0 > x1 || y0 > y1) { r[0] = r[1] = r[2] = r[3] = 0; return; }
    r[0] = x0; r[1] = y0; r[2] = x1 - x0 + 1; r[3] = y1 - y0 + 1;
}

/* "0% is a hard edge; 50% fades across the outer half of the radius." */
static float dab_alpha(float d, float r, float f)
{
    float inner = r * (1 - f);
    if (d <= inner) return 1;
    if (d >= r) return 0;
    float t = (r - d) / (r - inner);
    return t * t * (3 - 2 * t);
}

/* Pixels whose centre can lie within r of (cx,cy), clipped to the canvas; returns 0 when empty. */
static int brush_box(const lv_retouch *s, float cx, float cy, float r, int *x0, int *y0, int *x1, int *y1)
{
    float fx0 = ceilf(cx - r - 0.5f), fy0 = ceilf(cy - r - 0.5f), fx1 = floorf(cx + r - 0.5f), fy1 = floorf(cy + r - 0.5f);
    if (fx1 < 0 || fy1 < 0 || fx0 > s->w - 1 || fy0 > s->h - 1) return 0;
    *x0 = fx0 < 0 ? 0 : (int)fx0; *y0 = fy0 < 0 ? 0 : (int)fy0;
    *x1 = fx1 > s->w - 1 ? s->w - 1 : (int)fx1; *y1 = fy1 > s->h - 1 ? s->h - 1 : (int)fy1;
    return 1;
}

/* Source value for canvas pixel (x,y); 0 when the offset source does not cover it. */
static const uint16_t *src_px(const lv_retouch *s, int x, int y)
{
    int sx = x + s->dx, sy = y + s->dy;
    if (!s->src || sx < 0 || sy < 0 || sx >= s->src->w || sy >= s->src->h) return NULL;
    return s->src->px + ((size_t)sy * s->src->w + sx) * 3;
}

static void dab(lv_retouch *s, float cx, float cy, int *cx0, int *cy0, int *cx1, int *cy1)
{
    int x0, y0, x1, y1;
    if (!brush_box(s, cx, cy, s->radius, &x0, &y0, &x1, &y1)) return;
    for (int y = y0; y <= y1; y++)
        for (int x = x0; x <= x1; x++) {
            size_t p = (size_t)y * s->w + x;
            float a = dab_alpha(hypotf(x + 0.5f - cx, y + 0.5f - cy), s->radius, s->feather);
            const uint16_t *q = src_px(s, x, y);
            if (a <= s->alpha[p] || !q) continue;
            uint16_t *c = s->canvas + 3 * p, *o = s->orig + 3 * p;
            if (s->alpha[p] == 0) memcpy(o, c, 3 * sizeof *o);
            s->alpha[p] = a;
            for (int k = 0; k < 3; k++) c[k] = (uint16_t)(o[k] + (q[k] - o[k]) * a + 0.5f);
            if (x < *cx0) *cx0 = x;
            if (x > *cx1) *cx1 = x;
            if (y < *cy0) *cy0 = y;
            if (y > *cy1) *cy1 = y;
        }
}

static void end_stroke(lv_retouch *s)
{
    free(s->alpha); free(s->orig);
    s->alpha = NULL; s->orig = NULL;
    s->drawing = 0;
}

static void clear_history(lv_retouch *s)
{
    for (int i = 0; i < s->count; i++) free(s->hist[i].px);
    s->count = 0;
}

/* ---- exports ---- */

LV_API int lanvetia_retouch_create(lv_image *target, lv_retouch **out)
{
    if (out) *out = NULL;
    if (!target || !out) return LV_ERR_ARG;
    lv_retouch *s = calloc(1, sizeof *s);
    size_t n = (size_t)target->w * target->h * 3;
    if (!s || !(s->canvas = malloc(n * sizeof *s->canvas))) { free(s); return LV_ERR_MEMORY; }
    memcpy(s->canvas, target->px, n * sizeof *s->canvas);
    s->w = target->w; s->h = target->h;
    *out = s;
    return LV_OK;
}

LV_API void lanvetia_retouch_free(lv_retouch *s)
{
    if (!s) return;
    end_stroke(s);
    clear_history(s);
    free(s->hist);
    lv_image_unref(s->src);
    free(s->canvas);
    free(s);
}

LV_API int lanvetia_retouch_source(lv_retouch *s, lv_image *src, int dx, int dy)
{
    if (!s) return LV_ERR_ARG;
    if (src) atomic_fetch_add(&src->refs, 1);
    lv_image_unref(s->src);
    s->src = src; s->dx = dx; s->dy = dy;
    return LV_OK;
}

LV_API int lanvetia_retouch_begin(lv_retouch *s, float x, float y, float radius, float feather)
{
    if (!s || !s->src || s->drawing || !isfinite(x) || !isfinite(y) || !(radius > 0) || !isfinite(radius) || !isfinite(feather))
        return LV_ERR_ARG;
    size_t n = (size_t)s->w * s->h;
    s->alpha = calloc(n, sizeof *s->alpha);               /* pages are only touched under the brush */
    s->orig = malloc(n * 3 * sizeof *s->orig);
    if (!s->alpha || !s->orig) { end_stroke(s); return LV_ERR_MEMORY; }
    s->radius = radius;
    s->feather = feather < 0 ? 0 : feather > 1 ? 1 : feather;
    s->lx = x; s->ly = y; s->dabbed = 0;
    s->bx0 = s->w; s->by0 = s->h; s->bx1 = s->by1 = -1;
    s->drawing = 1;
    return LV_OK;
}

/* Dabs from the previous point to (x,y), about a quarter radius apart; the first one at the press point. */
LV_API int lanvetia_retouch_move(lv_retouch *s, float x, float y, int32_t *rect)
{
    if (!s || !s->drawing || !rect || !isfinite(x) || !isfinite(y)) return LV_ERR_ARG;
    int x0 = s->w, y0 = s->h, x1 = -1, y1 = -1;
    if (!s->dabbed) { dab(s, s->lx, s->ly, &x0, &y0, &x1, &y1); s->dabbed = 1; }
    double len = hypot(x - s->lx, y - s->ly), step = s->radius / 4 > 0.5 ? s->radius / 4 : 0.5;
    long steps = (long)ceil(len / step);
    if (steps > 100000) steps = 100000;
    for (long k = 1; k <= steps; k++)
        dab(s, (float)(s->lx + (x - s->lx) * (double)k / steps), (float)(s->ly + (y - s->ly) * (double)k / steps), &x0, &y0, &x1, &y1);
    s->lx = x; s->ly = y;
    if (x0 < s->bx0) s->bx0 = x0;
    if (y0 < s->by0) s->by0 = y0;
    if (x1 > s->bx1) s->bx1 = x1;
    if (y1 > s->by1) s->by1 = y1;
    set_rect(rect, x0, y0, x1, y1);
    return LV_OK;
}

/* cancel restores the stroke's pixels; otherwise the stroke becomes one undo step. Returns the count. */
LV_API int lanvetia_retouch_end(lv_retouch *s, int cancel)
{
    if (!s || !s->drawing) return LV_ERR_ARG;
    if (s->bx0 <= s->bx1) {
        int bw = s->bx1 - s->bx0 + 1, bh = s->by1 - s->by0 + 1;
        undo_rec r = { s->bx0, s->by0, bw, bh, NULL };
        if (!cancel) {                                      /* on failure the stroke stays open */
            if (s->count == s->cap) {
                undo_rec *h = realloc(s->hist, (size_t)(s->cap * 2 + 8) * sizeof *h);
                if (!h) return LV_ERR_MEMORY;
                s->hist = h; s->cap = s->cap * 2 + 8;
            }
            if (!(r.px = malloc((size_t)bw * bh * 3 * sizeof *r.px))) return LV_ERR_MEMORY;
        }
        for (int y = s->by0; y <= s->by1; y++)
            for (int x = s->bx0; x <= s->bx1; x++) {
                size_t p = (size_t)y * s->w + x;
                const uint16_t *before = s->alpha[p] > 0 ? s->orig + 3 * p : s->canvas + 3 * p;
                if (cancel) memcpy(s->canvas + 3 * p, before, 3 * sizeof(uint16_t));
                else memcpy(r.px + ((size_t)(y - s->by0) * bw + (x - s->bx0)) * 3, before, 3 * sizeof(uint16_t));
            }
        if (!cancel) s->hist[s->count++] = r;
    }
    end_stroke(s);
    return s->count;
}

LV_API int lanvetia_retouch_undo(lv_retouch *s, int32_t *rect)
{
    if (!s || !rect || s->drawing) return LV_ERR_ARG;
    if (s->count == 0) { set_rect(rect, 0, 0, -1, -1); return 0; }
    undo_rec *r = &s->hist[--s->count];
    for (int y = 0; y < r->h; y++)
        memcpy(s->canvas + ((size_t)(r->y + y) * s->w + r->x) * 3, r->px + (size_t)y * r->w * 3, (size_t)r->w * 3 * sizeof(uint16_t));
    set_rect(rect, r->x, r->y, r->x + r->w - 1, r->y + r->h - 1);
    free(r->px);
    return s->count;
}

LV_API int lanvetia_retouch_commit(lv_retouch *s)
{
    if (!s) return LV_ERR_ARG;
    clear_history(s);
    return LV_OK;
}

LV_API int lanvetia_retouch_snapshot(lv_retouch *s, lv_image **out)
{
    if (out) *out = NULL;
    if (!s || !out) return LV_ERR_ARG;
    lv_image *img = lv_image_new(s->w, s->h);
    if (!img) return LV_ERR_MEMORY;
    memcpy(img->px, s->canvas, (size_t)s->w * s->h * 3 * sizeof *img->px);
    *out = img;
    return LV_OK;
}

LV_API int lanvetia_retouch_patch(lv_retouch *s, const int32_t *rect, uint8_t **bgr)
{
    if (bgr) *bgr = NULL;
    if (!s || !rect || !bgr || rect[0] < 0 || rect[1] < 0 || rect[2] <= 0 || rect[3] <= 0 ||
        rect[2] > s->w - rect[0] || rect[3] > s->h - rect[1]) return LV_ERR_ARG;
    *bgr = lv_bgr8(s->canvas, s->w, rect[0], rect[1], rect[2], rect[3]);
    return *bgr ? LV_OK : LV_ERR_MEMORY;
}

/* The patch one dab at (x,y) would give; no buffer without a source, but the rect is always set. */
LV_API int lanvetia_retouch_hover(lv_retouch *s, float x, float y, float radius, float feather, int32_t *rect, uint8_t **bgr)
{
    if (bgr) *bgr = NULL;
    if (!s || !rect || !bgr || !isfinite(x) || !isfinite(y) || !(radius > 0) || !isfinite(radius)) return LV_ERR_ARG;
    int x0, y0, x1, y1;
    if (!brush_box(s, x, y, radius, &x0, &y0, &x1, &y1)) { set_rect(rect, 0, 0, -1, -1); return LV_OK; }
    set_rect(rect, x0, y0, x1, y1);
    if (!s->src) return LV_OK;
    float f = !isfinite(feather) || feather < 0 ? 0 : feather > 1 ? 1 : feather;
    int w = x1 - x0 + 1, h = y1 - y0 + 1;
    uint8_t *b = malloc((size_t)w * h * 3);
    if (!b) return LV_ERR_MEMORY;
    for (int j = 0; j < h; j++)
        for (int i = 0; i < w; i++) {
            int X = x0 + i, Y = y0 + j;
            const uint16_t *c = s->canvas + ((size_t)Y * s->w + X) * 3, *q = src_px(s, X, Y);
            float a = q ? dab_alpha(hypotf(X + 0.5f - x, Y + 0.5f - y), radius, f) : 0;
            uint8_t *o = b + ((size_t)j * w + i) * 3;
            for (int k = 0; k < 3; k++) o[2 - k] = (uint8_t)((uint16_t)(c[k] + ((q ? q[k] : c[k]) - c[k]) * a + 0.5f) >> 8);
        }
    *bgr = b;
    return LV_OK;
}
