/* Stand-in for user32: the foreground window and the process that owns it, as the host or a test sets them. */
#include <stdint.h>

static void *foregroundWindow;
static unsigned int foregroundProcessId;

void *GetForegroundWindow(void)
{
    return foregroundWindow;
}

/* Only the foreground window is known; any other handle yields 0 (no thread, process id 0). */
unsigned int GetWindowThreadProcessId(void *hWnd, unsigned int *processId)
{
    unsigned int pid = (hWnd != 0 && hWnd == foregroundWindow) ? foregroundProcessId : 0;
    if (processId)
        *processId = pid;
    return pid != 0 ? 1 : 0;
}

/* Host hook: makes window (a non-zero handle, or 0 for none) the foreground one, owned by processId. */
void HostSetForegroundWindow(void *window, unsigned int processId)
{
    foregroundWindow = window;
    foregroundProcessId = processId;
}
