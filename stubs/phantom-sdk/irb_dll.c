/*
 * Stand-in of the Phantom camera device SDK's IRB.dll, not the real SDK: reading the frames of
 * an IRB sequence into the caller's buffers, from the stand-in's own container (irb_container.c).
 * Sequence handles are small integers (callers keep them in 32 bits).
 */
#include "phantom_sdk.h"

/* Reads the next frame; *nextId = 1 with a frame, 0 past the last one. */
EXPORT int vc_irb_sequence_getnext_irdata(void *seq, IR_HEADER *hdr, uint16_t *data, uint32_t bytes, void **nextId)
{
    return seq_next(seq, hdr, data, bytes, nextId);
}

/* Opens a sequence (*seq) and reads its first frame. */
EXPORT int vc_irb_sequence_open(const char *path, IR_HEADER *hdr, uint16_t *data, uint32_t bytes, void **nextId, void **seq)
{
    *seq = seq_open(path);
    return *seq ? seq_next(*seq, hdr, data, bytes, nextId) : VC_RES_FILE_OPEN_ERROR;
}

EXPORT int vc_irb_close_sequence(void *seq)
{
    return seq_close(seq);
}
