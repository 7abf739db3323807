/* Shared by the native plugin's files: status codes and the LOD0 bit counter. */
#ifndef NATIVE_H
#define NATIVE_H

#define CP_NO_ERROR 0u
#define CP_ENUM_NULL_POINTER 1u
#define CP_ENUM_BUFFER_TOO_SMALL 2u
#define CP_ENUM_INVALID_PARAMETER 3u

/* Set bits x0..x1-1 of a LOD0 row (bit x&7 of byte x/8). */
static inline int cp_count_bits(const unsigned char *row, int x0, int x1)
{
    int n = 0;
    while (x0 < x1)
    {
        int b = x0 >> 3, hi = x1 - (b << 3);
        unsigned m = (hi >= 8 ? 0xffu : (1u << hi) - 1) & ~((1u << (x0 & 7)) - 1);
        n += __builtin_popcount(row[b] & m);
        x0 = (b + 1) << 3;
    }
    return n;
}

#endif
