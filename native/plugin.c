/* The plugin's link probe (CubePlugin) and build stamp (DebugManager). */
#include <stdlib.h>
#include <string.h>

/* Nothing runs asynchronously here, so every handle is finished. */
int CNR_IsFinished(void *handle)
{
    return 1;
}

/* .NET frees the returned string with free(). */
char *cpGetBuildTimeStamp(void)
{
    static const char stamp[] = __DATE__ " " __TIME__;
    char *s = malloc(sizeof stamp);
    if (s)
        memcpy(s, stamp, sizeof stamp);
    return s;
}
