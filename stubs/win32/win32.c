/* Stand-in for the Windows API (kernel32, user32) that RfsShllDrive calls, for running under Mono.
 * The build compiles it with gcc into libwin32.so; win32.dll.config maps the Windows DLL names to it.
 * Windows under the cursor and the right mouse button are whatever the Explorer stand-in set through
 * StandInSetInput. A window handle here is the id of the process that owns it. */
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(int ctrlType);
static HandlerRoutine handler;
static int ctrlPipe[2] = { -1, -1 };
static char cursorClass[256];
static int rightButtonDown, rightButtonToggled;

static void OnSignal(int sig)
{
    char ctrlType = sig == SIGINT ? 0 /* CTRL_C_EVENT */ : 2 /* CTRL_CLOSE_EVENT */;
    write(ctrlPipe[1], &ctrlType, 1);
}

/* The routine runs on this thread, as Windows runs it on a thread of its own. */
static void *DispatchCtrl(void *unused)
{
    char ctrlType;
    while (read(ctrlPipe[0], &ctrlType, 1) == 1)
        if (!handler || !handler(ctrlType))
            _exit(128 + SIGINT);
    return unused;
}

int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    pthread_t thread;
    handler = add ? routine : NULL;
    if (ctrlPipe[0] < 0) {
        if (pipe(ctrlPipe) != 0 || pthread_create(&thread, NULL, DispatchCtrl, NULL) != 0)
            return 0;
        signal(SIGINT, OnSignal);
        signal(SIGTERM, OnSignal);
    }
    return 1;
}

void StandInSetInput(const char *windowClass, int rightDown)
{
    strncpy(cursorClass, windowClass ? windowClass : "", sizeof cursorClass - 1);
    if (rightDown && !rightButtonDown)
        rightButtonToggled ^= 1;
    rightButtonDown = rightDown;
}

void *GetConsoleWindow(void) { return NULL; }
int ShowWindow(void *hwnd, int cmdShow) { return 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void *GetThreadDesktop(uint32_t threadId) { return (void *)1; }

int GetUserObjectInformation(void *obj, int index, char *info, int length, int *needed)
{
    static const char name[] = "Default";
    *needed = sizeof name;
    if (index != 2 /* UOI_NAME */ || !info || length < (int)sizeof name)
        return 0;
    memcpy(info, name, sizeof name);
    return 1;
}

int IsWindowVisible(intptr_t hwnd) { return hwnd != 0 && hwnd == getpid(); }

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *processId)
{
    *processId = (uint32_t)hwnd;
    return hwnd ? (uint32_t)hwnd : 0;
}

typedef struct { int32_t x, y; } POINT;
int GetCursorPos(POINT *point) { point->x = point->y = 0; return 1; }
intptr_t WindowFromPoint(POINT point) { return cursorClass[0] ? getpid() : 0; }

int GetClassName(intptr_t hwnd, char *className, int maxCount)
{
    if (!hwnd || hwnd != WindowFromPoint((POINT){ 0, 0 }) || maxCount < 1)
        return 0;
    strncpy(className, cursorClass, maxCount - 1);
    className[maxCount - 1] = 0;
    return (int)strlen(className);
}

short GetKeyState(int key) { return key == 2 /* VK_RBUTTON */ ? (short)((rightButtonDown ? 0x8000 : 0) | rightButtonToggled) : 0; }
short GetAsyncKeyState(int key) { return key == 2 && rightButtonDown ? (short)0x8000 : 0; }

/* No short names here: the long name is the path itself. */
int GetLongPathName(const char *shortPath, char *longPath, int size)
{
    int length = (int)strlen(shortPath);
    if (length >= size)
        return length + 1;
    memcpy(longPath, shortPath, length + 1);
    return length;
}

/* A workstation: only wProductType (VER_NT_WORKSTATION = 1) is filled. */
typedef struct { uint32_t size, major, minor, build, platform; uint16_t csdVersion[128]; uint16_t servicePackMajor, servicePackMinor, suiteMask; uint8_t productType, reserved; } OSVERSIONINFOEX;
int GetVersionEx(OSVERSIONINFOEX *info) { info->productType = 1; return 1; }

/* The connector library is a managed assembly that CreateObject finds; this only checks it is there. */
void *LoadLibrary(const char *fileName)
{
    static char module;
    char path[4096];
    strncpy(path, fileName, sizeof path - 1);
    path[sizeof path - 1] = 0;
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    return access(path, F_OK) == 0 ? &module : NULL;
}
