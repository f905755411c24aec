/* Plain stand-in for the native stacking engine LANVETIA.Engine.dll, written from what the program's
 * C# callers expect of it (Engine.cs, NativeImage.cs, RetouchSession.cs, AutoRetouchSession.cs). It computes every
 * result from the input images: focus stacking by per-pixel sharpness (PMax/DMap), sensor dust and hot
 * pixel correction, image decoding and saving (stb_image, libtiff), affine warps, clone retouching and
 * automatic retouch detection. There is one device, the CPU, and no registration of frames.
 * This file: device queries, shared helpers (sharpness, box filter, components, inpainting). */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "engine.h"

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_selected = 0;              /* index of the selected device; only the CPU (0) exists */

static int cpu_threads(void)
{
    long n = sysconf(_SC_NPROCESSORS_ONLN);
    return n < 1 ? 1 : (int)n;
}

/* Writes s as UTF-8, truncated to cap-1 bytes on a character boundary, always NUL-terminated. */
int lv_put_str(char *buf, int cap, const char *s)
{
    if (!buf || cap <= 0) return LV_ERR_ARG;
    size_t n = strlen(s);
    if (n > (size_t)cap - 1) {
        n = (size_t)cap - 1;
        while (n > 0 && ((unsigned char)s[n] & 0xC0) == 0x80) n--;
    }
    memcpy(buf, s, n);
    buf[n] = 0;
    return LV_OK;
}

double lv_now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec * 1e-9;
}

/* ---- devices ---- */

LV_API void lanvetia_clear_registration_cache(void) { /* frames are not registered, so nothing is cached */ }
LV_API void lanvetia_engine_shutdown(void) { /* no pools or caches outlive a call; images stay valid */ }
LV_API int lanvetia_engine_version(char *buf, int cap) { return lv_put_str(buf, cap, "1.1-standin (CPU)"); }
LV_API int lanvetia_device_kind(void) { return 0; }
LV_API int lanvetia_device_count(void) { return 1; }

LV_API int lanvetia_device_description(int i, char *buf, int cap)
{
    char s[64];
    if (i != 0) return LV_ERR_ARG;
    snprintf(s, sizeof s, "CPU: stand-in (%d threads)", cpu_threads());
    return lv_put_str(buf, cap, s);
}

LV_API int lanvetia_device_legacy_description(int i, char *buf, int cap) { return lanvetia_device_description(i, buf, cap); }

LV_API int lanvetia_selected_device(void)
{
    pthread_mutex_lock(&g_lock);
    int i = g_selected;
    pthread_mutex_unlock(&g_lock);
    return i;
}

LV_API int lanvetia_select_device(int i)
{
    if (i != 0) return i > 0 ? LV_ERR_DEVICE : LV_ERR_ARG;
    pthread_mutex_lock(&g_lock);
    g_selected = i;
    pthread_mutex_unlock(&g_lock);
    return LV_OK;
}

LV_API int lanvetia_device_name(char *buf, int cap) { return lv_put_str(buf, cap, "CPU"); }
LV_API uint64_t lanvetia_device_vram_bytes(void) { return 0; }
LV_API int lanvetia_device_status(char *buf, int cap) { return lv_put_str(buf, cap, "CPU stand-in; no GPU backend"); }

/* ---- shared image helpers ---- */

float *lv_luma(const uint16_t *px, int w, int h)
{
    size_t n = (size_t)w * h;
    float *l = malloc(n * sizeof *l);
    if (!l) return NULL;
    for (size_t i = 0; i < n; i++)
        l[i] = (0.299f * px[3 * i] + 0.587f * px[3 * i + 1] + 0.114f * px[3 * i + 2]) * (1.0f / 65535.0f);
    return l;
}

