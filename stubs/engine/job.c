/* Plain stand-in for the native stacking engine LANVETIA.Engine.dll: stacking jobs. Frames are fused
 * without registration: every output pixel comes from the frame whose luminance has the largest local
 * |Laplacian| (PMax a small window, DMap a larger one; fast mode measures at half size). With sensor
 * dust correction on, manual dust circles and spots that stay dark (dust) or single pixels that stay
 * bright (hot pixels) in the same place in most frames are inpainted from their surroundings. */
#define _GNU_SOURCE
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "engine.h"

typedef struct lv_job {
    char **paths;
    int n, has_run;
    lv_render_options opt;
    float *dust;                /* manual dust triples {cx/W, cy/H, r/min(W,H)} */
    int ndust;
    lv_image *result;
    lv_job_result_info info;
    int32_t rect[4];
    float *marks;               /* detected marks, 5 floats each */
    int nmarks;
} lv_job;

/* Shared state of one run: the fused output so far and the per-pixel sensor counters. */
typedef struct {
    lv_job *job;
    int W, H, n, fast, radius, dust;
    uint16_t *out, *idx, *dark, *hot;
    float *best;
    atomic_int next, done, abort;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int err;
    char msg[2048];
} run_state;

/* Formats in full, then truncates on a UTF-8 character boundary. */
static void set_error(lv_job_result_info *info, const char *fmt, ...)
{
    char msg[2048];
    va_list a;
    va_start(a, fmt);
    vsnprintf(msg, sizeof msg, fmt, a);
    va_end(a);
    lv_put_str(info->Error, sizeof info->Error, msg);
}

static void fail(run_state *s, int rc, const char *fmt, ...)
{
    pthread_mutex_lock(&s->lock);
    if (!s->err) {
        va_list a;
        va_start(a, fmt);
        vsnprintf(s->msg, sizeof s->msg, fmt, a);
        va_end(a);
        s->err = rc;
    }
    atomic_store(&s->abort, 1);
    pthread_cond_broadcast(&s->cond);
    pthread_mutex_unlock(&s->lock);
}

/* Radius of the local mean that dark spots are measured against; spots may be as wide as it. */
static int dust_window(int W, int H)
{
    int m = W < H ? W : H;
    return m / 30 > 12 ? m / 30 : 12;
}

/* Per frame: dark spots (well below the local mean) and hot pixels (one channel far above all eight
 * neighbours). */
static int sensor_candidates(const lv_image *img, const float *lum, uint8_t *dark, uint8_t *hot, const atomic_int *abort)
{
    int W = img->w, H = img->h, R = dust_window(W, H);
    float *mean = malloc((size_t)W * H * sizeof *mean);
    if (!mean || lv_box(lum, mean, W, H, R)) { free(mean); return LV_ERR_MEMORY; }
    for (int y = 0; y < H; y++) {
        if ((y & 31) == 0 && atomic_load(abort)) break;
        for (int x = 0; x < W; x++) {
            size_t p = (size_t)y * W + x;
            float d = mean[p] - lum[p];
            dark[p] = mean[p] > 0.05f && d > 0.012f && d > 0.05f * mean[p];
            hot[p] = 0;
            if (x == 0 || y == 0 || x == W - 1 || y == H - 1) continue;
            for (int c = 0; c < 3 && !hot[p]; c++) {
                int v = img->px[p * 3 + c], nb = 0;
                if (v < 16384) continue;
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                        if ((i || j) && img->px[(p + (ptrdiff_t)j * W + i) * 3 + c] > nb) nb = img->px[(p + (ptrdiff_t)j * W + i) * 3 + c];
                hot[p] = v - nb > 16384;
            }
        }
    }
    free(mean);
    return LV_OK;
}

