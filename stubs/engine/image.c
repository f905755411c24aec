/* Plain stand-in for the native stacking engine LANVETIA.Engine.dll: images. Decoding with stb_image
 * (JPEG, PNG incl. 16-bit, BMP, ...) and libtiff (TIFF incl. 16-bit), saving PNG/JPEG with
 * stb_image_write and 16-bit TIFF with libtiff, previews and affine warps. */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <tiffio.h>
#include "engine.h"

#define STB_IMAGE_STATIC
#define STB_IMAGE_IMPLEMENTATION
#define STB_IMAGE_WRITE_STATIC
#define STB_IMAGE_WRITE_IMPLEMENTATION
#pragma GCC diagnostic ignored "-Wunused-function"   /* unused parts of the single-header libraries */
#include "stb_image.h"
#include "stb_image_write.h"

/* libtiff reports to stderr by default; the callers only look at return codes. */
static pthread_once_t tiff_once = PTHREAD_ONCE_INIT;
static void tiff_quiet(void) { TIFFSetWarningHandler(NULL); TIFFSetErrorHandler(NULL); }

lv_image *lv_image_new(int w, int h)
{
    if (w <= 0 || h <= 0 || (size_t)w * h > ((size_t)1 << 31)) return NULL;
    lv_image *img = malloc(sizeof *img);
    if (!img) return NULL;
    img->px = malloc((size_t)w * h * 3 * sizeof *img->px);
    if (!img->px) { free(img); return NULL; }
    atomic_init(&img->refs, 1);
    img->w = w; img->h = h;
    return img;
}

lv_image *lv_image_copy(const lv_image *src)
{
    lv_image *img = lv_image_new(src->w, src->h);
    if (img) memcpy(img->px, src->px, (size_t)src->w * src->h * 3 * sizeof *img->px);
    return img;
}

void lv_image_unref(lv_image *img)
{
    if (img && atomic_fetch_sub(&img->refs, 1) == 1) { free(img->px); free(img); }
}

static int is_tiff(const char *path)
{
    unsigned char m[4] = { 0 };
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(m, 1, 4, f);
    fclose(f);
    return n == 4 && ((m[0] == 'I' && m[1] == 'I' && m[2] == 42 && m[3] == 0) ||
                      (m[0] == 'M' && m[1] == 'M' && m[2] == 0 && m[3] == 42) ||
                      (m[0] == 'I' && m[1] == 'I' && m[2] == 43 && m[3] == 0) ||         /* BigTIFF */
                      (m[0] == 'M' && m[1] == 'M' && m[2] == 0 && m[3] == 43));
}