/* Averages 2x2 blocks (the last row/column alone when the size is odd). */
float *lv_luma_half(const float *lum, int w, int h, int *hw, int *hh)
{
    int W = (w + 1) / 2, H = (h + 1) / 2;
    float *o = malloc((size_t)W * H * sizeof *o);
    if (!o) return NULL;
    for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
            float s = 0; int c = 0;
            for (int j = 2 * y; j < 2 * y + 2 && j < h; j++)
                for (int i = 2 * x; i < 2 * x + 2 && i < w; i++) { s += lum[(size_t)j * w + i]; c++; }
            o[(size_t)y * W + x] = s / c;
        }
    *hw = W; *hh = H;
    return o;
}

/* Mean over the (2r+1)^2 window clipped to the image: row prefix sums, then a running column sum. */
int lv_box(const float *in, float *out, int w, int h, int r)
{
    double *pre = malloc((size_t)(w + 1) * sizeof *pre), *acc = calloc((size_t)w, sizeof *acc);
    float *hs = malloc((size_t)w * h * sizeof *hs);
    if (!pre || !acc || !hs) { free(pre); free(acc); free(hs); return LV_ERR_MEMORY; }
    for (int y = 0; y < h; y++) {
        const float *row = in + (size_t)y * w;
        pre[0] = 0;
        for (int x = 0; x < w; x++) pre[x + 1] = pre[x] + row[x];
        for (int x = 0; x < w; x++) {
            int a = x - r < 0 ? 0 : x - r, b = x + r >= w ? w - 1 : x + r;
            hs[(size_t)y * w + x] = (float)(pre[b + 1] - pre[a]);
        }
    }
    for (int y = 0; y < r && y < h; y++)
        for (int x = 0; x < w; x++) acc[x] += hs[(size_t)y * w + x];
    for (int y = 0; y < h; y++) {
        if (y + r < h) for (int x = 0; x < w; x++) acc[x] += hs[(size_t)(y + r) * w + x];
        if (y - r - 1 >= 0) for (int x = 0; x < w; x++) acc[x] -= hs[(size_t)(y - r - 1) * w + x];
        int rows = (y + r < h ? y + r : h - 1) - (y - r > 0 ? y - r : 0) + 1;
        for (int x = 0; x < w; x++) {
            int cols = (x + r < w ? x + r : w - 1) - (x - r > 0 ? x - r : 0) + 1;
            out[(size_t)y * w + x] = (float)(acc[x] / ((double)rows * cols));
        }
    }
    free(pre); free(acc); free(hs);
    return LV_OK;
}

float *lv_sharpness(const float *lum, int w, int h, int r, const atomic_int *abort)
{
    size_t n = (size_t)w * h;
    float *lap = malloc(n * sizeof *lap), *m = malloc(n * sizeof *m);
    if (!lap || !m) { free(lap); free(m); return NULL; }
    for (int y = 0; y < h; y++) {
        if ((y & 31) == 0 && abort && atomic_load(abort)) { free(lap); free(m); return NULL; }
        const float *c = lum + (size_t)y * w, *u = y > 0 ? c - w : c, *d = y + 1 < h ? c + w : c;
        for (int x = 0; x < w; x++) {
            float l = c[x > 0 ? x - 1 : x], rr = c[x + 1 < w ? x + 1 : x];
            lap[(size_t)y * w + x] = fabsf(4 * c[x] - l - rr - u[x] - d[x]);
        }
    }
    int rc = lv_box(lap, m, w, h, r);
    free(lap);
    if (rc) { free(m); return NULL; }
    return m;
}

