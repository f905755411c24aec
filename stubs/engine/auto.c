/* Plain stand-in for the native stacking engine LANVETIA.Engine.dll: automatic retouch. Sources are
 * mapped onto the target (identity for the same size, a scale otherwise); a region is a connected area
 * where some source is clearly sharper than the target, and repairing copies it from that source. */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include "engine.h"

typedef struct { int id; lv_image *img; double inv[6]; } auto_src;

typedef struct lv_auto {
    lv_image *target;
    int gpu;
    auto_src *src;
    int nsrc, cap;
    lv_auto_region *regions;
    int nreg;
    int *labels;                 /* region id per target pixel, 0 = none */
} lv_auto;

static const uint16_t state_rgb[3][3] = { { 245, 200, 35 }, { 45, 190, 95 }, { 235, 70, 70 } };

static const auto_src *find_src(const lv_auto *a, int id)
{
    for (int i = 0; i < a->nsrc; i++)
        if (a->src[i].id == id) return &a->src[i];
    return NULL;
}

/* Sharpness of a source seen through its map onto the target; valid marks where the map stays inside
 * the source. Samples are clamped to the source edge, so its border makes no false edges. */
static float *source_sharpness(const lv_auto *a, const auto_src *s, int r, uint8_t *valid)
{
    int W = a->target->w, H = a->target->h, sw = s->img->w, sh = s->img->h;
    const double *m = s->inv;
    float *lum = malloc((size_t)W * H * sizeof *lum);
    if (!lum) return NULL;
    for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
            double sx = m[0] * x + m[1] * y + m[2], sy = m[3] * x + m[4] * y + m[5], v[3];
            size_t p = (size_t)y * W + x;
            valid[p] = sx > -0.5 && sy > -0.5 && sx < sw - 0.5 && sy < sh - 0.5;
            lv_sample(s->img, sx < 0 ? 0 : sx > sw - 1 ? sw - 1 : sx, sy < 0 ? 0 : sy > sh - 1 ? sh - 1 : sy, v);
            lum[p] = (float)((0.299 * v[0] + 0.587 * v[1] + 0.114 * v[2]) / 65535.0);
        }
    float *shp = lv_sharpness(lum, W, H, r, NULL);
    free(lum);
    return shp;
}

/* Copies the regions flagged in sel from their sources; pixels the source does not cover stay. */
static void repair(const lv_auto *a, lv_image *out, const uint8_t *sel)
{
    int W = out->w, H = out->h;
    for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
            int l = a->labels[(size_t)y * W + x];
            if (!l || !sel[l]) continue;
            const auto_src *s = find_src(a, a->regions[l - 1].Source);
            if (!s) continue;
            double sx = s->inv[0] * x + s->inv[1] * y + s->inv[2], sy = s->inv[3] * x + s->inv[4] * y + s->inv[5], v[3];
            if (sx < 0 || sy < 0 || sx > s->img->w - 1 || sy > s->img->h - 1) continue;
            lv_sample(s->img, sx, sy, v);
            uint16_t *p = out->px + ((size_t)y * W + x) * 3;
            for (int c = 0; c < 3; c++) p[c] = (uint16_t)(v[c] + 0.5 > 65535 ? 65535 : v[c] + 0.5);
        }
}

/* Distance in pixels (1..k) from (x,y) to the nearest pixel of another label along the axes, else 0. */
static int edge_distance(const lv_auto *a, int W, int H, int x, int y, int l, int k)
{
    for (int d = 1; d <= k; d++) {
        int xs[4] = { x - d, x + d, x, x }, ys[4] = { y, y, y - d, y + d };
        for (int i = 0; i < 4; i++)
            if (xs[i] < 0 || ys[i] < 0 || xs[i] >= W || ys[i] >= H || a->labels[(size_t)ys[i] * W + xs[i]] != l) return d;
    }
    return 0;
}

/* Outlines every region with colour[id] >= 0 (an index into state_rgb); the active one thicker, with a
 * white inner line. */
static void outline(const lv_auto *a, lv_image *out, const int *colour, int active)
{
    int W = out->w, H = out->h, t = (W < H ? W : H) / 600 + 1;
    for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
            int l = a->labels[(size_t)y * W + x];
            if (!l || colour[l] < 0) continue;
            int d = edge_distance(a, W, H, x, y, l, l == active ? 3 * t : t);
            if (!d) continue;
            uint16_t *p = out->px + ((size_t)y * W + x) * 3;
            for (int c = 0; c < 3; c++) p[c] = l == active && d > 2 * t ? 65535 : state_rgb[colour[l]][c] * 257;
        }
}

/* ---- exports ---- */

