/* Coverage maps: SubSampledLOD_Debug's results (CubeData) and the LOD0 area scan. */
#include "native.h"

typedef long long ll;

static unsigned check(const unsigned char *raw, int rawSize, int rawStride, int rawDimen, int lod,
                      const unsigned char *map, int mapSize, int lodStride, int *lodDimen)
{
    if (!raw || !map)
        return CP_ENUM_NULL_POINTER;
    if (rawDimen <= 0 || rawStride < 0 || lod < 0 || lod > 12 || lodStride < 0)
        return CP_ENUM_INVALID_PARAMETER;
    *lodDimen = (rawDimen + (1 << lod) - 1) >> lod;
    if ((ll)(rawDimen - 1) * rawStride + (rawDimen - 1) / 8 >= rawSize
        || (ll)(*lodDimen - 1) * lodStride + *lodDimen - 1 >= mapSize)
        return CP_ENUM_BUFFER_TOO_SMALL;
    return CP_NO_ERROR;
}

/* Cell (lx,ly): CalculateScaled(count, w*h)*255/15 over its (edge-clipped) block, written only if lower. */
static void update_cell(const unsigned char *raw, int rawStride, int rawDimen, int lod,
                        unsigned char *map, int lodStride, int lx, int ly)
{
    int sub = 1 << lod, x0 = lx * sub, y0 = ly * sub, y, count = 0, v;
    int w = rawDimen - x0 < sub ? rawDimen - x0 : sub;
    int h = rawDimen - y0 < sub ? rawDimen - y0 : sub;
    for (y = y0; y < y0 + h; y++)
        count += cp_count_bits(raw + (ll)y * rawStride, x0, x0 + w);
    v = count == 0 ? 0 : w * h == 1 ? 1 : (count - 1) * 14 / (w * h - 1) + 1;
    v = v * 255 / 15;
    if (v < map[(ll)ly * lodStride + lx])
        map[(ll)ly * lodStride + lx] = (unsigned char)v;
}

unsigned cpUpdateSubSampledDataWhole(const unsigned char *rawBuffer, int rawBufferSize, int rawStride, int rawDimen, int lod,
                                     unsigned char *lodBuffer, int lodBufferSize, int lodStride)
{
    int d, x, y;
    unsigned s = check(rawBuffer, rawBufferSize, rawStride, rawDimen, lod, lodBuffer, lodBufferSize, lodStride, &d);
    if (s != CP_NO_ERROR)
        return s;
    for (y = 0; y < d; y++)
        for (x = 0; x < d; x++)
            update_cell(rawBuffer, rawStride, rawDimen, lod, lodBuffer, lodStride, x, y);
    return CP_NO_ERROR;
}

unsigned cpUpdateSubSampledDataPoint(const unsigned char *rawBuffer, int rawBufferSize, int rawStride, int rawDimen, int lod,
                                     unsigned char *lodBuffer, int lodBufferSize, int lodStride, int lodX, int lodY)
{
    int d;
    unsigned s = check(rawBuffer, rawBufferSize, rawStride, rawDimen, lod, lodBuffer, lodBufferSize, lodStride, &d);
    if (s != CP_NO_ERROR)
        return s;
    if (lodX < 0 || lodX >= d || lodY < 0 || lodY >= d)
        return CP_ENUM_INVALID_PARAMETER;
    update_cell(rawBuffer, rawStride, rawDimen, lod, lodBuffer, lodStride, lodX, lodY);
    return CP_NO_ERROR;
}

/* 4bpp (low nibble = even x) to 0..255, written only if lower. */
unsigned cpInject4bppSubSampledData(int lodDimen, const unsigned char *srcBuffer, int srcBufferLength, int srcByteOffset, int srcStride,
                                    unsigned char *dstBuffer, int dstBufferLength, int dstStride)
{
    int x, y;
    if (!srcBuffer || !dstBuffer)
        return CP_ENUM_NULL_POINTER;
    if (lodDimen < 0 || srcByteOffset < 0 || srcStride < 0 || dstStride < 0)
        return CP_ENUM_INVALID_PARAMETER;
    if (lodDimen == 0)
        return CP_NO_ERROR;
    if (srcByteOffset + (ll)(lodDimen - 1) * srcStride + (lodDimen - 1) / 2 >= srcBufferLength
        || (ll)(lodDimen - 1) * dstStride + lodDimen - 1 >= dstBufferLength)
        return CP_ENUM_BUFFER_TOO_SMALL;
    for (y = 0; y < lodDimen; y++)
    {
        const unsigned char *src = srcBuffer + srcByteOffset + (ll)y * srcStride;
        unsigned char *dst = dstBuffer + (ll)y * dstStride;
        for (x = 0; x < lodDimen; x++)
        {
            int v = ((src[x / 2] >> ((x & 1) * 4)) & 15) * 255 / 15;
            if (v < dst[x])
                dst[x] = (unsigned char)v;
        }
    }
    return CP_NO_ERROR;
}

/*
 * Non-zero when the area holds no present cubelet: cubelets are only ever removed, so the server's
 * LOD0 of such an area has nothing new and CubeManager stops the LOD0 download. 0 = fetch it.
 * The raw bits decide; the LOD2/LOD4 maps are derived from them and are not needed.
 * No buffer size is passed: rows y..y+h-1 must lie inside the raw buffer.
 */
int cpScanLOD0Area(int x, int y, int w, int h, const unsigned char *lod0data, int lod0stride,
                   const unsigned char *lod2data, int lod2stride, const unsigned char *lod4data, int lod4stride)
{
    int j;
    if (!lod0data)
        return 0;
    if (x < 0)
        w += x, x = 0;
    if (y < 0)
        h += y, y = 0;
    for (j = y; j < y + h; j++)
        if (w > 0 && cp_count_bits(lod0data + (ll)j * lod0stride, x, x + w))
            return 0;
    return 1;
}