/* 16-bit contiguous gray/RGB(A) TIFF by scanlines; anything else through libtiff's 8-bit RGBA reader. */
static lv_image *load_tiff(const char *path)
{
    pthread_once(&tiff_once, tiff_quiet);
    TIFF *t = TIFFOpen(path, "r");
    if (!t) return NULL;
    uint32_t w = 0, h = 0;
    uint16_t bps = 8, spp = 1, planar = PLANARCONFIG_CONTIG, photo = PHOTOMETRIC_RGB;
    TIFFGetField(t, TIFFTAG_IMAGEWIDTH, &w);
    TIFFGetField(t, TIFFTAG_IMAGELENGTH, &h);
    TIFFGetFieldDefaulted(t, TIFFTAG_BITSPERSAMPLE, &bps);
    TIFFGetFieldDefaulted(t, TIFFTAG_SAMPLESPERPIXEL, &spp);
    TIFFGetFieldDefaulted(t, TIFFTAG_PLANARCONFIG, &planar);
    TIFFGetField(t, TIFFTAG_PHOTOMETRIC, &photo);
    lv_image *img = w > 0 && h > 0 && w < (1u << 24) && h < (1u << 24) ? lv_image_new((int)w, (int)h) : NULL;
    if (!img) { TIFFClose(t); return NULL; }
    int ok = 0;
    if (bps == 16 && planar == PLANARCONFIG_CONTIG && !TIFFIsTiled(t) &&
        ((photo == PHOTOMETRIC_RGB && spp >= 3) || (photo == PHOTOMETRIC_MINISBLACK && spp >= 1))) {
        uint16_t *line = _TIFFmalloc(TIFFScanlineSize(t));
        ok = line != NULL;
        for (uint32_t y = 0; ok && y < h; y++) {
            if (TIFFReadScanline(t, line, y, 0) < 0) { ok = 0; break; }
            uint16_t *o = img->px + (size_t)y * w * 3;
            for (uint32_t x = 0; x < w; x++)
                for (int c = 0; c < 3; c++) o[3 * x + c] = line[x * spp + (photo == PHOTOMETRIC_RGB ? c : 0)];
        }
        if (line) _TIFFfree(line);
    }
    if (!ok) {
        uint32_t *rgba = _TIFFmalloc((tmsize_t)w * h * sizeof(uint32_t));
        ok = rgba && TIFFReadRGBAImageOriented(t, w, h, rgba, ORIENTATION_TOPLEFT, 0);
        for (size_t i = 0; ok && i < (size_t)w * h; i++) {
            img->px[3 * i] = TIFFGetR(rgba[i]) * 257;
            img->px[3 * i + 1] = TIFFGetG(rgba[i]) * 257;
            img->px[3 * i + 2] = TIFFGetB(rgba[i]) * 257;
        }
        if (rgba) _TIFFfree(rgba);
    }
    TIFFClose(t);
    if (!ok) { lv_image_unref(img); return NULL; }
    return img;
}

lv_image *lv_image_load(const char *path, int *rc)
{
    *rc = LV_ERR_ARG;
    if (!path || !*path) return NULL;
    *rc = LV_ERR_IO;
    if (is_tiff(path)) return load_tiff(path);
    int w, h, n;
    stbi_us *p = stbi_load_16(path, &w, &h, &n, 3);   /* 8-bit files come back as v*257 */
    if (!p) return NULL;
    lv_image *img = malloc(sizeof *img);
    if (!img) { stbi_image_free(p); *rc = LV_ERR_MEMORY; return NULL; }
    atomic_init(&img->refs, 1);
    img->w = w; img->h = h; img->px = p;              /* stb allocates with malloc */
    return img;
}

int lv_image_dims(const char *path, int *w, int *h)
{
    int n;
    if (is_tiff(path)) {
        pthread_once(&tiff_once, tiff_quiet);
        TIFF *t = TIFFOpen(path, "r");
        uint32_t tw = 0, th = 0;
        if (!t) return LV_ERR_IO;
        TIFFGetField(t, TIFFTAG_IMAGEWIDTH, &tw);
        TIFFGetField(t, TIFFTAG_IMAGELENGTH, &th);
        TIFFClose(t);
        *w = (int)tw; *h = (int)th;
        return tw && th ? LV_OK : LV_ERR_IO;
    }
    return stbi_info(path, w, h, &n) ? LV_OK : LV_ERR_IO;
}

uint8_t *lv_bgr8(const uint16_t *px, int stride, int x, int y, int w, int h)
{
    uint8_t *b = malloc((size_t)w * h * 3 + 1);
    if (!b) return NULL;
    for (int j = 0; j < h; j++) {
        const uint16_t *s = px + ((size_t)(y + j) * stride + x) * 3;
        uint8_t *o = b + (size_t)j * w * 3;
        for (int i = 0; i < w; i++) { o[3 * i] = s[3 * i + 2] >> 8; o[3 * i + 1] = s[3 * i + 1] >> 8; o[3 * i + 2] = s[3 * i] >> 8; }
    }
    return b;
}