LV_API int lanvetia_auto_create(lv_image *target, lv_auto **out)
{
    if (out) *out = NULL;
    if (!target || !out) return LV_ERR_ARG;
    lv_auto *a = calloc(1, sizeof *a);
    if (!a) return LV_ERR_MEMORY;
    atomic_fetch_add(&target->refs, 1);                  /* images are immutable, so a reference will do */
    a->target = target;
    *out = a;
    return LV_OK;
}

LV_API void lanvetia_auto_free(lv_auto *a)
{
    if (!a) return;
    for (int i = 0; i < a->nsrc; i++) lv_image_unref(a->src[i].img);
    free(a->src); free(a->regions); free(a->labels);
    lv_image_unref(a->target);
    free(a);
}

LV_API int lanvetia_auto_set_gpu(lv_auto *a, int enabled)
{
    if (!a) return LV_ERR_ARG;
    a->gpu = enabled != 0;
    return LV_OK;
}

/* No GPU here: code 2 ("GPU unavailable") when one was asked for, else 0 (plain CPU). */
LV_API int lanvetia_auto_gpu_status(lv_auto *a, char *name, int cap)
{
    if (!a || !name || cap < 1) return LV_ERR_ARG;
    name[0] = 0;
    return a->gpu ? 2 : 0;
}

/* Returns 0 when aligned; 1 when the aspect ratios differ by more than 2 % (the source is not kept). */
LV_API int lanvetia_auto_add(lv_auto *a, lv_image *img, int id, double *inverse)
{
    if (!a || !img) return LV_ERR_ARG;
    int W = a->target->w, H = a->target->h;
    double kx = (double)img->w / W, ky = (double)img->h / H;
    double inv[6] = { kx, 0, 0.5 * kx - 0.5, 0, ky, 0.5 * ky - 0.5 };   /* pixel centres onto pixel centres */
    if (inverse) memcpy(inverse, inv, sizeof inv);
    if (fabs(kx / ky - 1) > 0.02) return 1;
    auto_src *s = (auto_src *)find_src(a, id);
    if (!s) {
        if (a->nsrc == a->cap) {
            auto_src *g = realloc(a->src, (size_t)(a->cap * 2 + 4) * sizeof *g);
            if (!g) return LV_ERR_MEMORY;
            a->src = g; a->cap = a->cap * 2 + 4;
        }
        s = &a->src[a->nsrc++];
        s->img = NULL;
    }
    atomic_fetch_add(&img->refs, 1);
    lv_image_unref(s->img);
    s->id = id; s->img = img;
    memcpy(s->inv, inv, sizeof inv);
    return 0;
}

/* A pixel is a candidate where a source's local sharpness exceeds the target's by the factor
 * 1 + threshold/25 and by an absolute margin growing with the threshold; regions are the
 * 8-connected candidate areas, holes filled, of at least minimumArea pixels, in scan order. */
