/*
 * Stand-in of the Phantom camera device SDK TiX_sdk_32.dll, not the real SDK: the live camera
 * (vc_irbonline_*). The "camera" runs in this library and answers at whatever address it is
 * given; nothing is sent on a network. Each address is a camera of its own that keeps its
 * settings as set, also across reconnections; it answers the text commands from them, and grabs 640x480 frames of a made-up scene at 30 frames a second:
 * a horizontal temperature wave (20..35 C) drifting to the right and a hot spot (up to +40 K)
 * circling the image centre, converted to counts by the current calibration range.
 */
#define _GNU_SOURCE
#include <locale.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "phantom_sdk.h"

#define WIDTH 640
#define HEIGHT 480
#define FPS 30.0
#define MAX_CAMERAS 8
#define LIVEMODE_IR 1
#define LIVEMODE_VIS 2
#define LIVEMODE_RGB 4

/* Calibration ranges; the thousands digit 4 means full frame (640x480 @ 60 Hz). */
static const struct
{
    int index;
    double tminK, tmaxK;
    const char *label;
} RANGES[] = {
    { 4001, 233.15, 393.15, "-40..120C" },
    { 4002, 273.15, 773.15, "0..500C" },
};
#define RANGE_COUNT (int)(sizeof RANGES / sizeof RANGES[0])

typedef struct
{
    int used, connected;
    char address[64];
    double emissivity, tau, envtempK, focusM, rangeFinderM;
    int alpha, range;        /* range: index into RANGES */
    unsigned cam, liveMode;  /* ":cam" selection, set_livemode mode bits */
    int grabbing;
    double grabStart;        /* seconds on the monotonic clock */
    long lastFrame[3];       /* last frame handed out of the IR, VIS and RGB streams */
} CAMERA;