void lv_sample(const lv_image *img, double sx, double sy, double out[3])
{
    out[0] = out[1] = out[2] = 0;
    if (!(sx > -1 && sy > -1 && sx < img->w && sy < img->h)) return;   /* also rejects NaN */
    int x0 = (int)floor(sx), y0 = (int)floor(sy);
    double fx = sx - x0, fy = sy - y0;
    for (int j = 0; j < 2; j++)
        for (int i = 0; i < 2; i++) {
            int X = x0 + i, Y = y0 + j;
            double wt = (i ? fx : 1 - fx) * (j ? fy : 1 - fy);
            if (X < 0 || Y < 0 || X >= img->w || Y >= img->h || wt == 0) continue;
            const uint16_t *p = img->px + ((size_t)Y * img->w + X) * 3;
            for (int c = 0; c < 3; c++) out[c] += wt * p[c];
        }
}

/* ---- exports ---- */

LV_API void lanvetia_free_buffer(void *p) { free(p); }

LV_API int lanvetia_decode_preview(const char *path, int maxEdge, uint8_t **bgr, int *w, int *h)
{
    if (bgr) *bgr = NULL;
    if (w) *w = 0;
    if (h) *h = 0;
    if (!path || !bgr || !w || !h || maxEdge < 1) return LV_ERR_ARG;
    int rc;
    lv_image *img = lv_image_load(path, &rc);
    if (!img) return rc;
    int W = img->w, H = img->h, big = W > H ? W : H;
    int ow = W, oh = H;
    if (big > maxEdge) {
        ow = (int)((long long)W * maxEdge / big); oh = (int)((long long)H * maxEdge / big);
        if (ow < 1) ow = 1;
        if (oh < 1) oh = 1;
    }
    uint8_t *b = malloc((size_t)ow * oh * 3 + 1);
    if (!b) { lv_image_unref(img); return LV_ERR_MEMORY; }
    for (int y = 0; y < oh; y++) {                     /* box filter over the covered source block */
        int sy0 = (int)((long long)y * H / oh), sy1 = (int)((long long)(y + 1) * H / oh);
        if (sy1 <= sy0) sy1 = sy0 + 1;
        for (int x = 0; x < ow; x++) {
            int sx0 = (int)((long long)x * W / ow), sx1 = (int)((long long)(x + 1) * W / ow);
            if (sx1 <= sx0) sx1 = sx0 + 1;
            double s[3] = { 0, 0, 0 };
            for (int j = sy0; j < sy1; j++)
                for (int i = sx0; i < sx1; i++)
                    for (int c = 0; c < 3; c++) s[c] += img->px[((size_t)j * W + i) * 3 + c];
            double n = (double)(sy1 - sy0) * (sx1 - sx0) * 257.0;
            uint8_t *o = b + ((size_t)y * ow + x) * 3;
            for (int c = 0; c < 3; c++) o[2 - c] = (uint8_t)(s[c] / n + 0.5 > 255 ? 255 : s[c] / n + 0.5);
        }
    }
    lv_image_unref(img);
    *bgr = b; *w = ow; *h = oh;
    return LV_OK;
}

LV_API int lanvetia_image_open(const char *path, lv_image **out)
{
    if (!out) return LV_ERR_ARG;
    int rc;
    *out = lv_image_load(path, &rc);
    return *out ? LV_OK : rc;
}

LV_API int lanvetia_image_retain(lv_image *img, lv_image **out)
{
    if (out) *out = NULL;
    if (!img || !out) return LV_ERR_ARG;
    atomic_fetch_add(&img->refs, 1);
    *out = img;
    return LV_OK;
}

LV_API void lanvetia_image_free(lv_image *img) { lv_image_unref(img); }

LV_API int lanvetia_image_preview(lv_image *img, uint8_t **bgr, int *w, int *h)
{
    if (bgr) *bgr = NULL;
    if (!img || !bgr || !w || !h) return LV_ERR_ARG;
    *bgr = lv_bgr8(img->px, img->w, 0, 0, img->w, img->h);
    if (!*bgr) return LV_ERR_MEMORY;
    *w = img->w; *h = img->h;
    return LV_OK;
}

