/*
 * Stand-in of the Phantom camera device SDK TiX_sdk_32.dll, not the real SDK: writing and
 * reading IRB files, in the stand-in's own container (irb_container.c). Its files hold no IR
 * preview and no audio.
 */
#include <stdlib.h>
#include "phantom_sdk.h"

EXPORT int vc_irbonline_write_irb_file(const char *path, const IR_HEADER *hdr, const uint16_t *ir, uint32_t irBytes,
                                       const VIS_HEADER *vis, const uint8_t *rgb, uint32_t visBytes)
{
    return irb_write_frame(path, hdr, ir, irBytes, vis, rgb, visBytes);
}

/* Byte lengths of one frame's parts; frameCount 1 is a still image, more a sequence. */
EXPORT int vc_irb_get_data_length(const char *path, uint32_t *lenPreview, uint32_t *lenIR, uint32_t *lenVIS,
                                  uint32_t *lenAudio, uint32_t *lenDefs, uint32_t *frameCount)
{
    IRB_INFO info;
    int rc = irb_read_info(path, &info);
    if (rc == VC_RES_OK)
    {
        *lenPreview = *lenAudio = 0;
        *lenIR = info.irBytes;
        *lenVIS = info.visBytes;
        *lenDefs = info.defsBytes;
        *frameCount = info.frameCount;
    }
    return rc;
}

/* Reads the first frame; *data is freed by vc_release_image. */
EXPORT int vc_irb_get_irdata16(const char *path, IR_HEADER *hdr, uint16_t **data)
{
    IRB_INFO info;
    int rc = irb_read_info(path, &info);
    *data = rc == VC_RES_OK ? malloc(info.irBytes) : NULL;
    if (rc == VC_RES_OK && (rc = irb_read_frame(path, 0, hdr, *data, info.irBytes)) != VC_RES_OK)
    {
        free(*data);
        *data = NULL;
    }
    return rc;
}

/* The visible image (RGB24); *rgb = NULL when the file has none. *rgb is freed by vc_release_image. */
EXPORT int vc_irb_get_vis(const char *path, VIS_HEADER *hdr, uint8_t **rgb)
{
    IRB_INFO info;
    int rc = irb_read_info(path, &info);
    *rgb = NULL;
    if (rc != VC_RES_OK)
        return rc;
    *hdr = info.vis;
    if (info.visBytes == 0)
        return VC_RES_IMAGE_NO_DATA_FOUND;
    *rgb = malloc(info.visBytes);
    if ((rc = irb_read_vis(path, *rgb, info.visBytes)) != VC_RES_OK)
    {
        free(*rgb);
        *rgb = NULL;
    }
    return rc;
}

EXPORT int vc_irb_get_audio_wavefile(const char *irbPath, const char *wavPath)
{
    IRB_INFO info;
    (void)wavPath;
    int rc = irb_read_info(irbPath, &info);
    return rc == VC_RES_OK ? VC_RES_AUDIO_NO_DATA_FOUND : rc;
}

EXPORT int vc_irb_get_definitions(const char *path, char *buf, uint32_t len)
{
    return irb_read_defs(path, buf, len);
}

/* Sequences with buffers of this library: *data is freed by vc_release_image. */
static int vc_irb_sequence_getnext_irdata(void *seq, IR_HEADER *hdr, uint16_t **data, void **nextId)
{
    uint32_t bytes = seq_frame_bytes(seq);
    *data = bytes ? malloc(bytes) : NULL;
    int rc = *data ? seq_next(seq, hdr, *data, bytes, nextId) : VC_RES_INVALID_SEQUENCE_HANDLE;
    if (rc != VC_RES_OK)
    {
        free(*data);
        *data = NULL;
        *nextId = NULL;
    }
    return rc;
}

/* Opens a sequence (*seq, a small integer) and reads its first frame. */
EXPORT int vc_irb_sequence_open(const char *path, IR_HEADER *hdr, uint16_t **data, void **nextId, void **seq)
{
    *seq = seq_open(path);
    *data = NULL;
    return *seq ? vc_irb_sequence_getnext_irdata(*seq, hdr, data, nextId) : VC_RES_FILE_OPEN_ERROR;
}

EXPORT int vc_irb_sequence_close(void *seq)
{
    return seq_close(seq);
}