static CAMERA cameras[MAX_CAMERAS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Handles are small integers (slot + 1). Returns NULL for a handle that is not connected. */
static CAMERA *camera_of(void *handle)
{
    intptr_t slot = (intptr_t)handle - 1;
    return (slot >= 0 && slot < MAX_CAMERAS && cameras[slot].connected) ? &cameras[slot] : NULL;
}

/* Distance of the made-up scene in metres, slowly changing. */
static double scene_distance(double t)
{
    return 3.0 + sin(0.2 * t);
}

/* Counts of one frame at scene time t; fills the counts' level and span in Kelvin. */
static void make_frame(const CAMERA *c, double t, uint16_t *counts, float *levelK, float *spanK)
{
    COUNT_SCALE s = count_scale(RANGES[c->range].tminK, RANGES[c->range].tmaxK);
    double wave[WIDTH], lo = 1e9, hi = -1e9;
    double cx = WIDTH * (0.5 + 0.3 * cos(0.5 * t)), cy = HEIGHT * (0.5 + 0.3 * sin(0.5 * t));
    for (int x = 0; x < WIDTH; x++)
        wave[x] = 300.65 + 7.5 * sin(2 * M_PI * x / WIDTH - t);
    for (int y = 0; y < HEIGHT; y++)
    {
        for (int x = 0; x < WIDTH; x++)
        {
            double d2 = ((x - cx) * (x - cx) + (y - cy) * (y - cy)) / 900.0;
            double kelvin = wave[x] + 40.0 / (1.0 + d2);
            double v = round(s.gain * kelvin + s.offset);
            counts[y * WIDTH + x] = (uint16_t)(v < 0 ? 0 : v > 65535 ? 65535 : v);
            lo = kelvin < lo ? kelvin : lo;
            hi = kelvin > hi ? kelvin : hi;
        }
    }
    *levelK = (float)((lo + hi) / 2);
    *spanK = (float)(hi - lo);
}

static void fill_header(const CAMERA *c, long frame, double t, float levelK, float spanK, IR_HEADER *h)
{
    memset(h, 0, sizeof *h);
    h->length = sizeof *h;
    h->version = 2;
    h->imgWidth = WIDTH;
    h->imgHeight = HEIGHT;
    h->emissivity = (float)c->emissivity;
    h->objDistance = (float)c->focusM;
    h->ambTemp = h->pathTemp = (float)c->envtempK;
    h->tauP = (float)c->tau;
    h->tmin = (float)RANGES[c->range].tminK;
    h->tmax = (float)RANGES[c->range].tmaxK;
    strcpy(h->camera_name, "Phantom stand-in");
    strcpy(h->lens_name, "stand-in 30 deg");
    strcpy(h->lens_sn, "STANDIN-0001");
    h->hfov = 30.0f;
    h->vfov = 22.5f;
    strcpy(h->calib_ver, "1");
    h->level = levelK;
    h->span = spanK;
    struct timespec ts;
    struct tm local;
    clock_gettime(CLOCK_REALTIME, &ts);
    localtime_r(&ts.tv_sec, &local);
    h->imgTime = 25569.0 + (double)(ts.tv_sec + local.tm_gmtoff) / 86400.0;  /* OLE date */
    h->imgMilliTime = (uint32_t)(ts.tv_nsec / 1000000);
    h->zoom_hor = h->zoom_vert = 1.0f;
    h->frameId = (uint32_t)frame;
    h->timeStamp = (uint64_t)(t * 1e6);
}

static double clamp(double v, double lo, double hi)
{
    return v < lo ? lo : v > hi ? hi : v;
}

/* The one stand-in camera. */
static int vc_irbonline_get_camera_info(uint32_t camNr, CAMERA_INFO *info)
{
    if (camNr != 0 || !info)
        return VC_RES_NO_CAMERA;
    memset(info, 0, sizeof *info);
    strcpy(info->mac, "00-00-00-00-00-00");
    strcpy(info->manuf, "Selmetra");
    strcpy(info->model, "Phantom stand-in");
    strcpy(info->sn, "STANDIN-0001");
    return VC_RES_OK;
}

EXPORT int vc_irbonline_enumerate_cameras(CAMERA_INFO *found, uint32_t max, uint32_t timeoutMs)
{
    (void)timeoutMs;
    return (max > 0 && vc_irbonline_get_camera_info(0, found) == VC_RES_OK) ? 1 : 0;
}

/*
 * Connects to the stand-in camera at any address: the one that answered there before, with its
 * settings, or a new one with the default settings (reusing a disconnected one when all are taken).
 */
EXPORT void *vc_irbonline_connect(const char *address)
{
    int slot = -1;
    if (!address)
        return NULL;
    pthread_mutex_lock(&lock);
    for (int pass = 0; pass < 3 && slot < 0; pass++)
    {
        for (int i = 0; i < MAX_CAMERAS && slot < 0; i++)
        {
            CAMERA *c = &cameras[i];
            if (pass == 0 ? c->used && !strncmp(c->address, address, sizeof c->address - 1) : pass == 1 ? !c->used : !c->connected)
                slot = i;
        }
        if (slot >= 0 && pass > 0)
        {
            CAMERA *c = &cameras[slot];
            memset(c, 0, sizeof *c);
            c->used = 1;
            snprintf(c->address, sizeof c->address, "%s", address);
            c->emissivity = c->tau = 1.0;
            c->envtempK = 293.15;
            c->alpha = 0xFF;
            c->cam = c->liveMode = LIVEMODE_IR;
            c->rangeFinderM = c->focusM = scene_distance(now_seconds());
        }
    }
    if (slot >= 0)
    {
        cameras[slot].connected = 1;
        cameras[slot].grabbing = 0;
    }
    pthread_mutex_unlock(&lock);
    return (void *)(intptr_t)(slot + 1);
}

EXPORT int vc_irbonline_disconnect(void *handle)
{
    pthread_mutex_lock(&lock);
    CAMERA *c = camera_of(handle);
    if (c)
        c->connected = c->grabbing = 0;
    pthread_mutex_unlock(&lock);
    return c ? VC_RES_OK : VC_RES_NO_CONNECTION;
}

static int parse_number(const char *text, int base, double *value)
{
    char *end;
    if (!text)
        return 0;
    *value = base == 16 ? (double)strtol(text, &end, 16) : strtod(text, &end);
    return end != text;
}

/* Runs one text command ("?name" reads, ":name value" sets) and writes "!name value" to answer. */
static int run_command(CAMERA *c, const char *name, const char *arg, char *answer)
{
    double v = 0;
    int set = name[0] == ':', hasValue = parse_number(arg, strcmp(name + 1, "alpha") ? 10 : 16, &v);
    const char *n = name + 1;
    if (set && !hasValue)
        return VC_RES_OPCMD_ERROR;
    if (!strcmp(n, "calibs") && !set)
    {
        int len = sprintf(answer, "!calibs %d", RANGE_COUNT);
        for (int i = 0; i < RANGE_COUNT; i++)
            len += sprintf(answer + len, "\n\r%d,%g,%g,0,b,%s", RANGES[i].index, RANGES[i].tminK, RANGES[i].tmaxK, RANGES[i].label);
        return VC_RES_OK;
    }
    if (!strcmp(n, "calib"))
    {
        for (int i = 0; set && i < RANGE_COUNT; i++)
            if (RANGES[i].index == (int)v)
                c->range = i;
        if (set && RANGES[c->range].index != (int)v)
            return VC_RES_OPCMD_ERROR;
        sprintf(answer, "!calib %d", RANGES[c->range].index);
    }
    else if (!strcmp(n, "emissivity"))
    {
        if (set)
            c->emissivity = clamp(v, 0.01, 1.0);
        sprintf(answer, "!emissivity %g", c->emissivity);
    }
    else if (!strcmp(n, "tau"))
    {
        if (set)
            c->tau = clamp(v, 0.01, 1.0);
        sprintf(answer, "!tau %g", c->tau);
    }
    else if (!strcmp(n, "envtemp"))
    {
        if (set)
            c->envtempK = clamp(v, 173.15, 773.15);
        sprintf(answer, "!envtemp %g", c->envtempK);
    }
    else if (!strcmp(n, "alpha"))
    {
        if (set)
            c->alpha = (int)clamp(v, 0, 255);
        sprintf(answer, "!alpha %X", c->alpha);
    }
    else if (!strcmp(n, "rfdist") && !set)
    {
        if (hasValue && v != 0)  /* "?rfdist 1" measures anew, "?rfdist 0" gives the last reading */
            c->rangeFinderM = scene_distance(now_seconds());
        sprintf(answer, "!rfdist %.2f", c->rangeFinderM);
    }
    else if (!strcmp(n, "autofocus") && set)
    {
        c->rangeFinderM = c->focusM = scene_distance(now_seconds());
        sprintf(answer, "!autofocus %.2f", c->focusM);
    }
    else if (!strcmp(n, "cam"))
    {
        if (set && c->grabbing)  /* camera selection does not work while grabbing */
            return VC_RES_OPCMD_ERROR;
        if (set)
            c->cam = (unsigned)v;
        sprintf(answer, "!cam %u", c->cam);
    }
    else
    {
        return VC_RES_OPCMD_ERROR;
    }
    return VC_RES_OK;
}

/* answer: the caller's buffer (4096 bytes in PhantomWrapper); always NUL-terminated. */
EXPORT int vc_irbonline_operate_command(void *handle, const char *cmd, char *answer, uint32_t timeoutMs)
{
    (void)timeoutMs;
    char name[32] = "";
    const char *arg = NULL;
    sscanf(cmd, "%31s", name);
    if (strlen(cmd) > strlen(name))
        arg = cmd + strlen(name);
    pthread_mutex_lock(&lock);
    static locale_t c_locale;  /* numbers are read and written with '.', whatever the process locale */
    if (!c_locale)
        c_locale = newlocale(LC_ALL_MASK, "C", (locale_t)0);
    locale_t callers = uselocale(c_locale);
    CAMERA *c = camera_of(handle);
    int rc = !c ? VC_RES_NO_CONNECTION
        : (name[0] == '?' || name[0] == ':') ? run_command(c, name, arg, answer) : VC_RES_OPCMD_ERROR;
    uselocale(callers);
    pthread_mutex_unlock(&lock);
    if (rc != VC_RES_OK)
        answer[0] = 0;
    return rc;
}

EXPORT int vc_irbonline_set_livemode(void *handle, uint32_t mode, uint32_t a, uint32_t b, uint32_t d)
{
    (void)a; (void)b; (void)d;
    pthread_mutex_lock(&lock);
    CAMERA *c = camera_of(handle);
    if (c)
        c->liveMode = mode;
    pthread_mutex_unlock(&lock);
    return c ? VC_RES_OK : VC_RES_NO_CONNECTION;
}

EXPORT int vc_irbonline_image_grab(void *handle)
{
    pthread_mutex_lock(&lock);
    CAMERA *c = camera_of(handle);
    if (c && !c->grabbing)
    {
        c->grabbing = 1;
        c->grabStart = now_seconds();
        c->lastFrame[0] = c->lastFrame[1] = c->lastFrame[2] = -1;
    }
    pthread_mutex_unlock(&lock);
    return c ? VC_RES_OK : VC_RES_NO_CONNECTION;
}

EXPORT int vc_irbonline_image_grab_stop(void *handle)
{
    pthread_mutex_lock(&lock);
    CAMERA *c = camera_of(handle);
    if (c)
        c->grabbing = 0;
    pthread_mutex_unlock(&lock);
    return c ? VC_RES_OK : VC_RES_NO_CONNECTION;
}

/*
 * Checks that the camera is connected and grabbing the stream of modeBit (and, with onlyNew,
 * that its frame is not handed out yet), and copies the camera to *copy with the number and
 * scene time of the current frame. Frames follow a 30 Hz clock from the start of grabbing.
 */
static int current_frame(void *handle, unsigned modeBit, int onlyNew, CAMERA *copy, long *frame, double *t)
{
    pthread_mutex_lock(&lock);
    CAMERA *c = camera_of(handle);
    int rc = !c ? VC_RES_NO_CONNECTION : !c->grabbing ? VC_RES_NO_LIVE
        : !(c->liveMode & modeBit) ? VC_RES_NO_IMAGE : VC_RES_OK;
    if (rc == VC_RES_OK)
    {
        *frame = (long)((now_seconds() - c->grabStart) * FPS);
        *t = c->grabStart + *frame / FPS;
        if (onlyNew && *frame == c->lastFrame[modeBit >> 1])
            rc = VC_RES_NO_NEW_IMAGE;
        c->lastFrame[modeBit >> 1] = *frame;
        *copy = *c;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

/* *img: WIDTH*HEIGHT uint16 counts, freed by vc_release_image. */
EXPORT int vc_irbonline_image_grab_latest_ir(void *handle, void **img, IR_HEADER *hdr, int onlyNew)
{
    CAMERA c;
    long frame;
    double t;
    float level, span;
    int rc = current_frame(handle, LIVEMODE_IR, onlyNew, &c, &frame, &t);
    uint16_t *counts = rc == VC_RES_OK ? malloc(WIDTH * HEIGHT * 2) : NULL;
    if (!counts)
        return rc != VC_RES_OK ? rc : VC_RES_NO_IMAGE;
    make_frame(&c, t, counts, &level, &span);
    fill_header(&c, frame, t, level, span, hdr);
    *img = counts;
    return VC_RES_OK;
}

/* *img: RGB24 view of the scene (grey over the calibration range), freed by vc_release_image. */
static int grab_rgb(void *handle, unsigned modeBit, int onlyNew, void **img)
{
    CAMERA c;
    long frame;
    double t;
    float level, span;
    int rc = current_frame(handle, modeBit, onlyNew, &c, &frame, &t);
    uint16_t *counts = rc == VC_RES_OK ? malloc(WIDTH * HEIGHT * 2) : NULL;
    uint8_t *rgb = counts ? malloc(WIDTH * HEIGHT * 3) : NULL;
    if (rgb)
    {
        COUNT_SCALE s = count_scale(RANGES[c.range].tminK, RANGES[c.range].tmaxK);
        double lo = s.gain * RANGES[c.range].tminK + s.offset, hi = s.gain * RANGES[c.range].tmaxK + s.offset;
        make_frame(&c, t, counts, &level, &span);
        for (int i = 0; i < WIDTH * HEIGHT; i++)
            rgb[3 * i] = rgb[3 * i + 1] = rgb[3 * i + 2] = (uint8_t)clamp(255 * (counts[i] - lo) / (hi - lo), 0, 255);
        *img = rgb;
    }
    free(counts);
    return rc != VC_RES_OK ? rc : rgb ? VC_RES_OK : VC_RES_NO_IMAGE;
}

EXPORT int vc_irbonline_image_grab_latest_vis(void *handle, void **img, VIS_HEADER *hdr, int onlyNew)
{
    *hdr = (VIS_HEADER){ sizeof(VIS_HEADER), 1, 1, WIDTH, HEIGHT };
    return grab_rgb(handle, LIVEMODE_VIS, onlyNew, img);
}

EXPORT int vc_irbonline_image_grab_latest_rgb(void *handle, void **img, uint32_t *nx, uint32_t *ny, int onlyNew)
{
    *nx = WIDTH;
    *ny = HEIGHT;
    return grab_rgb(handle, LIVEMODE_RGB, onlyNew, img);
}

/* Frees any image or data block this library handed out. */
EXPORT int vc_release_image(void *img)
{
    free(img);
    return VC_RES_OK;
}
