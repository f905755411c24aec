/* Plain stand-in for the native stacking engine LANVETIA.Engine.dll: shared types and helpers.
 * The struct layouts are the ones the C# side marshals (see Engine.cs, AutoRetouchSession.cs). */
#ifndef LV_ENGINE_H
#define LV_ENGINE_H

#include <stdatomic.h>
#include <stddef.h>
#include <stdint.h>

#define LV_API __attribute__((visibility("default")))

enum { LV_OK = 0, LV_ERR = -1, LV_ERR_ARG = -2, LV_ERR_IO = -3, LV_ERR_CANCELLED = -4,
       LV_ERR_DEVICE = -5, LV_ERR_MEMORY = -7 };

typedef struct {
    int32_t Method, UseGpu, ThreadCount;
    int32_t HasRoi, RoiX, RoiY, RoiW, RoiH, RoiMode, RoiBaseIndex;
    int32_t SensorDustEnabled;
    char OutputPath[1024];
    int32_t Reserved[16];
} lv_render_options;

typedef struct {
    int32_t Ok, FrameCount, AlignedCount, Route;
    double AlignSeconds, FuseSeconds;
    char Device[160];
    char Error[512];
    int32_t DustSpots, HotPixels;
    double DustSeconds;
} lv_job_result_info;

typedef struct { int32_t Kind, ReferenceIndex; double ScaleRatio; } lv_registration_info;
typedef struct { int32_t Id, X, Y, Width, Height, Area, Source; } lv_auto_region;
typedef void (*lv_progress_fn)(int32_t percent, const char *message, void *user);

_Static_assert(sizeof(lv_render_options) == 1132, "RenderOptions layout");
_Static_assert(sizeof(lv_job_result_info) == 720, "JobResultInfo layout");
_Static_assert(sizeof(lv_registration_info) == 16, "RegistrationInfo layout");
_Static_assert(sizeof(lv_auto_region) == 28, "AutoRetouchRegion layout");

/* An image: 16-bit RGB, top-down, 3 values per pixel; immutable once handed out, reference counted. */
typedef struct lv_image { atomic_int refs; int w, h; uint16_t *px; } lv_image;

/* A connected component of a mask. */
typedef struct { int area, x0, y0, x1, y1; double sx, sy; } lv_comp;

LV_API int lanvetia_image_save(lv_image *img, const char *path);

#pragma GCC visibility push(hidden)
lv_image *lv_image_new(int w, int h);               /* one reference, pixels uninitialised */
lv_image *lv_image_copy(const lv_image *src);
lv_image *lv_image_load(const char *path, int *rc);   /* full resolution, 16-bit */
int lv_image_dims(const char *path, int *w, int *h);  /* header only */
void lv_image_unref(lv_image *img);
uint8_t *lv_bgr8(const uint16_t *px, int stride, int x, int y, int w, int h); /* malloc'ed BGR8 of a rect */
void lv_sample(const lv_image *img, double sx, double sy, double out[3]);     /* bilinear, black outside */

int lv_put_str(char *buf, int cap, const char *s);
float *lv_luma(const uint16_t *px, int w, int h);                 /* luminance 0..1 */
float *lv_luma_half(const float *lum, int w, int h, int *hw, int *hh);
/* |Laplacian| box-filtered with radius r; abort (may be NULL) is polled; NULL on abort/memory. */
float *lv_sharpness(const float *lum, int w, int h, int r, const atomic_int *abort);
int lv_box(const float *in, float *out, int w, int h, int r);    /* normalised box mean */
/* 8-connected components of mask != 0; labels (may be NULL) get 1..n, 0 outside. */
lv_comp *lv_components(const uint8_t *mask, int w, int h, int *labels, int *count);
void lv_inpaint_circle(uint16_t *px, int w, int h, double cx, double cy, double r);
double lv_now(void);
#pragma GCC visibility pop

#endif