static void fuse_frame(run_state *s, int i)
{
    const char *path = s->job->paths[i];
    int W = s->W, H = s->H, mw = W, rc;
    lv_image *img = lv_image_load(path, &rc);
    float *lum = NULL, *half = NULL, *m = NULL;
    uint8_t *dark = NULL, *hot = NULL;
    if (!img) { fail(s, rc == LV_ERR_MEMORY ? rc : LV_ERR_IO, "Cannot read source frame %d: %s", i + 1, path); return; }
    if (img->w != W || img->h != H) {
        fail(s, LV_ERR_ARG, "Frame %d (%s) is %dx%d, but the stack is %dx%d; all frames must have the same size",
             i + 1, path, img->w, img->h, W, H);
        goto done;
    }
    if (!(lum = lv_luma(img->px, W, H))) goto oom;
    if (s->dust) {
        dark = malloc((size_t)W * H); hot = malloc((size_t)W * H);
        if (!dark || !hot || sensor_candidates(img, lum, dark, hot, &s->abort)) goto oom;
    }
    if (s->fast) {
        int hh;
        if (!(half = lv_luma_half(lum, W, H, &mw, &hh))) goto oom;
        m = lv_sharpness(half, mw, hh, s->radius, &s->abort);
    } else m = lv_sharpness(lum, W, H, s->radius, &s->abort);
    if (!m) { if (!atomic_load(&s->abort)) goto oom; goto done; }
    pthread_mutex_lock(&s->lock);
    for (int y = 0; y < H; y++) {
        if ((y & 31) == 0 && atomic_load(&s->abort)) break;
        const float *mr = m + (size_t)(s->fast ? y / 2 : y) * mw;
        for (int x = 0; x < W; x++) {
            size_t p = (size_t)y * W + x;
            float v = mr[s->fast ? x / 2 : x];
            if (v > s->best[p] || (v == s->best[p] && i < s->idx[p])) {   /* ties go to the earlier frame */
                s->best[p] = v; s->idx[p] = (uint16_t)i;
                memcpy(s->out + 3 * p, img->px + 3 * p, 3 * sizeof *s->out);
            }
            if (dark) { s->dark[p] += dark[p]; s->hot[p] += hot[p]; }
        }
    }
    pthread_mutex_unlock(&s->lock);
    goto done;
oom:
    fail(s, LV_ERR_MEMORY, "Out of memory while fusing frame %d", i + 1);
done:
    free(lum); free(half); free(m); free(dark); free(hot);
    lv_image_unref(img);
}

static void *worker(void *arg)
{
    run_state *s = arg;
    for (;;) {
        int i = atomic_fetch_add(&s->next, 1);
        if (i >= s->n || atomic_load(&s->abort)) break;
        fuse_frame(s, i);
        pthread_mutex_lock(&s->lock);
        atomic_fetch_add(&s->done, 1);
        pthread_cond_broadcast(&s->cond);
        pthread_mutex_unlock(&s->lock);
    }
    return NULL;
}

static void add_mark(lv_job *j, const lv_comp *c, int W, int H, float kind)
{
    float *m = j->marks + 5 * j->nmarks++;
    m[0] = (float)((c->sx / c->area + 0.5) / W);
    m[1] = (float)((c->sy / c->area + 0.5) / H);
    m[2] = (float)((c->x1 - c->x0 + 1) * 0.5 / W);
    m[3] = (float)((c->y1 - c->y0 + 1) * 0.5 / H);
    m[4] = kind;
}

/* A dust spot stands out from a smooth surrounding: the mean of the ring around it lies above the
 * mean of its core by more than three standard deviations of the ring. */
static int stands_out(const float *lum, int W, int H, double cx, double cy, double rs)
{
    double r0 = rs * 1.5 + 2, r1 = r0 + (rs > 3 ? rs : 3), core = rs * 0.5 + 1;
    double rsum = 0, rsq = 0, csum = 0;
    int rn = 0, cn = 0;
    for (int y = (int)(cy - r1); y <= (int)(cy + r1); y++)
        for (int x = (int)(cx - r1); x <= (int)(cx + r1); x++) {
            if (x < 0 || y < 0 || x >= W || y >= H) continue;
            double d = hypot(x + 0.5 - cx, y + 0.5 - cy), v = lum[(size_t)y * W + x];
            if (d <= core) { csum += v; cn++; }
            else if (d >= r0 && d <= r1) { rsum += v; rsq += v * v; rn++; }
        }
    if (!cn || rn < 8) return 0;
    double mean = rsum / rn, sd = sqrt(fmax(0, rsq / rn - mean * mean)), contrast = mean - csum / cn;
    return contrast > 0.02 && contrast > 3 * sd;
}

