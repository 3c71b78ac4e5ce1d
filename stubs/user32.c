/* Windows 대역: user32.dll — Windows 가 아닐 때 libuser32.so 로 지어 exe 옆에 둔다 (Mono 가 user32.dll 을 이 이름으로 찾는다).
   src/Native.cs 가 부르는 함수만 있다. 마우스 자리·휠·그 자리의 창은 X11 ($DISPLAY) 에서 실제로 하고,
   나머지(단축키·DPI·앞으로 가져오기·캡처 제외)는 된다고만 답한다. 다른 나의 캡처 창은 찾지 못한다.
   짓기: gcc -shared -fPIC -o libuser32.so user32.c -lX11 -lXtst */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/extensions/XTest.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

static Display *dpy;

/* 처음 부를 때 한 번 연다 */
static Display *X(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

int SetProcessDpiAwarenessContext(intptr_t ctx) { return 1; }
int SetProcessDPIAware(void) { return 1; }
intptr_t FindWindowW(const uint16_t *cls, const uint16_t *title) { return 0; }
uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid) { *pid = 0; return 0; }
int AllowSetForegroundWindow(int pid) { return 1; }
intptr_t SendMessageA(intptr_t h, int msg, intptr_t w, void *l) { return 0; }
int RegisterHotKey(intptr_t h, int id, uint32_t mods, uint32_t vk) { return 1; }
int UnregisterHotKey(intptr_t h, int id) { return 1; }
int SetWindowDisplayAffinity(intptr_t h, uint32_t affinity) { return 1; }

int GetCursorPos(POINT *p)
{
    Window r, c;
    int rx, ry, wx, wy;
    unsigned int mask;
    if (!X() || !XQueryPointer(dpy, DefaultRootWindow(dpy), &r, &c, &rx, &ry, &wx, &wy, &mask)) return 0;
    p->x = rx; p->y = ry;
    return 1;
}

int SetCursorPos(int x, int y)
{
    if (!X()) return 0;
    XWarpPointer(dpy, None, DefaultRootWindow(dpy), 0, 0, 0, 0, x, y);
    XFlush(dpy);
    return 1;
}

/* 휠만: 120 마다 한 번 누른다 (위 = 단추 4, 아래 = 단추 5). 30 같은 잔 돌림은 한 칸이 찰 때까지 모은다. */
static int wheel_rest;

static void click(unsigned int button)
{
    XTestFakeButtonEvent(dpy, button, True, CurrentTime);
    XTestFakeButtonEvent(dpy, button, False, CurrentTime);
}

void mouse_event(uint32_t flags, int dx, int dy, int data, uintptr_t extra)
{
    if (!(flags & 0x0800) || !X()) return;   /* MOUSEEVENTF_WHEEL */
    wheel_rest += data;
    for (; wheel_rest >= 120; wheel_rest -= 120) click(4);
    for (; wheel_rest <= -120; wheel_rest += 120) click(5);
    XFlush(dpy);
}

/* 그 자리를 품은 가장 안쪽 창 */
intptr_t WindowFromPoint(POINT p)
{
    Window w, child;
    int cx, cy;
    if (!X()) return 0;
    Window root = DefaultRootWindow(dpy);
    for (w = root; XTranslateCoordinates(dpy, root, w, p.x, p.y, &cx, &cy, &child) && child != None; w = child) ;
    return (intptr_t)w;
}

/* WM_CLASS 의 종류 이름. 그 창에 없으면 위로 올라가며 찾는다. */
int GetClassNameW(intptr_t h, uint16_t *name, int max)
{
    Window w = (Window)h, root, parent, *kids;
    unsigned int n;
    XClassHint hint;
    int len = 0;
    if (!X() || max <= 0) return 0;
    while (w) {
        if (XGetClassHint(dpy, w, &hint)) {
            for (const char *s = hint.res_class; s && *s && len < max - 1; s++) name[len++] = (unsigned char)*s;
            XFree(hint.res_name); XFree(hint.res_class);
            break;
        }
        if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) break;
        if (kids) XFree(kids);
        w = (w == root) ? 0 : parent;
    }
    name[len] = 0;
    return len;
}

/* 창의 테두리를 화면 좌표로 */
int GetWindowRect(intptr_t h, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!X() || !XGetWindowAttributes(dpy, (Window)h, &a)) return 0;
    XTranslateCoordinates(dpy, (Window)h, a.root, 0, 0, &x, &y, &child);
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}
