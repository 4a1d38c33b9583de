/* Stand-in for the Windows API (user32.dll, gdi32.dll, dwmapi.dll) over X11: Xlib, XTest, XFixes.
   Only the functions Mivozo calls. Built into libuser32.so; libgdi32.so and libdwmapi.so are empty
   libraries that depend on it, so all three names share one X connection and one set of handles.
   A window handle is an X window id as Mono gives it (Control.Handle: the client window inside the
   control's whole window); a top-level window is the ICCCM client (the window holding WM_STATE
   under a window manager, else the child of the root). GDI handles point to the structs below. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))
typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

static Display *d, *hd;   /* hd: the hotkeys' connection (below) */
static Window root;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler prev;

/* Errors on our connections (a window gone meanwhile) fail the call instead of ending the process. */
static int onerr(Display *x, XErrorEvent *e) { return x == d || x == hd ? 0 : prev ? prev(x, e) : 0; }

static Display *X(void)
{
    pthread_mutex_lock(&mu);
    if (!d) {
        XInitThreads();
        if ((d = XOpenDisplay(NULL))) { root = DefaultRootWindow(d); prev = XSetErrorHandler(onerr); }
    }
    pthread_mutex_unlock(&mu);
    return d;
}

/* ── GDI: a DC is the screen or a memory DC holding one bitmap ───────────────────────────── */
typedef struct { int w, h; uint32_t *px; } Bmp;
typedef struct { int screen; Bmp *sel; } Dc;
static uint32_t stockpx;
static Bmp stock = { 1, 1, &stockpx };   /* the 1x1 bitmap a new memory DC starts with */

API void *GetDC(Window w) { if (w) return NULL; Dc *c = calloc(1, sizeof *c); c->screen = 1; return c; }
API int ReleaseDC(Window w, Dc *c) { free(c); return 1; }
API void *CreateCompatibleDC(Dc *c) { Dc *m = calloc(1, sizeof *m); m->sel = &stock; return m; }
API BOOL DeleteDC(Dc *c) { free(c); return 1; }
API void *CreateCompatibleBitmap(Dc *c, int w, int h)
{
    if (w <= 0 || h <= 0) return NULL;
    Bmp *b = malloc(sizeof *b);
    b->w = w; b->h = h; b->px = calloc((size_t)w * h, 4);
    return b;
}
API void *SelectObject(Dc *c, Bmp *b) { Bmp *old = c->sel; c->sel = b; return old; }
API BOOL DeleteObject(Bmp *b) { if (b && b != &stock) { free(b->px); free(b); } return b != NULL; }

static int chan(unsigned long p, unsigned long m)
{
    if (!m) return 0;
    int s = 0; while (!(m & 1)) { m >>= 1; s++; }
    return (int)(((p >> s) & m) * 255 / m);
}