/* Spots present in at least two thirds of the frames become marks and are inpainted in the output. */
static int correct_sensor(run_state *s)
{
    lv_job *j = s->job;
    int W = s->W, H = s->H, need = s->n < 2 ? 1 : (2 * s->n + 2) / 3, R = dust_window(W, H), nd = 0, nh = 0;
    size_t N = (size_t)W * H;
    uint8_t *mask = malloc(N);
    float *lum = lv_luma(s->out, W, H);
    if (!mask || !lum) { free(mask); free(lum); return LV_ERR_MEMORY; }
    for (size_t p = 0; p < N; p++) mask[p] = s->dark[p] >= need;
    lv_comp *dc = lv_components(mask, W, H, NULL, &nd);
    for (size_t p = 0; p < N; p++) mask[p] = s->hot[p] >= need;
    lv_comp *hc = dc ? lv_components(mask, W, H, NULL, &nh) : NULL;
    free(mask);
    j->marks = dc && hc ? malloc(((size_t)nd + nh + 1) * 5 * sizeof *j->marks) : NULL;
    if (!j->marks) { free(dc); free(hc); free(lum); return LV_ERR_MEMORY; }
    for (int k = 0; k < nd; k++) {          /* compact blobs no wider than the local-mean window */
        const lv_comp *c = &dc[k];
        int bw = c->x1 - c->x0 + 1, bh = c->y1 - c->y0 + 1;
        double cx = c->sx / c->area + 0.5, cy = c->sy / c->area + 0.5, rs = (bw > bh ? bw : bh) * 0.5;
        if (c->area < 3 || bw > R || bh > R || bw > 3 * bh || bh > 3 * bw || c->area * 10 < bw * bh * 3 ||
            !stands_out(lum, W, H, cx, cy, rs)) continue;
        add_mark(j, c, W, H, 0);
        j->info.DustSpots++;
        lv_inpaint_circle(s->out, W, H, cx, cy, rs * 1.5 + 2);
    }
    free(lum);
    for (int k = 0; k < nh; k++) {
        const lv_comp *c = &hc[k];
        int bw = c->x1 - c->x0 + 1, bh = c->y1 - c->y0 + 1;
        if (c->area > 4 || bw > 2 || bh > 2) continue;
        add_mark(j, c, W, H, 1);
        j->info.HotPixels++;
        lv_inpaint_circle(s->out, W, H, c->sx / c->area + 0.5, c->sy / c->area + 0.5, (bw > bh ? bw : bh) * 0.5 + 0.3);
    }
    free(dc); free(hc);
    return LV_OK;
}

static int worker_count(const lv_job *j, int W, int H)
{
    int t = j->opt.ThreadCount < 1 ? 1 : j->opt.ThreadCount > 64 ? 64 : j->opt.ThreadCount;
    if (t > j->n) t = j->n;
    double phys = (double)sysconf(_SC_PHYS_PAGES) * sysconf(_SC_PAGESIZE), px = (double)W * H;
    double room = phys / 2 - px * 16, per = px * 32;    /* shared buffers, then one frame in flight */
    while (t > 1 && t * per > room) t--;
    return t;
}

static void progress(lv_progress_fn fn, void *user, int pct, const char *msg)
{
    if (fn) fn(pct, msg, user);
}

