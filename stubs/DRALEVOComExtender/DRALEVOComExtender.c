/*
 * Stand-in for DRALEVOComExtender.dll, the unit's native library, which talks to the measuring
 * unit on a COM port. Neither can be had, so this library behaves as a unit held in memory:
 *  - parameters by index: a typed write stores the value's bytes (little-endian), a typed read
 *    returns them; strings and arrays are bytes; an index never written reads as zeros;
 *  - flash: EraseFlashSector fills a sector with 0xFF, WriteFlashSector copies bytes into it;
 *  - raw data exchange leaves the request in the buffer as the answer (no recorded samples).
 * Its starting contents come from the unit file that DRALEVO_UNIT_FILE names, read on the first
 * open: one parameter a line, "index type value" (types int8 uint8 int16 uint16 int32 uint32
 * float double string array; an array's value in hex), '#' starts a comment.
 * It exports every function DRALEVOComExtenderWrapper declares, with the wrapper's signatures.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define API __declspec(dllexport)
#define CALL __stdcall
#else
#define API __attribute__((visibility("default")))
#define CALL
#endif

#define MAX_PARAMS 4096
#define MAX_STRING 256
#define FLASH_SECTORS 1024
#define FLASH_SECTOR_SIZE (128 * 1024)
#define HANDLE 1u
#define ERR_HANDLE 6u
#define ERR_INDEX 87u

static struct { int32_t size; uint8_t *data; } params[MAX_PARAMS];
static uint8_t *flash[FLASH_SECTORS];
static uint32_t lastError;
static int loaded, opened;

static uint32_t fail(uint32_t code) { lastError = code; return code; }

static uint32_t store(uint32_t handle, int32_t index, const void *value, int32_t size)
{
    if (handle != HANDLE || !opened) return fail(ERR_HANDLE);
    if (index < 0 || index >= MAX_PARAMS || size < 0) return fail(ERR_INDEX);
    params[index].data = realloc(params[index].data, size ? size : 1);
    memcpy(params[index].data, value, size);
    params[index].size = size;
    return 0;
}

static uint32_t load(uint32_t handle, int32_t index, void *value, int32_t size)
{
    if (handle != HANDLE || !opened) return fail(ERR_HANDLE);
    if (index < 0 || index >= MAX_PARAMS || size < 0) return fail(ERR_INDEX);
    int32_t n = params[index].size < size ? params[index].size : size;
    memset(value, 0, size);
    if (n > 0) memcpy(value, params[index].data, n);
    return 0;
}

static void readUnitFile(void)
{
    const char *name = getenv("DRALEVO_UNIT_FILE");
    FILE *file = name ? fopen(name, "r") : NULL;
    char line[4096], type[16];
    uint8_t bytes[2048];
    int index, used;

    if (!file) return;
    opened = 1;
    while (fgets(line, sizeof line, file)) {
        char *text = line;
        line[strcspn(line, "#\r\n")] = 0;
        if (sscanf(text, "%d %15s %n", &index, type, &used) < 2) continue;
        text += used;
        if (!strcmp(type, "string")) {
            store(HANDLE, index, text, (int32_t)strlen(text));
        } else if (!strcmp(type, "array")) {
            int32_t n = 0;
            unsigned int byte;
            while (n < (int32_t)sizeof bytes && sscanf(text, "%2x", &byte) == 1) { bytes[n++] = (uint8_t)byte; text += 2; }
            store(HANDLE, index, bytes, n);
        } else if (!strcmp(type, "float")) {
            float value = strtof(text, NULL); store(HANDLE, index, &value, 4);
        } else if (!strcmp(type, "double")) {
            double value = strtod(text, NULL); store(HANDLE, index, &value, 8);
        } else {
            long long value = strtoll(text, NULL, 0);
            int32_t size = strstr(type, "8") ? 1 : strstr(type, "16") ? 2 : 4;
            store(HANDLE, index, &value, size);   /* little-endian: the low bytes come first */
        }
    }
    fclose(file);
}

API uint32_t CALL CCM_OpenDevice(int32_t portNumber)
{
    if (portNumber < 0) { fail(ERR_INDEX); return UINT32_MAX; }
    if (!loaded) { loaded = 1; readUnitFile(); }
    opened = 1;
    return HANDLE;
}

API void CALL CCM_CloseDevice(uint32_t handle) { if (handle == HANDLE) opened = 0; }
API uint32_t CALL CCM_GetLastError(void) { return lastError; }
API uint32_t CALL CCM_RebootDevice(uint32_t handle) { return handle == HANDLE && opened ? 0 : fail(ERR_HANDLE); }
API uint32_t CALL CCM_TriggerFunction(uint32_t handle, int32_t functionId) { (void)functionId; return handle == HANDLE && opened ? 0 : fail(ERR_HANDLE); }

