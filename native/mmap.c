/* File-backed shared memory maps for MMapData (CubeData.Algorithms). */
#include <fcntl.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

static struct map { void *p; size_t n; } *maps;
static int nmaps;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Maps nSize bytes of pFile (created or extended as needed); bytes the file did not hold get landfill. */
unsigned char *_MMalloc(int nSize, const char *pFile, unsigned char landfill)
{
    struct stat st;
    struct map *m;
    unsigned char *p;
    int fd;
    if (nSize <= 0 || !pFile || (fd = open(pFile, O_RDWR | O_CREAT, 0644)) < 0)
        return NULL;
    if (fstat(fd, &st) != 0 || (st.st_size < nSize && ftruncate(fd, nSize) != 0))
    {
        close(fd);
        return NULL;
    }
    p = mmap(NULL, (size_t)nSize, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (p == MAP_FAILED)
        return NULL;
    if (st.st_size < nSize)
        memset(p + st.st_size, landfill, (size_t)(nSize - st.st_size));
    pthread_mutex_lock(&lock);
    m = realloc(maps, (nmaps + 1) * sizeof *maps);
    if (m)
    {
        maps = m;
        maps[nmaps].p = p;
        maps[nmaps++].n = (size_t)nSize;
    }
    pthread_mutex_unlock(&lock);
    return p;
}

void _MSyncAll(void)
{
    int i;
    pthread_mutex_lock(&lock);
    for (i = 0; i < nmaps; i++)
        msync(maps[i].p, maps[i].n, MS_SYNC);
    pthread_mutex_unlock(&lock);
}
