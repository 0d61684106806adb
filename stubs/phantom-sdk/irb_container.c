/*
 * Stand-in of the Phantom camera device SDK (TiX_sdk_32.dll and IRB.dll), not the real SDK:
 * the stand-in's own IRB container, built into both libraries. It only has to read back what
 * it writes; it is not the camera maker's IRB format.
 *
 * Layout (little endian):
 *   0  char magic[8] "IRBSTAND"
 *   8  uint32 frameCount, irBytes (per frame = width * height * 2), visBytes, defsBytes
 *  24  VIS_HEADER (20 bytes), then visBytes of RGB24
 *      defsBytes of INI text ("[Section]\r\nKey=Value\r\n", NUL-terminated)
 *      frameCount frames, each an IR_HEADER (1452 bytes) and irBytes of uint16 counts
 * Writing a frame to a file that already holds frames of the same size appends it (the file
 * becomes a sequence); any other file is written anew with that one frame.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "phantom_sdk.h"

static const char MAGIC[8] = { 'I', 'R', 'B', 'S', 'T', 'A', 'N', 'D' };
#define INFO_OFFSET 8
#define DATA_OFFSET (INFO_OFFSET + 16 + sizeof(VIS_HEADER))

/* What the stand-in camera records beside each image: no humidity sensor, no IR/visual merge. */
static const char DEFINITIONS[] = "[TParam]\r\nRelHum=0\r\n[Merge]\r\nEnable=False\r\nActiv=False\r\n";

static int read_info(FILE *f, IRB_INFO *info)
{
    char magic[8];
    if (fseek(f, 0, SEEK_SET) != 0 || fread(magic, 8, 1, f) != 1 || memcmp(magic, MAGIC, 8) != 0)
        return VC_RES_IRBFILE_ERROR;
    if (fread(info, 16 + sizeof(VIS_HEADER), 1, f) != 1)
        return VC_RES_FILE_READ_ERROR;
    return VC_RES_OK;
}

static long frame_offset(const IRB_INFO *info, uint32_t index)
{
    return (long)(DATA_OFFSET + info->visBytes + info->defsBytes)
        + (long)index * (long)(sizeof(IR_HEADER) + info->irBytes);
}

int irb_write_frame(const char *path, const IR_HEADER *hdr, const uint16_t *ir, uint32_t irBytes,
                    const VIS_HEADER *vis, const uint8_t *rgb, uint32_t visBytes)
{
    uint32_t frameBytes = (uint32_t)hdr->imgWidth * hdr->imgHeight * 2;
    if (frameBytes == 0 || irBytes < frameBytes)
        return VC_RES_IMAGE_BUFFER_TO_SHORT;

    IRB_INFO info;
    FILE *f = fopen(path, "r+b");
    if (f && read_info(f, &info) == VC_RES_OK && info.irBytes == frameBytes)
    {
        info.frameCount++;  /* append to the sequence */
    }
    else
    {
        if (f)
            fclose(f);
        if (!(f = fopen(path, "w+b")))
            return VC_RES_FILE_OPEN_ERROR;
        memset(&info, 0, sizeof info);
        info.frameCount = 1;
        info.irBytes = frameBytes;
        info.visBytes = (vis && rgb) ? visBytes : 0;
        info.defsBytes = sizeof DEFINITIONS;
        if (vis)
            info.vis = *vis;
        fwrite(MAGIC, 8, 1, f);
        fwrite(&info, 16 + sizeof(VIS_HEADER), 1, f);
        if (info.visBytes)
            fwrite(rgb, info.visBytes, 1, f);
        fwrite(DEFINITIONS, sizeof DEFINITIONS, 1, f);
    }
    int ok = fseek(f, frame_offset(&info, info.frameCount - 1), SEEK_SET) == 0
        && fwrite(hdr, sizeof(IR_HEADER), 1, f) == 1
        && fwrite(ir, frameBytes, 1, f) == 1
        && fseek(f, INFO_OFFSET, SEEK_SET) == 0
        && fwrite(&info.frameCount, 4, 1, f) == 1;
    return (fclose(f) == 0 && ok) ? VC_RES_OK : VC_RES_IRBFILE_ERROR;
}

int irb_read_info(const char *path, IRB_INFO *info)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f)
        return VC_RES_FILE_OPEN_ERROR;
    int rc = read_info(f, info);
    fclose(f);
    return rc;
}

