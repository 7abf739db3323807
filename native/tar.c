/* _TarDisUnpack for AssetManager: unpacks a .tar.gz (ustar, GNU long names, pax paths) into a folder. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <zlib.h>

#define NAME_MAX_LEN 4096

/* Creates every directory named in path up to its last '/'. */
static int make_dirs(char *path)
{
    char *p;
    for (p = path + 1; *p; p++)
    {
        if (*p != '/')
            continue;
        *p = 0;
        if (mkdir(path, 0755) != 0 && errno != EEXIST)
            return *p = '/', -1;
        *p = '/';
    }
    return 0;
}

static long long octal(const unsigned char *f, int n)
{
    long long v = 0;
    for (; n > 0 && *f == ' '; f++, n--)
        ;
    for (; n > 0 && *f >= '0' && *f <= '7'; f++, n--)
        v = v * 8 + (*f - '0');
    return v;
}

/* Reads an entry's data (padded to 512) into dst when given, else into a file when out, else drops it. */
static int take_data(gzFile gz, long long size, char *dst, FILE *out)
{
    unsigned char block[512];
    long long done;
    for (done = 0; done < size; done += 512)
    {
        size_t n = size - done < 512 ? (size_t)(size - done) : 512;
        if (gzread(gz, block, 512) != 512)
            return -1;
        if (dst)
            memcpy(dst + done, block, n);
        if (out && fwrite(block, 1, n, out) != n)
            return -1;
    }
    return 0;
}

int _TarDisUnpack(const char *pInput, const char *pOutputRoot)
{
    unsigned char h[512];
    char name[NAME_MAX_LEN], path[2 * NAME_MAX_LEN + 2], *data;
    int haveName = 0, rc = 1;
    gzFile gz;
    if (!pInput || !pOutputRoot || strlen(pOutputRoot) > NAME_MAX_LEN || !(gz = gzopen(pInput, "rb")))
        return 1;
    snprintf(path, sizeof path, "%s/", pOutputRoot);
    if (make_dirs(path) != 0)
        goto done;
    for (;;)
    {
        long long size;
        char type;
        if (gzread(gz, h, 512) != 512)
            goto done;
        if (h[0] == 0)
            break;
        if (memcmp(h + 257, "ustar", 5) != 0)
            goto done;
        size = octal(h + 124, 12);
        type = (char)h[156];
        if (type == 'L' || type == 'x')
        {
            char *p, *end;
            if (size >= NAME_MAX_LEN * 4 || !(data = malloc((size_t)size + 1)))
                goto done;
            if (take_data(gz, size, data, NULL) != 0)
            {
                free(data);
                goto done;
            }
            data[size] = 0;
            if (type == 'L')
                snprintf(name, sizeof name, "%s", data), haveName = 1;
            for (p = data, end = data + size; type == 'x' && p < end;)
            {
                char *key;
                long len = strtol(p, &key, 10);
                if (len <= 0 || p + len > end)
                    break;
                if (strncmp(key, " path=", 6) == 0)
                    snprintf(name, sizeof name, "%.*s", (int)(p + len - 1 - key - 6), key + 6), haveName = 1;
                p += len;
            }
            free(data);
            continue;
        }
        if (!haveName)
        {
            if (memcmp(h + 257, "ustar\0", 6) == 0 && h[345])
                snprintf(name, sizeof name, "%.155s/%.100s", (char *)h + 345, (char *)h);
            else
                snprintf(name, sizeof name, "%.100s", (char *)h);
        }
        haveName = 0;
        snprintf(path, sizeof path, "%s/%s%s", pOutputRoot, name, type == '5' ? "/" : "");
        if (make_dirs(path) != 0)
            goto done;
        if (type == '0' || type == 0)
        {
            FILE *out = fopen(path, "wb");
            int bad = !out || take_data(gz, size, NULL, out) != 0;
            if ((out && fclose(out) != 0) || bad)
                goto done;
        }
        else if (take_data(gz, size, NULL, NULL) != 0)
            goto done;
    }
    rc = 0;
done:
    gzclose(gz);
    return rc;
}