static int save_tiff16(const lv_image *img, const char *path)
{
    pthread_once(&tiff_once, tiff_quiet);
    TIFF *t = TIFFOpen(path, "w");
    if (!t) return LV_ERR_IO;
    int deflate = TIFFIsCODECConfigured(COMPRESSION_ADOBE_DEFLATE);
    TIFFSetField(t, TIFFTAG_IMAGEWIDTH, (uint32_t)img->w);
    TIFFSetField(t, TIFFTAG_IMAGELENGTH, (uint32_t)img->h);
    TIFFSetField(t, TIFFTAG_BITSPERSAMPLE, 16);
    TIFFSetField(t, TIFFTAG_SAMPLESPERPIXEL, 3);
    TIFFSetField(t, TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_RGB);
    TIFFSetField(t, TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
    TIFFSetField(t, TIFFTAG_ORIENTATION, ORIENTATION_TOPLEFT);
    TIFFSetField(t, TIFFTAG_COMPRESSION, deflate ? COMPRESSION_ADOBE_DEFLATE : COMPRESSION_NONE);
    if (deflate) TIFFSetField(t, TIFFTAG_PREDICTOR, PREDICTOR_HORIZONTAL);
    TIFFSetField(t, TIFFTAG_ROWSPERSTRIP, TIFFDefaultStripSize(t, 0));
    uint16_t *line = malloc((size_t)img->w * 3 * sizeof *line);   /* the codec may modify its input */
    int ok = line != NULL;
    for (int y = 0; ok && y < img->h; y++) {
        memcpy(line, img->px + (size_t)y * img->w * 3, (size_t)img->w * 3 * sizeof *line);
        ok = TIFFWriteScanline(t, line, (uint32_t)y, 0) >= 0;
    }
    free(line);
    if (ok) ok = TIFFFlush(t) == 1;
    TIFFClose(t);
    return ok ? LV_OK : LV_ERR_IO;
}

LV_API int lanvetia_image_save(lv_image *img, const char *path)
{
    if (!img || !path || !*path) return LV_ERR_ARG;
    const char *slash = strrchr(path, '/'), *dot = strrchr(path, '.');
    if (!dot || (slash && dot < slash)) return LV_ERR_ARG;
    int png = !strcasecmp(dot, ".png"), jpg = !strcasecmp(dot, ".jpg") || !strcasecmp(dot, ".jpeg");
    if (!strcasecmp(dot, ".tif") || !strcasecmp(dot, ".tiff")) return save_tiff16(img, path);
    if (!png && !jpg) return LV_ERR_ARG;
    size_t n = (size_t)img->w * img->h * 3;
    uint8_t *rgb = malloc(n);
    if (!rgb) return LV_ERR_MEMORY;
    for (size_t i = 0; i < n; i++) rgb[i] = img->px[i] >> 8;
    int ok = png ? stbi_write_png(path, img->w, img->h, 3, rgb, img->w * 3)
                 : stbi_write_jpg(path, img->w, img->h, 3, rgb, 100);
    free(rgb);
    return ok ? LV_OK : LV_ERR_IO;
}

/* out(x,y) = src(a0*x + a1*y + a2, a3*x + a4*y + a5), pixel centres at integer coordinates. */
LV_API int lanvetia_image_transform(lv_image *img, const double *inv, int width, int height, lv_image **out)
{
    if (out) *out = NULL;
    if (!img || !inv || !out || width <= 0 || height <= 0) return LV_ERR_ARG;
    for (int i = 0; i < 6; i++)
        if (!isfinite(inv[i])) return LV_ERR_ARG;
    lv_image *o = lv_image_new(width, height);
    if (!o) return LV_ERR_MEMORY;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            double v[3];
            lv_sample(img, inv[0] * x + inv[1] * y + inv[2], inv[3] * x + inv[4] * y + inv[5], v);
            uint16_t *p = o->px + ((size_t)y * width + x) * 3;
            for (int c = 0; c < 3; c++) p[c] = (uint16_t)(v[c] + 0.5 > 65535 ? 65535 : v[c] + 0.5);
        }
    *out = o;
    return LV_OK;
}