/* Reads len bytes at offset into dst, after the header hdr when hdr is given. */
static int read_at(const char *path, long offset, IR_HEADER *hdr, void *dst, size_t len)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return VC_RES_FILE_OPEN_ERROR;
    int ok = fseek(f, offset, SEEK_SET) == 0
        && (!hdr || fread(hdr, sizeof(IR_HEADER), 1, f) == 1)
        && (!len || fread(dst, len, 1, f) == 1);
    fclose(f);
    return ok ? VC_RES_OK : VC_RES_FILE_READ_ERROR;
}

int irb_read_frame(const char *path, uint32_t index, IR_HEADER *hdr, uint16_t *ir, uint32_t irBytes)
{
    IRB_INFO info;
    int rc = irb_read_info(path, &info);
    if (rc != VC_RES_OK)
        return rc;
    if (index >= info.frameCount)
        return VC_RES_SEQUENCE_NO_DATA_AVAILABLE;
    return read_at(path, frame_offset(&info, index), hdr, ir, irBytes < info.irBytes ? irBytes : info.irBytes);
}

int irb_read_vis(const char *path, uint8_t *rgb, uint32_t visBytes)
{
    IRB_INFO info;
    int rc = irb_read_info(path, &info);
    if (rc != VC_RES_OK)
        return rc;
    return read_at(path, DATA_OFFSET, NULL, rgb, visBytes < info.visBytes ? visBytes : info.visBytes);
}

/* Copies the definitions text, NUL-terminated within len. */
int irb_read_defs(const char *path, char *buf, uint32_t len)
{
    IRB_INFO info;
    int rc = irb_read_info(path, &info);
    if (rc != VC_RES_OK)
        return rc;
    if (len == 0)
        return VC_RES_IMAGE_BUFFER_TO_SHORT;
    memset(buf, 0, len);
    return read_at(path, DATA_OFFSET + info.visBytes, NULL, buf, info.defsBytes < len ? info.defsBytes : len - 1);
}

/* Open sequences. */
#define MAX_SEQUENCES 16
static struct
{
    char *path;
    uint32_t next, irBytes;
} sequences[MAX_SEQUENCES];
static pthread_mutex_t seq_lock = PTHREAD_MUTEX_INITIALIZER;

static int seq_slot(void *handle)
{
    intptr_t slot = (intptr_t)handle - 1;
    return (slot >= 0 && slot < MAX_SEQUENCES && sequences[slot].path) ? (int)slot : -1;
}

void *seq_open(const char *path)
{
    IRB_INFO info;
    if (irb_read_info(path, &info) != VC_RES_OK)
        return NULL;
    pthread_mutex_lock(&seq_lock);
    intptr_t handle = 0;
    for (int i = 0; i < MAX_SEQUENCES && !handle; i++)
    {
        if (!sequences[i].path)
        {
            sequences[i].path = strdup(path);
            sequences[i].next = 0;
            sequences[i].irBytes = info.irBytes;
            handle = i + 1;
        }
    }
    pthread_mutex_unlock(&seq_lock);
    return (void *)handle;
}

/* Reads the next frame, *nextId = 1; past the last one, *nextId = 0 (the caller's loop ends). */
int seq_next(void *handle, IR_HEADER *hdr, uint16_t *ir, uint32_t irBytes, void **nextId)
{
    int slot = seq_slot(handle);
    int rc = slot < 0 ? VC_RES_INVALID_SEQUENCE_HANDLE
        : irb_read_frame(sequences[slot].path, sequences[slot].next, hdr, ir, irBytes);
    if (rc == VC_RES_OK)
        sequences[slot].next++;
    if (nextId)
        *nextId = (void *)(intptr_t)(rc == VC_RES_OK);
    return rc;
}

uint32_t seq_frame_bytes(void *handle)
{
    int slot = seq_slot(handle);
    return slot < 0 ? 0 : sequences[slot].irBytes;
}

int seq_close(void *handle)
{
    pthread_mutex_lock(&seq_lock);
    int slot = seq_slot(handle);
    if (slot >= 0)
    {
        free(sequences[slot].path);
        sequences[slot].path = NULL;
    }
    pthread_mutex_unlock(&seq_lock);
    return slot < 0 ? VC_RES_INVALID_SEQUENCE_HANDLE : VC_RES_OK;
}
