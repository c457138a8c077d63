/*
 * Stand-in for Windows' user32.dll (the host's window manager), which Mono does not have.
 * Built by stubs/Stubs.csproj into libuser32.so, which Mono finds beside Player.exe.
 * Only the entry points that Player declares: no screen saver is active or running,
 * there is no screen-saver desktop, and every call answers a plain success value.
 */
#include <stddef.h>

typedef int BOOL;
typedef void *HANDLE;
typedef BOOL (*ENUMPROC)(HANDLE hWnd, HANDLE lParam);

HANDLE GetForegroundWindow(void)
{
    return NULL;
}

BOOL SetForegroundWindow(HANDLE hWnd)
{
    return 1;
}

/* SPI_GETSCREENSAVEACTIVE and SPI_GETSCREENSAVERRUNNING: no screen saver. */
BOOL SystemParametersInfo(unsigned int uAction, unsigned int uParam, int *pvParam, unsigned int fWinIni)
{
    if (pvParam != NULL)
        *pvParam = 0;
    return 1;
}

int PostMessage(HANDLE hWnd, int msg, int wParam, int lParam)
{
    return 1;
}

HANDLE OpenDesktop(const char *name, int flags, BOOL inherit, unsigned int access)
{
    return NULL;
}

BOOL CloseDesktop(HANDLE hDesktop)
{
    return 1;
}

BOOL EnumDesktopWindows(HANDLE hDesktop, ENUMPROC callback, HANDLE lParam)
{
    return 1;
}

BOOL IsWindowVisible(HANDLE hWnd)
{
    return 0;
}

int SendMessage(int hWnd, int msg, int wParam, int lParam)
{
    return 0;
}
