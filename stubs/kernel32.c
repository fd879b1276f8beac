/* Stand-in for Windows' kernel32.dll under Mono: the two imports of NativeMethods, nothing more. */
#include <stdio.h>

int IsDebuggerPresent(void)
{
    char line[256];
    int tracer = 0;
    FILE *status = fopen("/proc/self/status", "r");
    if (status == NULL) return 0;
    while (fgets(line, sizeof line, status) != NULL)
        if (sscanf(line, "TracerPid: %d", &tracer) == 1) break;
    fclose(status);
    return tracer != 0;
}

/* Cannot look into another process here: answers FALSE, so the caller skips the check. */
int CheckRemoteDebuggerPresent(void *process, int *present)
{
    (void)process;
    *present = 0;
    return 0;
}