LV_API int lanvetia_auto_detect(lv_auto *a, float threshold, int minimumArea)
{
    if (!a || !isfinite(threshold)) return LV_ERR_ARG;
    float th = threshold < 1 ? 1 : threshold > 100 ? 100 : threshold, k = 1 + th / 25, margin = 0.0005f * th;
    int W = a->target->w, H = a->target->h, r = 3 + (W < H ? W : H) / 500, rc = LV_ERR_MEMORY, n = 0;
    size_t N = (size_t)W * H;
    free(a->regions); free(a->labels);
    a->regions = NULL; a->labels = NULL; a->nreg = 0;
    float *lum = lv_luma(a->target->px, W, H), *st = lum ? lv_sharpness(lum, W, H, r, NULL) : NULL, *best = malloc(N * sizeof *best);
    int *who = malloc(N * sizeof *who), *labels = malloc(N * sizeof *labels), *votes = NULL;
    uint8_t *valid = malloc(N);
    lv_comp *comps = NULL;
    free(lum);
    if (!st || !best || !who || !labels || !valid) goto out;
    for (size_t p = 0; p < N; p++) { best[p] = 0; who[p] = -1; }
    for (int i = 0; i < a->nsrc; i++) {
        float *ss = source_sharpness(a, &a->src[i], r, valid);
        if (!ss) goto out;
        for (size_t p = 0; p < N; p++)
            if (valid[p] && ss[p] > st[p] * k && ss[p] - st[p] > margin && ss[p] > best[p]) { best[p] = ss[p]; who[p] = i; }
        free(ss);
    }
    /* Holes (non-candidate areas that do not reach the border) join the region around them, so a
     * repair leaves no unrepaired specks inside it. */
    for (size_t p = 0; p < N; p++) valid[p] = who[p] < 0;
    if (!(comps = lv_components(valid, W, H, labels, &n))) goto out;
    for (size_t p = 0; p < N; p++) {
        const lv_comp *c = labels[p] ? &comps[labels[p] - 1] : NULL;
        valid[p] = !c || (c->x0 > 0 && c->y0 > 0 && c->x1 < W - 1 && c->y1 < H - 1);
    }
    free(comps);
    if (!(comps = lv_components(valid, W, H, labels, &n))) goto out;
    int *remap = calloc((size_t)n + 1, sizeof *remap), kept = 0;
    a->regions = calloc((size_t)n + 1, sizeof *a->regions);
    votes = calloc(((size_t)n + 1) * (a->nsrc + 1), sizeof *votes);
    if (!remap || !a->regions || !votes) { free(remap); goto out; }
    for (int c = 0; c < n; c++)
        if (comps[c].area >= (minimumArea < 1 ? 1 : minimumArea)) {
            lv_auto_region *g = &a->regions[kept];
            remap[c + 1] = ++kept;
            g->Id = kept; g->X = comps[c].x0; g->Y = comps[c].y0;
            g->Width = comps[c].x1 - comps[c].x0 + 1; g->Height = comps[c].y1 - comps[c].y0 + 1;
            g->Area = comps[c].area;
        }
    for (size_t p = 0; p < N; p++) {
        labels[p] = remap[labels[p]];
        if (labels[p] && who[p] >= 0) votes[(size_t)labels[p] * a->nsrc + who[p]]++;
    }
    for (int g = 1; g <= kept; g++) {                    /* the source sharpest over most of the region */
        int bi = 0;
        for (int i = 1; i < a->nsrc; i++)
            if (votes[(size_t)g * a->nsrc + i] > votes[(size_t)g * a->nsrc + bi]) bi = i;
        a->regions[g - 1].Source = a->src[bi].id;
    }
    free(remap);
    a->labels = labels; labels = NULL;
    a->nreg = kept;
    rc = kept;
out:
    if (rc < 0) { free(a->regions); a->regions = NULL; }
    free(st); free(best); free(who); free(labels); free(valid); free(comps); free(votes);
    return rc;
}

LV_API int lanvetia_auto_regions(lv_auto *a, lv_auto_region *out, int capacity)
{
    if (!a || capacity < 0 || (!out && capacity > 0)) return LV_ERR_ARG;
    int n = capacity < a->nreg ? capacity : a->nreg;
    if (n) memcpy(out, a->regions, (size_t)n * sizeof *out);
    return n;
}

LV_API int lanvetia_auto_hit(lv_auto *a, int x, int y)
{
    if (!a || !a->labels || x < 0 || y < 0 || x >= a->target->w || y >= a->target->h) return 0;
    return a->labels[(size_t)y * a->target->w + x];
}

/* states: NULL for auto_render (the listed ids are repaired, outlined green), else one state per region. */
static int render(lv_auto *a, const int32_t *ids, const int32_t *states, int count, int rep, int marks, int active, lv_image **out)
{
    if (out) *out = NULL;
    if (!a || !out || count < 0 || (count > 0 && !(states ? states : ids))) return LV_ERR_ARG;
    lv_image *img = lv_image_copy(a->target);
    uint8_t *sel = calloc((size_t)a->nreg + 1, 1);
    int *colour = malloc(((size_t)a->nreg + 1) * sizeof *colour);
    if (!img || !sel || !colour) { lv_image_unref(img); free(sel); free(colour); return LV_ERR_MEMORY; }
    for (int g = 0; g <= a->nreg; g++) colour[g] = states ? 0 : -1;
    for (int i = 0; i < count; i++) {
        int g = states ? i + 1 : ids[i];
        if (g < 1 || g > a->nreg) continue;
        if (states) { colour[g] = states[i] >= 0 && states[i] <= 2 ? states[i] : 0; sel[g] = states[i] == 1; }
        else { colour[g] = 1; sel[g] = 1; }
    }
    if (a->nreg && rep) repair(a, img, sel);
    if (a->nreg && marks) outline(a, img, colour, active);
    free(sel); free(colour);
    *out = img;
    return LV_OK;
}

LV_API int lanvetia_auto_render(lv_auto *a, const int32_t *ids, int count, int rep, int marks, lv_image **out)
{
    return render(a, ids, NULL, count, rep, marks, 0, out);
}

LV_API int lanvetia_auto_review_render(lv_auto *a, const int32_t *states, int count, int rep, int marks, int activeId, lv_image **out)
{
    return render(a, NULL, states, count, rep, marks, activeId, out);
}