API uint32_t CALL CCM_ReadParameterInt8(uint32_t h, int32_t i, int8_t *v) { return load(h, i, v, 1); }
API uint32_t CALL CCM_ReadParameterUInt8(uint32_t h, int32_t i, uint8_t *v) { return load(h, i, v, 1); }
API uint32_t CALL CCM_ReadParameterInt16(uint32_t h, int32_t i, int16_t *v) { return load(h, i, v, 2); }
API uint32_t CALL CCM_ReadParameterUInt16(uint32_t h, int32_t i, uint16_t *v) { return load(h, i, v, 2); }
API uint32_t CALL CCM_ReadParameterInt32(uint32_t h, int32_t i, int32_t *v) { return load(h, i, v, 4); }
API uint32_t CALL CCM_ReadParameterUInt32(uint32_t h, int32_t i, uint32_t *v) { return load(h, i, v, 4); }
API uint32_t CALL CCM_ReadParameterFloat(uint32_t h, int32_t i, float *v) { return load(h, i, v, 4); }
API uint32_t CALL CCM_ReadParameterDouble(uint32_t h, int32_t i, double *v) { return load(h, i, v, 8); }
/* The wrapper hands a 256-byte buffer and no length: the text is cut to 255 bytes and ends in 0. */
API uint32_t CALL CCM_ReadParameterString(uint32_t h, int32_t i, uint8_t *v) { uint32_t r = load(h, i, v, MAX_STRING - 1); if (!r) v[MAX_STRING - 1] = 0; return r; }
API uint32_t CALL CCM_ReadParameterArray(uint32_t h, int32_t i, uint8_t *v, int32_t size) { return load(h, i, v, size); }

API uint32_t CALL CCM_WriteParameterInt8(uint32_t h, int32_t i, int8_t v) { return store(h, i, &v, 1); }
API uint32_t CALL CCM_WriteParameterUInt8(uint32_t h, int32_t i, uint8_t v) { return store(h, i, &v, 1); }
API uint32_t CALL CCM_WriteParameterInt16(uint32_t h, int32_t i, int16_t v) { return store(h, i, &v, 2); }
API uint32_t CALL CCM_WriteParameterUInt16(uint32_t h, int32_t i, uint16_t v) { return store(h, i, &v, 2); }
API uint32_t CALL CCM_WriteParameterInt32(uint32_t h, int32_t i, int32_t v) { return store(h, i, &v, 4); }
API uint32_t CALL CCM_WriteParameterUInt32(uint32_t h, int32_t i, uint32_t v) { return store(h, i, &v, 4); }
API uint32_t CALL CCM_WriteParameterFloat(uint32_t h, int32_t i, float v) { return store(h, i, &v, 4); }
API uint32_t CALL CCM_WriteParameterDouble(uint32_t h, int32_t i, double v) { return store(h, i, &v, 8); }
/* The wrapper hands the text's bytes and no length: the text ends at a 0 byte, at most 255 bytes. */
API uint32_t CALL CCM_WriteParameterString(uint32_t h, int32_t i, const uint8_t *v) { return store(h, i, v, (int32_t)strnlen((const char *)v, MAX_STRING - 1)); }
API uint32_t CALL CCM_WriteParameterArray(uint32_t h, int32_t i, const uint8_t *v, int32_t size) { return store(h, i, v, size); }

API uint32_t CALL CCM_EraseFlashSector(uint32_t handle, uint32_t sector)
{
    if (handle != HANDLE || !opened) return fail(ERR_HANDLE);
    if (sector >= FLASH_SECTORS) return fail(ERR_INDEX);
    if (!flash[sector]) flash[sector] = malloc(FLASH_SECTOR_SIZE);
    memset(flash[sector], 0xFF, FLASH_SECTOR_SIZE);
    return 0;
}

API uint32_t CALL CCM_WriteFlashSector(uint32_t handle, uint32_t sector, uint32_t offset, uint32_t size, const uint8_t *data)
{
    if (handle != HANDLE || !opened) return fail(ERR_HANDLE);
    if (sector >= FLASH_SECTORS || offset > FLASH_SECTOR_SIZE || size > FLASH_SECTOR_SIZE - offset) return fail(ERR_INDEX);
    if (!flash[sector]) { flash[sector] = malloc(FLASH_SECTOR_SIZE); memset(flash[sector], 0xFF, FLASH_SECTOR_SIZE); }
    memcpy(flash[sector] + offset, data, size);
    return 0;
}

API uint32_t CALL CCM_ReadWriteRawData(uint32_t handle, uint32_t protocolId, int32_t *frameCount, uint8_t *buffer, int32_t *dataSize)
{
    (void)protocolId; (void)buffer; (void)dataSize;
    if (handle != HANDLE || !opened) return fail(ERR_HANDLE);
    *frameCount = 1;
    return 0;
}