static int run(lv_job *j, lv_progress_fn fn, void *user, volatile int32_t *cancel, run_state *s, pthread_t *th, int *nth)
{
    lv_job_result_info *info = &j->info;
    double t0 = lv_now();
    int W = 0, H = 0;
    snprintf(info->Device, sizeof info->Device, "CPU (stand-in)");
    progress(fn, user, 0, "validating source stack");
    if (j->n < 1) { set_error(info, "No source frames were given"); return LV_ERR_ARG; }
    for (int i = 0; i < j->n; i++) {
        int w, h;
        if (cancel && *cancel) return LV_ERR_CANCELLED;
        if (lv_image_dims(j->paths[i], &w, &h)) {
            set_error(info, "Cannot read source frame %d: %s", i + 1, j->paths[i]);
            return LV_ERR_IO;
        }
        if (i == 0) { W = w; H = h; }
        else if (w != W || h != H) {
            set_error(info, "Frame %d (%s) is %dx%d, but frame 1 is %dx%d; all frames must have the same size",
                     i + 1, j->paths[i], w, h, W, H);
            return LV_ERR_ARG;
        }
    }
    info->FrameCount = j->n;
    info->AlignSeconds = lv_now() - t0;

    size_t N = (size_t)W * H;
    s->job = j; s->W = W; s->H = H; s->n = j->n;
    s->fast = j->opt.Reserved[1] == 1;
    s->radius = j->opt.Method == 1 ? 6 : 2;
    if (s->fast) s->radius /= 2;
    s->dust = j->opt.SensorDustEnabled != 0;
    s->out = malloc(N * 3 * sizeof *s->out);
    s->best = malloc(N * sizeof *s->best);
    s->idx = malloc(N * sizeof *s->idx);
    if (s->dust) { s->dark = calloc(N, sizeof *s->dark); s->hot = calloc(N, sizeof *s->hot); }
    if (!s->out || !s->best || !s->idx || (s->dust && (!s->dark || !s->hot))) {
        set_error(info, "Out of memory for a %dx%d stack", W, H);
        return LV_ERR_MEMORY;
    }
    for (size_t p = 0; p < N; p++) { s->best[p] = -1; s->idx[p] = UINT16_MAX; }

    int T = worker_count(j, W, H), last = 0;
    snprintf(info->Device, sizeof info->Device, "CPU (stand-in, %d thread%s)", T, T == 1 ? "" : "s");
    double t1 = lv_now();
    for (*nth = 0; *nth < T; (*nth)++)
        if (pthread_create(&th[*nth], NULL, worker, s)) break;
    if (*nth == 0) { set_error(info, "Cannot start worker threads"); return LV_ERR; }
    char msg[64];
    snprintf(msg, sizeof msg, "fusion: frame 0/%d", s->n);
    progress(fn, user, 5, msg);
    for (;;) {
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        ts.tv_nsec += 50 * 1000000L;
        if (ts.tv_nsec >= 1000000000L) { ts.tv_sec++; ts.tv_nsec -= 1000000000L; }
        pthread_mutex_lock(&s->lock);
        if (atomic_load(&s->done) < s->n && !s->err) pthread_cond_timedwait(&s->cond, &s->lock, &ts);
        int d = atomic_load(&s->done), err = s->err;
        pthread_mutex_unlock(&s->lock);
        if (cancel && *cancel) { atomic_store(&s->abort, 1); return LV_ERR_CANCELLED; }
        if (err) { set_error(info, "%s", s->msg); return err; }
        if (d != last) {
            snprintf(msg, sizeof msg, "fusion: frame %d/%d", d, s->n);
            progress(fn, user, 5 + 85 * d / s->n, msg);
            last = d;
        }
        if (d >= s->n) break;
    }
    info->FuseSeconds = lv_now() - t1;

    if (s->dust) {
        double t2 = lv_now();
        progress(fn, user, 90, "CMOS dust and hot pixel correction");
        int mn = W < H ? W : H;
        for (int k = 0; k < j->ndust; k++) {
            if (cancel && *cancel) return LV_ERR_CANCELLED;
            const float *d = j->dust + 3 * k;
            lv_inpaint_circle(s->out, W, H, d[0] * W, d[1] * H, d[2] * mn);
        }
        if (cancel && *cancel) return LV_ERR_CANCELLED;
        if (correct_sensor(s)) { set_error(info, "Out of memory in dust detection"); return LV_ERR_MEMORY; }
        j->nmarks = info->DustSpots + info->HotPixels;
        info->DustSeconds = lv_now() - t2;
    }
    if (cancel && *cancel) return LV_ERR_CANCELLED;

    lv_image *img = malloc(sizeof *img);
    if (!img) { set_error(info, "Out of memory"); return LV_ERR_MEMORY; }
    atomic_init(&img->refs, 1);
    img->w = W; img->h = H; img->px = s->out; s->out = NULL;
    j->result = img;
    if (j->opt.OutputPath[0]) {
        char path[1025];
        memcpy(path, j->opt.OutputPath, 1024); path[1024] = 0;
        progress(fn, user, 97, "saving output");
        int rc = lanvetia_image_save(img, path);
        if (rc) { set_error(info, "Cannot write output: %s", path); return rc; }
    }
    j->rect[2] = W; j->rect[3] = H;
    info->Ok = 1;
    progress(fn, user, 100, "done");
    return LV_OK;
}

/* ---- exports ---- */

LV_API lv_job *lanvetia_job_create(void)
{
    lv_job *j = calloc(1, sizeof *j);
    if (j) j->opt.ThreadCount = 1;
    return j;
}

static void clear_result(lv_job *j)
{
    lv_image_unref(j->result);
    j->result = NULL;
    free(j->marks);
    j->marks = NULL; j->nmarks = 0;
    memset(&j->info, 0, sizeof j->info);
    memset(j->rect, 0, sizeof j->rect);
}

static void free_paths(lv_job *j)
{
    for (int i = 0; i < j->n; i++) free(j->paths[i]);
    free(j->paths);
    j->paths = NULL; j->n = 0;
}

LV_API int lanvetia_job_set_stack(lv_job *j, const char *const *paths, int count)
{
    if (!j || !paths || count < 1 || count > UINT16_MAX - 1) return LV_ERR_ARG;
    for (int i = 0; i < count; i++)
        if (!paths[i]) return LV_ERR_ARG;
    char **p = calloc((size_t)count, sizeof *p);
    if (!p) return LV_ERR_MEMORY;
    for (int i = 0; i < count; i++)
        if (!(p[i] = strdup(paths[i]))) {
            while (i--) free(p[i]);
            free(p);
            return LV_ERR_MEMORY;
        }
    free_paths(j);
    j->paths = p; j->n = count;
    return LV_OK;
}

