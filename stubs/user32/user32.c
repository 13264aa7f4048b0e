/*
 * Stand-in for the Windows user32.dll input and cursor calls that the Host's InputInjector and
 * CursorWatcher make (SendInput, GetCursorInfo, LoadCursorW); user32 does not exist here.
 * Built with gcc into libuser32.so beside StageLink.Server.exe, the file Mono loads for
 * DllImport("user32.dll") off Windows.
 *
 * SendInput writes each event as one line to the file named by STAGELINK_INPUT_LOG (nothing
 * without it) and moves the stand-in's own pointer: absolute moves map 0..65535 onto the X
 * display's screen, as Windows maps them onto the primary monitor. GetCursorInfo reports that
 * pointer, showing the arrow. LoadCursorW hands out one handle per standard cursor id.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; void *extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; void *extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { uint32_t cbSize, flags; void *cursor; int32_t x, y; } CURSORINFO;

#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define MOUSEEVENTF_MOVE 0x0001
#define MOUSEEVENTF_ABSOLUTE 0x8000
#define CURSOR_SHOWING 0x00000001
#define IDC_ARROW 32512

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int32_t pointer_x, pointer_y;
static int screen_w = -1, screen_h = -1;

/* The size of the X screen (libX11 opened at run time), or 0 x 0 without a display. */
static void screen_size(void)
{
    if (screen_w >= 0) return;
    screen_w = screen_h = 0;
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    if (!x11) return;
    void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    int (*default_screen)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
    int (*width)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayWidth");
    int (*height)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayHeight");
    int (*close_display)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    void *display = open_display && default_screen && width && height && close_display ? open_display(NULL) : NULL;
    if (!display) return;
    int screen = default_screen(display);
    screen_w = width(display, screen);
    screen_h = height(display, screen);
    close_display(display);
}

static int32_t clamp(int32_t v, int32_t max) { return v < 0 ? 0 : v > max ? max : v; }

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    pthread_mutex_lock(&lock);
    const char *path = getenv("STAGELINK_INPUT_LOG");
    FILE *log = path ? fopen(path, "a") : NULL;
    for (uint32_t i = 0; i < count; i++) {
        INPUT *in = &inputs[i];
        if (in->type == INPUT_MOUSE) {
            MOUSEINPUT *m = &in->u.mi;
            if (m->flags & MOUSEEVENTF_MOVE) {
                screen_size();
                if (m->flags & MOUSEEVENTF_ABSOLUTE) {
                    pointer_x = (int32_t)((int64_t)m->dx * screen_w / 65536);
                    pointer_y = (int32_t)((int64_t)m->dy * screen_h / 65536);
                } else {
                    pointer_x += m->dx;
                    pointer_y += m->dy;
                }
                pointer_x = clamp(pointer_x, screen_w > 0 ? screen_w - 1 : 0);
                pointer_y = clamp(pointer_y, screen_h > 0 ? screen_h - 1 : 0);
            }
            if (log) fprintf(log, "mouse flags=0x%04x dx=%d dy=%d data=%d x=%d y=%d\n",
                             m->flags, m->dx, m->dy, (int32_t)m->mouseData, pointer_x, pointer_y);
        } else if (in->type == INPUT_KEYBOARD) {
            KEYBDINPUT *k = &in->u.ki;
            if (log) fprintf(log, "key vk=0x%02x scan=0x%04x flags=0x%x\n", k->vk, k->scan, k->flags);
        }
    }
    if (log) fclose(log);
    pthread_mutex_unlock(&lock);
    return count;
}

/* Standard cursors only (no module handle): the handle is the cursor id itself. */
void *LoadCursorW(void *instance, uintptr_t id)
{
    return instance ? NULL : (void *)id;
}

int GetCursorInfo(CURSORINFO *info)
{
    if (!info || info->cbSize != sizeof(CURSORINFO)) return 0;
    pthread_mutex_lock(&lock);
    info->flags = CURSOR_SHOWING;
    info->cursor = (void *)(uintptr_t)IDC_ARROW;
    info->x = pointer_x;
    info->y = pointer_y;
    pthread_mutex_unlock(&lock);
    return 1;
}