lv_comp *lv_components(const uint8_t *mask, int w, int h, int *labels, int *count)
{
    size_t n = (size_t)w * h;
    int *lab = labels ? labels : malloc(n * sizeof *lab);
    size_t *stack = malloc(n * sizeof *stack);
    int cap = 16, cnt = 0;
    lv_comp *c = malloc(cap * sizeof *c);
    *count = 0;
    if (!lab || !stack || !c) goto fail;
    memset(lab, 0, n * sizeof *lab);
    for (size_t start = 0; start < n; start++) {
        if (!mask[start] || lab[start]) continue;
        if (cnt == cap) {
            lv_comp *g = realloc(c, (size_t)cap * 2 * sizeof *c);
            if (!g) goto fail;
            c = g; cap *= 2;
        }
        lv_comp k = { 0, w, h, -1, -1, 0, 0 };
        size_t top = 0;
        stack[top++] = start;
        lab[start] = cnt + 1;
        while (top) {
            size_t p = stack[--top];
            int x = (int)(p % w), y = (int)(p / w);
            k.area++; k.sx += x; k.sy += y;
            if (x < k.x0) k.x0 = x;
            if (x > k.x1) k.x1 = x;
            if (y < k.y0) k.y0 = y;
            if (y > k.y1) k.y1 = y;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++) {
                    int X = x + dx, Y = y + dy;
                    if (X < 0 || Y < 0 || X >= w || Y >= h) continue;
                    size_t q = (size_t)Y * w + X;
                    if (mask[q] && !lab[q]) { lab[q] = cnt + 1; stack[top++] = q; }
                }
        }
        c[cnt++] = k;
    }
    free(stack);
    if (!labels) free(lab);
    *count = cnt;
    return c;
fail:
    free(stack); free(c);
    if (!labels) free(lab);
    return NULL;
}

/* Fills the disc of radius r from the ring just outside it: each pixel blends the four points where
 * its row and column leave the disc, weighted by inverse distance. Points off the image are skipped. */
void lv_inpaint_circle(uint16_t *px, int w, int h, double cx, double cy, double r)
{
    int x0 = (int)floor(cx - r), x1 = (int)ceil(cx + r), y0 = (int)floor(cy - r), y1 = (int)ceil(cy + r);
    if (x0 < 0) x0 = 0;
    if (y0 < 0) y0 = 0;
    if (x1 > w - 1) x1 = w - 1;
    if (y1 > h - 1) y1 = h - 1;
    if (x0 > x1 || y0 > y1) return;
    double R = r + 1.5;
    int bw = x1 - x0 + 1;
    uint16_t *out = malloc((size_t)bw * (y1 - y0 + 1) * 3 * sizeof *out);
    if (!out) return;
    for (int y = y0; y <= y1; y++)
        for (int x = x0; x <= x1; x++) {
            double px_ = x + 0.5 - cx, py = y + 0.5 - cy;
            uint16_t *o = out + ((size_t)(y - y0) * bw + (x - x0)) * 3;
            const uint16_t *s = px + ((size_t)y * w + x) * 3;
            o[0] = s[0]; o[1] = s[1]; o[2] = s[2];
            if (px_ * px_ + py * py > r * r) continue;
            double hx = sqrt(R * R - py * py), hy = sqrt(R * R - px_ * px_);
            double pts[4][3] = { { cx - hx, y + 0.5, px_ + hx }, { cx + hx, y + 0.5, hx - px_ },
                                 { x + 0.5, cy - hy, py + hy }, { x + 0.5, cy + hy, hy - py } };
            double acc[3] = { 0, 0, 0 }, wsum = 0;
            for (int k = 0; k < 4; k++) {
                int X = (int)floor(pts[k][0]), Y = (int)floor(pts[k][1]);
                if (X < 0 || Y < 0 || X >= w || Y >= h) continue;
                double wt = 1.0 / (fabs(pts[k][2]) + 0.5);
                const uint16_t *q = px + ((size_t)Y * w + X) * 3;
                for (int c = 0; c < 3; c++) acc[c] += wt * q[c];
                wsum += wt;
            }
            if (wsum > 0)
                for (int c = 0; c < 3; c++) o[c] = (uint16_t)(acc[c] / wsum + 0.5);
        }
    for (int y = y0; y <= y1; y++)
        memcpy(px + ((size_t)y * w + x0) * 3, out + (size_t)(y - y0) * bw * 3, (size_t)bw * 3 * sizeof *out);
    free(out);
}