LV_API int lanvetia_job_set_options(lv_job *j, const lv_render_options *o)
{
    if (!j || !o || (o->Method != 0 && o->Method != 1)) return LV_ERR_ARG;
    j->opt = *o;
    return LV_OK;
}

LV_API int lanvetia_job_set_manual_dust(lv_job *j, const float *marks, int count)
{
    if (!j || count < 0 || (count > 0 && !marks)) return LV_ERR_ARG;
    for (int k = 0; k < count; k++) {
        const float *m = marks + 3 * k;
        if (!isfinite(m[0]) || !isfinite(m[1]) || !isfinite(m[2]) || m[0] < 0 || m[0] > 1 || m[1] < 0 || m[1] > 1 ||
            !(m[2] > 0) || m[2] > 0.5f) return LV_ERR_ARG;
    }
    float *d = NULL;
    if (count && !(d = malloc((size_t)count * 3 * sizeof *d))) return LV_ERR_MEMORY;
    if (count) memcpy(d, marks, (size_t)count * 3 * sizeof *d);
    free(j->dust);
    j->dust = d; j->ndust = count;
    return LV_OK;
}

LV_API int lanvetia_job_run(lv_job *j, lv_progress_fn fn, void *user, volatile int32_t *cancel)
{
    if (!j) return LV_ERR_ARG;
    clear_result(j);
    j->has_run = 1;
    run_state s;
    memset(&s, 0, sizeof s);
    pthread_mutex_init(&s.lock, NULL);
    pthread_cond_init(&s.cond, NULL);
    pthread_t th[64];
    int nth = 0;
    int rc = run(j, fn, user, cancel, &s, th, &nth);
    atomic_store(&s.abort, rc != LV_OK);
    for (int i = 0; i < nth; i++) pthread_join(th[i], NULL);
    if (rc == LV_ERR_CANCELLED) set_error(&j->info, "Cancelled");
    if (rc != LV_OK) {
        if (!j->info.Error[0]) set_error(&j->info, "Rendering failed (%d)", rc);
        lv_image_unref(j->result);
        j->result = NULL;
        free(j->marks);
        j->marks = NULL; j->nmarks = 0;
        j->info.Ok = 0; j->info.DustSpots = j->info.HotPixels = 0;
        memset(j->rect, 0, sizeof j->rect);
    }
    free(s.out); free(s.best); free(s.idx); free(s.dark); free(s.hot);
    pthread_cond_destroy(&s.cond);
    pthread_mutex_destroy(&s.lock);
    return rc;
}

LV_API int lanvetia_job_get_result_info(lv_job *j, lv_job_result_info *info)
{
    if (!info) return LV_ERR_ARG;
    memset(info, 0, sizeof *info);
    if (!j) { set_error(info, "No job"); return LV_ERR_ARG; }
    *info = j->info;
    if (!j->has_run) set_error(info, "The job has not been run");
    return LV_OK;
}

LV_API int lanvetia_job_get_registration_info(lv_job *j, lv_registration_info *r)
{
    if (!j || !r) return LV_ERR_ARG;
    r->Kind = 0; r->ReferenceIndex = 0; r->ScaleRatio = 1.0;   /* frames are used as they are */
    return LV_OK;
}

LV_API int lanvetia_job_registration_cache_hit(lv_job *j) { (void)j; return 0; }

LV_API int lanvetia_job_get_output_rect(lv_job *j, int32_t *rect)
{
    if (!j || !rect) return LV_ERR_ARG;
    memcpy(rect, j->rect, sizeof j->rect);
    return LV_OK;
}

LV_API int lanvetia_job_get_sensor_marks(lv_job *j, float *marks, int capacity)
{
    if (!j) return LV_ERR_ARG;
    if (!marks) return j->nmarks;
    if (capacity < 0) return LV_ERR_ARG;
    int n = capacity < j->nmarks ? capacity : j->nmarks;
    if (n) memcpy(marks, j->marks, (size_t)n * 5 * sizeof *marks);
    return n;
}

LV_API int lanvetia_job_acquire_image(lv_job *j, lv_image **out)
{
    if (out) *out = NULL;
    if (!j || !out || !j->result) return LV_ERR_ARG;
    atomic_fetch_add(&j->result->refs, 1);
    *out = j->result;
    return LV_OK;
}

LV_API void lanvetia_job_free(lv_job *j)
{
    if (!j) return;
    clear_result(j);
    free_paths(j);
    free(j->dust);
    free(j);
}
