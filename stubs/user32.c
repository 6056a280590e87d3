/* Stand-in for Windows' user32.dll, which this machine lacks: the window-message calls that
   ECommStoreHelperCS.WaitWithMsgPump makes. This machine has no window-message queue, so no
   message is ever found, and the wait reports the task's handle as signalled (0), which sends
   WaitWithMsgPump on to its own wait for the task. */
#include <stdint.h>

int PeekMessageW(void *msg, void *hwnd, int msgMin, int msgMax, int remove)
{
    return 0;
}

int TranslateMessage(void *msg)
{
    return 0;
}

intptr_t DispatchMessageW(void *msg)
{
    return 0;
}

int MsgWaitForMultipleObjectsEx(int count, void **handles, int milliseconds, int waitMask, int flags)
{
    return 0;
}

void PostQuitMessage(int exitCode)
{
}
