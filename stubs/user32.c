/* Stand-in for Windows' user32.dll, built into libuser32.so, with the calls TreeViewXP makes.
   GetUpdateRect reports no update area, so TreeViewXP paints through TreeView's own path under
   Mono; BeginPaint, EndPaint and GetWindowRect are plain stand-ins. */
#include <stddef.h>
#include <string.h>

struct rect {
    int left, top, right, bottom;
};

struct paintstruct {
    void *hdc;
    int erase;
    struct rect paint;
    int restore, inc_update, reserved[8];
};

int GetUpdateRect(void *window, struct rect *rect, int erase)
{
    (void)window;
    (void)erase;
    if (rect != NULL)
        memset(rect, 0, sizeof *rect);
    return 0;
}

int GetWindowRect(void *window, struct rect *rect)
{
    (void)window;
    if (rect != NULL)
        memset(rect, 0, sizeof *rect);
    return 0;
}

void *BeginPaint(void *window, struct paintstruct *paint)
{
    (void)window;
    if (paint != NULL)
        memset(paint, 0, sizeof *paint);
    return NULL;
}

int EndPaint(void *window, struct paintstruct *paint)
{
    (void)window;
    (void)paint;
    return 1;
}
