/* Cubelet meshes for CubletMeshManager and the visibility check for ViewData (002 CubePlugin). */
#include "native.h"

typedef long long ll;

/* Clips [*off, *off + *len) to [0, n); false when nothing is left. */
static int clip(int *off, int *len, int n)
{
    if (*off < 0)
        *len += *off, *off = 0;
    if (*len > n - *off)
        *len = n - *off;
    return *len > 0;
}

/*
 * Face-local space (the face transform, +z out of the cube, surface at z = 0): cell (row r, col c)
 * spans x = hs-(c+1)s .. hs-cs, y = rs-hs .. (r+1)s-hs, z = -s .. 0, with s = 2hs/N and
 * N = cubeSize+1 cells (GridHelper's layout). Present cubelets of the window, row by row, fill
 * 12-vertex slots b = 12i; the other slots up to vertCount get zero positions.
 * Corner k = 0..3 is (c,r), (c,r+1), (c+1,r+1), (c+1,r).
 *   b+k    top quad, z = 0, normal (0,0,1)
 *   b+4+k  upper side ring, z = 0;  b+8+k lower side ring, z = -s;
 *          ring normals point out through corner k: (1,-1,0), (1,1,0), (-1,1,0), (-1,-1,0) / sqrt 2
 * uv = ((c+dc)/N, (r+dr)/N) of the corner; colour (uv1) = (fade, 1 at z = 0, 0 at z = -s).
 * Indices (30 per cubelet, clockwise from outside): b,b+1,b+2, b,b+2,b+3, then for each side
 * k (k1 = (k+1)&3): b+4+k,b+8+k,b+8+k1, b+4+k,b+8+k1,b+4+k1.
 */
int cpBuildMesh(float *vecs, float *normals, float *uvs, float *colors, int vertCount,
                int rOffset, int cOffset, int rows, int cols, float halfCubeSize, float cubeSize,
                const unsigned char *lod0, int stride, float fade, int *numCubeletsVisible)
{
    static const int dc[4] = { 0, 0, 1, 1 }, dr[4] = { 0, 1, 1, 0 };
    static const float nx[4] = { 1, 1, -1, -1 }, ny[4] = { -1, 1, 1, -1 };
    const float r2 = 0.70710678f;
    int n = (int)(cubeSize + 0.5f) + 1, max = vertCount / 12, count = 0, r, c, k, i;
    float s = 2.0f * halfCubeSize / n;
    if (!vecs || !normals || !uvs || !colors || !lod0 || !numCubeletsVisible)
        return (int)CP_ENUM_NULL_POINTER;
    if (vertCount < 0 || n < 1)
        return (int)CP_ENUM_INVALID_PARAMETER;
    if (clip(&rOffset, &rows, n) && clip(&cOffset, &cols, n))
    {
        for (r = rOffset; r < rOffset + rows && count < max; r++)
        {
            const unsigned char *row = lod0 + (ll)r * stride;
            for (c = cOffset; c < cOffset + cols && count < max; c++)
            {
                if (!((row[c >> 3] >> (c & 7)) & 1))
                    continue;
                for (i = 0; i < 12; i++)
                {
                    int v = count * 12 + i, ring = i >> 2;
                    k = i & 3;
                    vecs[v * 3] = halfCubeSize - (c + dc[k]) * s;
                    vecs[v * 3 + 1] = (r + dr[k]) * s - halfCubeSize;
                    vecs[v * 3 + 2] = ring == 2 ? -s : 0.0f;
                    normals[v * 3] = ring ? nx[k] * r2 : 0.0f;
                    normals[v * 3 + 1] = ring ? ny[k] * r2 : 0.0f;
                    normals[v * 3 + 2] = ring ? 0.0f : 1.0f;
                    uvs[v * 2] = (float)(c + dc[k]) / n;
                    uvs[v * 2 + 1] = (float)(r + dr[k]) / n;
                    colors[v * 2] = fade;
                    colors[v * 2 + 1] = ring == 2 ? 0.0f : 1.0f;
                }
                count++;
            }
        }
    }
    for (i = count * 36; i < vertCount * 3; i++)
        vecs[i] = 0.0f;
    *numCubeletsVisible = count;
    return (int)CP_NO_ERROR;
}

/* 1 when any cubelet of the rows x cols window at (row rOffset, col cOffset) is present. */
int cpCheckCubletsVisible(int rOffset, int cOffset, int rows, int cols, float halfCubeSize, float cubeSize,
                          const unsigned char *lod0, int stride)
{
    int n = (int)(cubeSize + 0.5f) + 1, r;
    if (!lod0 || !clip(&rOffset, &rows, n) || !clip(&cOffset, &cols, n))
        return 0;
    for (r = rOffset; r < rOffset + rows; r++)
        if (cp_count_bits(lod0 + (ll)r * stride, cOffset, cOffset + cols))
            return 1;
    return 0;
}

/* LOD0 bits of a width x height area to one byte per cell: 255 present, 0 cleared. */
unsigned cpCopyLOD0ToAlpha8(const unsigned char *src, int srcByteSize, int srcX, int srcY, int width, int height, int srcStride,
                            unsigned char *dst, int dstByteSize, int dstX, int dstY, int dstStride)
{
    int x, y;
    if (!src || !dst)
        return CP_ENUM_NULL_POINTER;
    if (srcX < 0 || srcY < 0 || dstX < 0 || dstY < 0 || width < 0 || height < 0
        || (ll)srcX + width > (ll)srcStride * 8 || (ll)dstX + width > dstStride)
        return CP_ENUM_INVALID_PARAMETER;
    if (width == 0 || height == 0)
        return CP_NO_ERROR;
    if ((ll)(srcY + height - 1) * srcStride + (srcX + width - 1) / 8 >= srcByteSize
        || (ll)(dstY + height - 1) * dstStride + dstX + width - 1 >= dstByteSize)
        return CP_ENUM_BUFFER_TOO_SMALL;
    for (y = 0; y < height; y++)
    {
        const unsigned char *s = src + (ll)(srcY + y) * srcStride;
        unsigned char *d = dst + (ll)(dstY + y) * dstStride + dstX;
        for (x = 0; x < width; x++)
            d[x] = ((s[(srcX + x) >> 3] >> ((srcX + x) & 7)) & 1) ? 255 : 0;
    }
    return CP_NO_ERROR;
}
