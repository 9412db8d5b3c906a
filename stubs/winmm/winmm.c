/* Stand-in for Windows waveOut (winmm.dll), the headset output: not Windows' driver. Each device
 * "plays" a written buffer at once by appending its bytes to the file that the environment
 * variable NEXUS_WAVEOUT_FILE names when the device is opened, then marks the buffer done. Only
 * the functions the radio's GameAudioOutput calls. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytes_per_second; uint16_t align, bits, size; } Format;
#pragma pack(pop)
typedef struct { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } Header;
typedef struct { char path[4096]; } Device;

enum { DONE = 1, PREPARED = 2, INQUEUE = 16, BADFORMAT = 32, UNPREPARED = 34, INVALHANDLE = 5 };

uint32_t waveOutOpen(Device **device, uint32_t id, const Format *format, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    (void) id; (void) callback; (void) instance; (void) flags;
    if (format->tag != 1 || format->bits != 16 || format->channels < 1 || format->channels > 2) return BADFORMAT;
    *device = calloc(1, sizeof(Device));
    const char *path = getenv("NEXUS_WAVEOUT_FILE");
    if (path) snprintf((*device)->path, sizeof((*device)->path), "%s", path);
    return 0;
}

uint32_t waveOutPrepareHeader(Device *device, Header *header, uint32_t size) {
    if (!device || size < sizeof(Header)) return INVALHANDLE;
    header->flags = (header->flags | PREPARED) & ~DONE;
    return 0;
}

uint32_t waveOutWrite(Device *device, Header *header, uint32_t size) {
    if (!device || size < sizeof(Header)) return INVALHANDLE;
    if (!(header->flags & PREPARED)) return UNPREPARED;
    if (device->path[0]) {
        FILE *file = fopen(device->path, "ab");
        if (file) { fwrite(header->data, 1, header->length, file); fclose(file); }
    }
    header->flags = (header->flags | DONE) & ~INQUEUE;
    return 0;
}

uint32_t waveOutReset(Device *device) { return device ? 0 : INVALHANDLE; }

uint32_t waveOutUnprepareHeader(Device *device, Header *header, uint32_t size) {
    if (!device || size < sizeof(Header)) return INVALHANDLE;
    header->flags &= ~PREPARED;
    return 0;
}

uint32_t waveOutClose(Device *device) { free(device); return 0; }
