/*
 * Stand-in of the Phantom camera device SDK (TiX_sdk_32.dll and IRB.dll), not the real SDK:
 * the structures, result codes and shared helpers of its two stand-in libraries.
 * Layouts follow the DllImports of PhantomWrapper.cs (Pack 4, char = 1 byte).
 */
#ifndef PHANTOM_SDK_H
#define PHANTOM_SDK_H

#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* Result codes, as PhantomWrapper names them. */
#define VC_RES_OK                    0
#define VC_RES_FILE_OPEN_ERROR    (-101)
#define VC_RES_FILE_READ_ERROR    (-102)
#define VC_RES_IMAGE_BUFFER_TO_SHORT (-103)
#define VC_RES_IMAGE_NO_DATA_FOUND (-104)
#define VC_RES_INVALID_SEQUENCE_HANDLE (-107)
#define VC_RES_SEQUENCE_NO_DATA_AVAILABLE (-109)
#define VC_RES_AUDIO_NO_DATA_FOUND (-110)
#define VC_RES_NO_CAMERA          (-152)
#define VC_RES_NO_CONNECTION      (-155)
#define VC_RES_OPCMD_ERROR        (-158)
#define VC_RES_NO_LIVE            (-161)
#define VC_RES_NO_NEW_IMAGE       (-162)
#define VC_RES_NO_IMAGE           (-163)
#define VC_RES_IRBFILE_ERROR      (-164)
#define VC_RES_ILLEGAL_TEMPHANDLE (-201)

#pragma pack(push, 4)
/* VC_IRB_IRDATA_HEADER_v2: 1452 bytes. Temperatures in Kelvin. */
typedef struct
{
    uint32_t length, version;
    uint16_t crc16;
    uint8_t reserved0[22];
    uint16_t compression, imgWidth, imgHeight, reserved1;
    float emissivity, objDistance, ambTemp, absoConst, pathTemp, tauP, lambda;
    uint16_t nrTemps;
    float tempVals[270], camtemps[6];
    float tmin, tmax;
    char camera_name[22], reserved2[2], lens_name[32], lens_spec[32], lens_sn[16];
    float hfov, vfov;
    char calib_ver[4], smooth, microscan;
    float level, span;
    double imgTime;             /* OLE date, local time, whole seconds */
    uint32_t imgMilliTime;      /* milliseconds beyond imgTime */
    char imageComment[80];
    float zoom_hor, zoom_vert;
    uint8_t palette;
    uint32_t frameId;
    uint64_t timeStamp, trigStamp;
    uint8_t reserved3[15];
} IR_HEADER;

/* VC_IRB_VIS_HEADER: 20 bytes, pixelFmt 1 = RGB24. */
typedef struct
{
    uint32_t length, version, pixelFmt, visWidth, visHeight;
} VIS_HEADER;

/* CAMERA_INFO: 120 bytes. */
typedef struct
{
    char mac[20], ip[20], manuf[32], model[32], sn[16];
} CAMERA_INFO;
#pragma pack(pop)

_Static_assert(sizeof(IR_HEADER) == 1452, "IR header size");
_Static_assert(offsetof(IR_HEADER, tempVals) == 72 && offsetof(IR_HEADER, tmin) == 1176, "IR header");
_Static_assert(offsetof(IR_HEADER, camera_name) == 1184 && offsetof(IR_HEADER, level) == 1304, "IR header");
_Static_assert(offsetof(IR_HEADER, imgTime) == 1312 && offsetof(IR_HEADER, palette) == 1412, "IR header");
_Static_assert(offsetof(IR_HEADER, frameId) == 1416 && offsetof(IR_HEADER, timeStamp) == 1420, "IR header");
_Static_assert(sizeof(VIS_HEADER) == 20 && sizeof(CAMERA_INFO) == 120, "VIS header, CAMERA_INFO");

/* Count scale of a calibration range (tix_tempalg.c). */
typedef struct
{
    double gain, offset;  /* counts = gain * Kelvin + offset */
} COUNT_SCALE;
COUNT_SCALE count_scale(double tminK, double tmaxK);

/* The stand-in IRB container (irb_container.c). */
int irb_write_frame(const char *path, const IR_HEADER *hdr, const uint16_t *ir, uint32_t irBytes,
                    const VIS_HEADER *vis, const uint8_t *rgb, uint32_t visBytes);
typedef struct
{
    uint32_t frameCount, irBytes, visBytes, defsBytes;
    VIS_HEADER vis;
} IRB_INFO;
int irb_read_info(const char *path, IRB_INFO *info);
int irb_read_frame(const char *path, uint32_t index, IR_HEADER *hdr, uint16_t *ir, uint32_t irBytes);
int irb_read_vis(const char *path, uint8_t *rgb, uint32_t visBytes);
int irb_read_defs(const char *path, char *buf, uint32_t len);

/* Open sequences: small integer handles 1..N, since callers keep them in 32 bits. */
void *seq_open(const char *path);
int seq_next(void *handle, IR_HEADER *hdr, uint16_t *ir, uint32_t irBytes, void **nextId);
uint32_t seq_frame_bytes(void *handle);
int seq_close(void *handle);

#endif