/* Copies the screen (the root window) into the destination's bitmap; off-screen parts stay black. */
API BOOL BitBlt(Dc *dst, int x, int y, int w, int h, Dc *src, int sx, int sy, int rop)
{
    if (!dst || !dst->sel || !src || !src->screen || !X()) return 0;
    Bmp *b = dst->sel;
    int W = DisplayWidth(d, DefaultScreen(d)), H = DisplayHeight(d, DefaultScreen(d));
    int x0 = sx > 0 ? sx : 0, y0 = sy > 0 ? sy : 0;
    int x1 = sx + w < W ? sx + w : W, y1 = sy + h < H ? sy + h : H;
    if (x1 - x0 < w || y1 - y0 < h)
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
                if (y + r >= 0 && y + r < b->h && x + c >= 0 && x + c < b->w) b->px[(size_t)(y + r) * b->w + x + c] = 0;
    if (x1 <= x0 || y1 <= y0) return 1;
    XImage *im = XGetImage(d, root, x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
    if (!im) return 0;
    int fast = im->bits_per_pixel == 32 && im->red_mask == 0xff0000 && im->green_mask == 0xff00
               && im->blue_mask == 0xff && im->byte_order == LSBFirst;
    for (int r = 0; r < y1 - y0; r++) {
        int ty = y + y0 - sy + r;
        if (ty < 0 || ty >= b->h) continue;
        uint32_t *row = (uint32_t *)(im->data + (size_t)r * im->bytes_per_line);
        for (int c = 0; c < x1 - x0; c++) {
            int tx = x + x0 - sx + c;
            if (tx < 0 || tx >= b->w) continue;
            unsigned long p = fast ? row[c] : XGetPixel(im, c, r);
            b->px[(size_t)ty * b->w + tx] = fast ? (uint32_t)p & 0xffffff
                : (uint32_t)(chan(p, im->red_mask) << 16 | chan(p, im->green_mask) << 8 | chan(p, im->blue_mask));
        }
    }
    XDestroyImage(im);
    return 1;
}

typedef struct { int32_t biSize, biWidth, biHeight; int16_t biPlanes, biBitCount; int32_t biCompression, biSizeImage, xppm, yppm, clrUsed, clrImportant; } BITMAPINFOHEADER;

/* 32-bit BGRA rows; biHeight < 0 asks for top-down order, else bottom-up as in a DIB. */
API int GetDIBits(Dc *c, Bmp *b, unsigned start, unsigned lines, uint32_t *bits, BITMAPINFOHEADER *bi, unsigned usage)
{
    if (!b || !bi) return 0;
    if (!bits) {
        bi->biWidth = b->w; bi->biHeight = b->h; bi->biPlanes = 1; bi->biBitCount = 32;
        bi->biCompression = 0; bi->biSizeImage = b->w * b->h * 4;
        return 1;
    }
    if (bi->biBitCount != 32 || bi->biWidth != b->w) return 0;
    int topdown = bi->biHeight < 0, n = 0;
    for (unsigned i = 0; i < lines && start + i < (unsigned)b->h; i++, n++) {
        int row = topdown ? (int)(start + i) : b->h - 1 - (int)(start + i);
        memcpy(bits + (size_t)i * b->w, b->px + (size_t)row * b->w, (size_t)b->w * 4);
    }
    return n;
}

/* ── cursor ─────────────────────────────────────────────────────────────────────────────── */
typedef struct { int cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;
typedef struct { BOOL fIcon; int xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;
static XFixesCursorImage *cur;   /* the last cursor image read; &cur is the one cursor handle */

API BOOL GetCursorInfo(CURSORINFO *ci)
{
    int ev, er;
    if (!ci || !X() || !XFixesQueryExtension(d, &ev, &er)) return 0;
    XFixesCursorImage *im = XFixesGetCursorImage(d);
    if (!im) return 0;
    pthread_mutex_lock(&mu);
    if (cur) XFree(cur);
    cur = im;
    ci->flags = im->width > 0 ? 1 : 0;   /* CURSOR_SHOWING */
    ci->hCursor = &cur;
    ci->pt.x = im->x; ci->pt.y = im->y;
    pthread_mutex_unlock(&mu);
    return 1;
}

/* The caller owns the returned bitmaps; there are none here, only the hotspot. */
API BOOL GetIconInfo(void *h, ICONINFO *ii)
{
    if (h != &cur || !ii) return 0;
    pthread_mutex_lock(&mu);
    ii->fIcon = 0; ii->xHotspot = cur ? cur->xhot : 0; ii->yHotspot = cur ? cur->yhot : 0;
    ii->hbmMask = ii->hbmColor = NULL;
    pthread_mutex_unlock(&mu);
    return 1;
}

/* Blends the cursor image (premultiplied ARGB) into the DC's bitmap with its top-left at x, y. */
API BOOL DrawIconEx(Dc *c, int x, int y, void *h, int cx, int cy, int step, void *brush, int flags)
{
    if (h != &cur || !c || !c->sel) return 0;
    Bmp *b = c->sel;
    pthread_mutex_lock(&mu);
    for (int r = 0; cur && r < cur->height; r++)
        for (int k = 0; k < cur->width; k++) {
            int tx = x + k, ty = y + r;
            if (tx < 0 || ty < 0 || tx >= b->w || ty >= b->h) continue;
            uint32_t s = (uint32_t)cur->pixels[r * cur->width + k], a = s >> 24, *p = &b->px[(size_t)ty * b->w + tx], o = 0;
            for (int sh = 0; sh < 24; sh += 8)
                o |= ((s >> sh & 255) + (*p >> sh & 255) * (255 - a) / 255) << sh;
            *p = o;
        }
    pthread_mutex_unlock(&mu);
    return 1;
}

API BOOL GetCursorPos(POINT *p)
{
    Window r, ch; int wx, wy; unsigned m;
    return p && X() && XQueryPointer(d, root, &r, &ch, &p->x, &p->y, &wx, &wy, &m);
}

API BOOL SetCursorPos(int x, int y)
{
    if (!X()) return 0;
    XWarpPointer(d, None, root, 0, 0, 0, 0, x, y);
    XSync(d, False);
    return 1;
}

/* ── synthetic input: buttons and the wheel through XTest (one X click per 120 wheel units) ── */
static void mouse(unsigned flags, int data)
{
    static const struct { unsigned f; int button, down; } m[] = {
        { 0x2, 1, 1 }, { 0x4, 1, 0 }, { 0x8, 3, 1 }, { 0x10, 3, 0 }, { 0x20, 2, 1 }, { 0x40, 2, 0 } };
    if (!X()) return;
    for (unsigned i = 0; i < sizeof m / sizeof *m; i++)
        if (flags & m[i].f) XTestFakeButtonEvent(d, m[i].button, m[i].down, CurrentTime);
    if (flags & 0x800)   /* MOUSEEVENTF_WHEEL: positive is away from the user (up, X button 4) */
        for (int n = abs(data) / 120; n > 0; n--) {
            XTestFakeButtonEvent(d, data < 0 ? 5 : 4, True, CurrentTime);
            XTestFakeButtonEvent(d, data < 0 ? 5 : 4, False, CurrentTime);
        }
    XSync(d, False);
}

typedef struct { int dx, dy, mouseData, dwFlags, time; void *extra; } MOUSEINPUT;
typedef struct { int type; MOUSEINPUT mi; } INPUT;   /* type 0: INPUT_MOUSE */
API unsigned SendInput(unsigned n, const char *inputs, int size)
{
    for (unsigned i = 0; i < n; i++) {
        const INPUT *in = (const INPUT *)(inputs + (size_t)i * size);
        if (in->type == 0) mouse((unsigned)in->mi.dwFlags, in->mi.mouseData);
    }
    return n;
}
API void mouse_event(unsigned flags, int dx, int dy, unsigned data, void *extra) { mouse(flags, (int)data); }

/* ── screen and monitors ──────────────────────────────────────────────────────────────── */
API int GetSystemMetrics(int n)
{
    if (!X()) return 0;
    switch (n) {
    case 0: case 78: return DisplayWidth(d, DefaultScreen(d));    /* SM_CXSCREEN, SM_CXVIRTUALSCREEN */
    case 1: case 79: return DisplayHeight(d, DefaultScreen(d));   /* SM_CYSCREEN, SM_CYVIRTUALSCREEN */
    default: return 0;                                            /* SM_X/YVIRTUALSCREEN: the root's origin */
    }
}

/* The root window is the one monitor; its handle is the X screen number + 1. */
typedef BOOL (*MonitorEnumProc)(void *hmon, void *hdc, RECT *r, intptr_t data);
API BOOL EnumDisplayMonitors(void *hdc, RECT *clip, MonitorEnumProc cb, intptr_t data)
{
    if (!X() || !cb) return 0;
    RECT r = { 0, 0, DisplayWidth(d, DefaultScreen(d)), DisplayHeight(d, DefaultScreen(d)) };
    cb((void *)(intptr_t)(DefaultScreen(d) + 1), hdc, &r, data);
    return 1;
}

/* ── windows ───────────────────────────────────────────────────────────────────────────── */
static Window parent(Window w)
{
    Window r, p = 0, *ch = NULL; unsigned n;
    if (!XQueryTree(d, w, &r, &p, &ch, &n)) return 0;
    if (ch) XFree(ch);
    return p;
}

static Window top(Window w)   /* the ancestor just below the root */
{
    Window p;
    while (w && w != root && (p = parent(w)) != root) w = p;
    return w;
}

static long wmstate(Window w)   /* ICCCM WM_STATE: 1 normal, 3 iconic; -1 when the window has none */
{
    Atom t; int f; unsigned long n, left; unsigned char *v = NULL; long s = -1;
    if (XGetWindowProperty(d, w, XInternAtom(d, "WM_STATE", False), 0, 1, False, AnyPropertyType,
                           &t, &f, &n, &left, &v) == Success && v && n && f == 32) s = *(long *)v;
    if (v) XFree(v);
    return s;
}

static Window app(Window w)   /* the top-level window w belongs to, as EnumWindows lists it */
{
    for (Window a = w; a && a != root; a = parent(a))
        if (wmstate(a) >= 0) return a;
    return top(w);
}

static Window client(Window t, int depth)   /* under a root child: the window holding WM_STATE */
{
    Window r, p, *ch = NULL, found = 0; unsigned n = 0;
    if (wmstate(t) >= 0) return t;
    if (depth && XQueryTree(d, t, &r, &p, &ch, &n))
        for (unsigned i = 0; i < n && !found; i++) found = client(ch[i], depth - 1);
    if (ch) XFree(ch);
    return found;
}

typedef BOOL (*WndEnumProc)(Window w, intptr_t data);
/* Top-level windows, front to back (X lists the root's children bottom to top). */
API BOOL EnumWindows(WndEnumProc cb, intptr_t data)
{
    Window r, p, *ch = NULL; unsigned n = 0;
    if (!X() || !XQueryTree(d, root, &r, &p, &ch, &n)) return 0;
    Window *list = malloc((n + 1) * sizeof *list);
    for (unsigned i = 0; i < n; i++) { Window c = client(ch[n - 1 - i], 2); list[i] = c ? c : ch[n - 1 - i]; }
    if (ch) XFree(ch);
    for (unsigned i = 0; i < n && cb(list[i], data); i++) ;
    free(list);
    return 1;
}

API Window GetAncestor(Window w, unsigned flags)   /* GA_PARENT 1, GA_ROOT 2, GA_ROOTOWNER 3 */
{
    if (!w || !X()) return 0;
    return flags == 1 ? parent(w) : app(w);
}

/* The focused top-level window; with the focus following the pointer (X's default without a
   window manager), the one under the pointer. */
API Window GetForegroundWindow(void)
{
    Window f, r, c = 0, k; int rev, x, y; unsigned m;
    if (!X() || !XGetInputFocus(d, &f, &rev) || f == None) return 0;
    if (f == PointerRoot || f == root) {
        if (!XQueryPointer(d, root, &r, &c, &x, &y, &x, &y, &m) || !c) return 0;
        f = (k = client(c, 2)) ? k : c;
    }
    return app(f);
}

/* Raises the window's top-level and gives it the keyboard focus; once it is gone the focus
   follows the pointer again. */
API BOOL SetForegroundWindow(Window w)
{
    Window t;
    if (!w || !X() || !(t = app(w))) return 0;
    XRaiseWindow(d, top(t));   /* under a window manager, its frame */
    XSetInputFocus(d, t, RevertToPointerRoot, CurrentTime);
    XSync(d, False);
    return 1;
}

API BOOL IsWindowVisible(Window w)
{
    XWindowAttributes a;
    return w && X() && XGetWindowAttributes(d, w, &a) && (a.map_state == IsViewable || wmstate(app(w)) == 3);
}

API BOOL IsIconic(Window w) { return w && X() && wmstate(app(w)) == 3; }

/* A top-level window's rectangle is its outermost frame; a control's (Mono's client window) is
   its whole window around it. */
API BOOL GetWindowRect(Window w, RECT *r)
{
    XWindowAttributes a; Window c; int x, y;
    if (!w || !r || !X()) return 0;
    Window p = parent(w), t = app(w);
    if (!p) return 0;
    w = w == t || p == t ? top(w) : p;
    if (!XGetWindowAttributes(d, w, &a) || !XTranslateCoordinates(d, w, root, 0, 0, &x, &y, &c)) return 0;
    r->left = x - a.border_width; r->top = y - a.border_width;
    r->right = r->left + a.width + 2 * a.border_width; r->bottom = r->top + a.height + 2 * a.border_width;
    return 1;
}

/* ── accepted, with nothing to do here ─────────────────────────────────────────────────── */
API BOOL SetProcessDpiAwarenessContext(void *ctx) { return 1; }                   /* X pixels are physical */
API BOOL SetWindowDisplayAffinity(Window w, unsigned affinity) { return 1; }       /* X has no per-window capture exclusion */

/* ── hotkeys: passive grabs of the key combination on the root window, on a connection of their
   own; its listener thread posts WM_HOTKEY to the registering window the way Mono's X11 driver
   takes a posted message (a ClientMessage of type _SWF_PostMessageAtom, data {hwnd, msg, wParam,
   lParam}). ─────────────────────────────────────────────────────────────────────────────── */
typedef struct { Window w; int id; unsigned mod, vk, mask, down; KeyCode key; } Hotkey;
static Hotkey hks[64];
static int nhk, grabfailed;
static pthread_mutex_t hmu = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler before;

static int ongrab(Display *x, XErrorEvent *e)
{
    if (x != hd) return before ? before(x, e) : 0;
    grabfailed = 1;   /* BadAccess: another client holds the combination */
    return 0;
}

/* Grabs (or ungrabs) the key with the modifiers, also with Caps Lock and Num Lock on; FALSE when
   another client holds it, and then nothing stays grabbed. */
static BOOL grab(KeyCode key, unsigned mask, int on)
{
    XModifierKeymap *mm = XGetModifierMapping(hd);
    KeyCode nl = XKeysymToKeycode(hd, XK_Num_Lock);
    unsigned num = 0;
    for (int i = 0; nl && i < 8 * mm->max_keypermod; i++)
        if (mm->modifiermap[i] == nl) num = 1u << (i / mm->max_keypermod);
    XFreeModifiermap(mm);
    unsigned extra[] = { 0, LockMask, num, LockMask | num };
    XSync(hd, False);
    grabfailed = 0;
    before = XSetErrorHandler(ongrab);
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(hd, key, mask | extra[i], DefaultRootWindow(hd), True, GrabModeAsync, GrabModeAsync);
    XSync(hd, False);
    if (!on || grabfailed)
        for (int i = 0; i < 4; i++) XUngrabKey(hd, key, mask | extra[i], DefaultRootWindow(hd));
    XSync(hd, False);
    XSetErrorHandler(before);
    return on && !grabfailed;
}

static void *listen_keys(void *arg)
{
    Atom post = XInternAtom(hd, "_SWF_PostMessageAtom", False);
    struct pollfd p = { ConnectionNumber(hd), POLLIN, 0 };
    for (;;) {
        poll(&p, 1, 100);   /* events a registration's XSync has queued are taken within 100 ms */
        pthread_mutex_lock(&hmu);
        while (XPending(hd)) {
            XEvent e;
            XNextEvent(hd, &e);
            if (e.type != KeyPress && e.type != KeyRelease) continue;
            unsigned mods = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < nhk; i++) {
                Hotkey *h = &hks[i];
                if (h->key != e.xkey.keycode) continue;
                if (e.type == KeyRelease) { h->down = 0; continue; }
                if (h->mask != mods || (h->down && (h->mod & 0x4000))) continue;   /* MOD_NOREPEAT */
                h->down = 1;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage; m.xclient.window = h->w;
                m.xclient.message_type = post; m.xclient.format = 32;
                m.xclient.data.l[0] = (long)h->w; m.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY */
                m.xclient.data.l[2] = h->id; m.xclient.data.l[3] = (long)(h->vk << 16 | (h->mod & 0xf));
                XSendEvent(hd, h->w, False, NoEventMask, &m);
            }
        }
        XFlush(hd);
        pthread_mutex_unlock(&hmu);
    }
    return arg;
}

/* MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8; the keys are letters and VK_SNAPSHOT (Print).
   FALSE when this process has the combination already or another X client grabs it. */
API BOOL RegisterHotKey(Window w, int id, unsigned mod, unsigned vk)
{
    KeySym ks = vk >= 'A' && vk <= 'Z' ? XK_a + (vk - 'A') : vk == 0x2C ? XK_Print : NoSymbol;
    unsigned mask = (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0) | (mod & 8 ? Mod4Mask : 0);
    if (!X()) return 0;
    pthread_mutex_lock(&hmu);
    if (!hd && (hd = XOpenDisplay(NULL))) {
        pthread_t t;
        XkbSetDetectableAutoRepeat(hd, True, NULL);   /* a held key repeats presses only */
        pthread_create(&t, NULL, listen_keys, NULL);
        pthread_detach(t);
    }
    KeyCode key = hd && ks != NoSymbol ? XKeysymToKeycode(hd, ks) : 0;
    BOOL ok = key && nhk < (int)(sizeof hks / sizeof *hks);
    for (int i = 0; ok && i < nhk; i++) ok = !(hks[i].key == key && hks[i].mask == mask);
    if (ok && (ok = grab(key, mask, 1))) hks[nhk++] = (Hotkey){ w, id, mod, vk, mask, 0, key };
    pthread_mutex_unlock(&hmu);
    return ok;
}

API BOOL UnregisterHotKey(Window w, int id)
{
    BOOL found = 0;
    pthread_mutex_lock(&hmu);
    for (int i = 0; i < nhk; i++)
        if (hks[i].w == w && hks[i].id == id) { grab(hks[i].key, hks[i].mask, 0); hks[i--] = hks[--nhk]; found = 1; }
    pthread_mutex_unlock(&hmu);
    return found;
}

/* ── dwmapi: there is no Desktop Window Manager, so every attribute is unavailable ────────── */
#define DWM_E_COMPOSITIONDISABLED ((int)0x80263001)
API int DwmGetWindowAttribute(Window w, int attr, void *value, int size) { return DWM_E_COMPOSITIONDISABLED; }
API int DwmSetWindowAttribute(Window w, int attr, const void *value, int size) { return DWM_E_COMPOSITIONDISABLED; }
