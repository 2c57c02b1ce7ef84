/* A plain stand-in for Windows (user32, shell32, kernel32): a table of this process's windows, each
   with its owner's process id, its extended style and its window procedure, and the drop block that
   the shell hands over with WM_DROPFILES. Only the calls that Platform and its host make are here. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define GWL_WNDPROC -4
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define MAX_WINDOWS 64

typedef intptr_t (*WNDPROC)(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam);
typedef int (*WNDENUMPROC)(void *hwnd, intptr_t lParam);

typedef struct
{
    uint32_t processId;
    uint32_t threadId;
    intptr_t exStyle;
    intptr_t wndProc;
} Window;

static Window windows[MAX_WINDOWS];
static int windowCount;
static uint32_t lastError;

static intptr_t DefaultWndProc(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* A handle is the window's place in the table plus one, so no window is 0. */
static Window *WindowOf(void *hwnd)
{
    intptr_t i = (intptr_t)hwnd;
    if (i < 1 || i > windowCount)
    {
        lastError = ERROR_INVALID_WINDOW_HANDLE;
        return NULL;
    }
    return &windows[i - 1];
}

void *CreateWindowExW(uint32_t exStyle, const uint16_t *className, const uint16_t *windowName,
    uint32_t style, int x, int y, int width, int height, void *parent, void *menu, void *instance,
    void *param)
{
    if (windowCount == MAX_WINDOWS)
        return NULL;
    windows[windowCount] = (Window){ getpid(), gettid(), exStyle, (intptr_t)DefaultWndProc };
    return (void *)(intptr_t)++windowCount;
}

intptr_t SendMessageW(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    Window *window = WindowOf(hwnd);
    return window ? ((WNDPROC)window->wndProc)(hwnd, msg, wParam, lParam) : 0;
}

int EnumWindows(WNDENUMPROC callback, intptr_t lParam)
{
    for (intptr_t i = 1; i <= windowCount; i++)
        if (!callback((void *)i, lParam))
            return 0;
    return 1;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId)
{
    Window *window = WindowOf(hwnd);
    if (!window)
        return 0;
    *processId = window->processId;
    return window->threadId;
}

static intptr_t *WindowLong(void *hwnd, int index)
{
    Window *window = WindowOf(hwnd);
    if (!window)
        return NULL;
    return index == GWL_WNDPROC ? &window->wndProc : &window->exStyle;
}

intptr_t GetWindowLongPtrW(void *hwnd, int index)
{
    intptr_t *value = WindowLong(hwnd, index);
    return value ? *value : 0;
}

intptr_t SetWindowLongPtrW(void *hwnd, int index, intptr_t newLong)
{
    intptr_t *value = WindowLong(hwnd, index);
    if (!value)
        return 0;
    intptr_t old = *value;
    *value = newLong;
    return old;
}

uint32_t GetLastError(void)
{
    return lastError;
}

/* The block starts with the offset of its path list (then a point and the non-client and wide
   flags); the list holds UTF-16 paths each ended by a zero, and one more zero after the last. */
uint32_t DragQueryFileW(void *hDrop, uint32_t index, uint16_t *buffer, uint32_t size)
{
    const uint16_t *path = (const uint16_t *)((char *)hDrop + *(uint32_t *)hDrop);
    uint32_t count = 0;
    for (; *path && count != index; count++)
        while (*path++);
    if (index == 0xFFFFFFFF)
        return count;
    uint32_t length = 0;
    for (; path[length] && length + 1 < size; length++)
        buffer[length] = path[length];
    buffer[length] = 0;
    return length;
}

void DragFinish(void *hDrop)
{
    free(hDrop);
}
