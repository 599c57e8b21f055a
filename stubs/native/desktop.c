/*
 * desktop.c - a stand-in for the Windows desktop's user32.dll, gdi32.dll and shell32.dll,
 * used only when DeskGrid runs under Mono on Linux/X11 (DeskGrid.exe.config maps the three
 * DLLs to this libdeskstub.so).  Where DeskGrid's jobs depend on the answer it asks the X
 * server; the rest answers plainly (no Explorer windows, no hot keys, no Properties window).
 *
 *   - The X root window is the desktop ("Progman"), painted a fixed wallpaper colour.
 *   - A Mono control's Handle is its X "client window", the only child of the titled
 *     top-level "whole window"; FindWindow returns that Handle, so PostMessage can form
 *     Mono's own posted-message event (_SWF_PostMessageAtom, l = hwnd, msg, wparam, lparam).
 *   - UpdateLayeredWindow composes the (libgdiplus) bitmap over the wallpaper and shows it
 *     as the background of an input-transparent child "overlay" window covering the layered
 *     window, which the server repaints by itself whatever Mono paints below it.
 *
 * Build: gcc -shared -fPIC -O2 -o libdeskstub.so desktop.c -lX11 -ldl -lpthread
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uintptr_t HWND;
typedef uint16_t WCHAR;
typedef struct { int x, y; } PT;
typedef struct { int cx, cy; } SZ;
typedef struct { unsigned char op, flags, alpha, format; } BLEND;
typedef struct { int screen; void *bmp; } DC;      /* an HDC: the screen, or a memory DC */

#define WALLPAPER 0x3A6EA5                         /* the desktop's colour, 0xRRGGBB */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;
static Atom a_overlay, a_post, a_netname, a_utf8;
static DC screen_dc = { 1, 0 };

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }
static XErrorHandler old_handler;

/* Takes the lock and opens the display on first use; X errors are ignored until leave(). */
static int enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) {
        if (!(dpy = XOpenDisplay(NULL))) { pthread_mutex_unlock(&lock); return 0; }
        root = DefaultRootWindow(dpy);
        a_overlay = XInternAtom(dpy, "_DESKSTUB_OVERLAY", False);
        a_post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        a_netname = XInternAtom(dpy, "_NET_WM_NAME", False);
        a_utf8 = XInternAtom(dpy, "UTF8_STRING", False);
        XSetWindowBackground(dpy, root, WALLPAPER);    /* the stand-in's wallpaper */
        XClearWindow(dpy, root);
    }
    old_handler = XSetErrorHandler(ignore_error);
    return 1;
}

static void leave(void)
{
    XSync(dpy, False);
    XSetErrorHandler(old_handler);
    pthread_mutex_unlock(&lock);
}

static void utf16_to_utf8(const WCHAR *s, char *out, int max)
{
    int n = 0;
    for (; s && *s && n < max - 4; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static Window parent_of(Window w)
{
    Window r, p = 0, *kids = NULL; unsigned n;
    if (!XQueryTree(dpy, w, &r, &p, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return p;
}

static Window toplevel(Window w)
{
    Window p;
    if (!w || w == root) return w;
    while ((p = parent_of(w)) && p != root) w = p;
    return p ? w : 0;
}

static int is_overlay(Window w)
{
    Atom t; int f; unsigned long n, left; unsigned char *v = NULL;
    if (XGetWindowProperty(dpy, w, a_overlay, 0, 1, False, AnyPropertyType, &t, &f, &n, &left, &v) != Success) return 0;
    if (v) XFree(v);
    return t != None;
}

/* The window's title, _NET_WM_NAME (UTF-8) or else WM_NAME, into out. */
static void title_of(Window w, char *out, int max)
{
    Atom t; int f; unsigned long n, left; unsigned char *v = NULL; char *name = NULL;
    out[0] = 0;
    if (XGetWindowProperty(dpy, w, a_netname, 0, 1024, False, a_utf8, &t, &f, &n, &left, &v) == Success && v && t == a_utf8) {
        strncpy(out, (char *)v, max - 1); out[max - 1] = 0;
    } else if (XFetchName(dpy, w, &name) && name) {
        strncpy(out, name, max - 1); out[max - 1] = 0;
        XFree(name);
    }
    if (v) XFree(v);
}

static void class_of(Window w, char *out, int max)
{
    XClassHint h = { 0, 0 };
    out[0] = 0;
    if (w == root) { strncpy(out, "Progman", max); return; }
    if (XGetClassHint(dpy, w, &h)) {
        if (h.res_class) { strncpy(out, h.res_class, max - 1); out[max - 1] = 0; XFree(h.res_class); }
        if (h.res_name) XFree(h.res_name);
    }
}

/* Mono's Handle for a titled top-level: its client window (first child), else itself. */
static Window handle_of(Window top)
{
    Window r, p, *kids = NULL, h = top; unsigned n;
    if (XQueryTree(dpy, top, &r, &p, &kids, &n) && n > 0) h = kids[0];
    if (kids) XFree(kids);
    return h;
}

/* ------------------------------------------------------------------ user32: windows */

HWND FindWindowW(const WCHAR *cls, const WCHAR *title)
{
    char c[256], t[1024], s[1024];
    Window r, p, *kids = NULL, found = 0; unsigned n, i;
    utf16_to_utf8(cls, c, sizeof c); utf16_to_utf8(title, t, sizeof t);
    if (!enter()) return 0;
    if (!strcmp(c, "Progman") && !title) found = root;
    else if (XQueryTree(dpy, root, &r, &p, &kids, &n)) {
        for (i = n; i-- > 0 && !found;) {
            if (cls) { class_of(kids[i], s, sizeof s); if (strcmp(s, c)) continue; }
            if (title) { title_of(kids[i], s, sizeof s); if (strcmp(s, t)) continue; }
            found = handle_of(kids[i]);
        }
    }
    if (kids) XFree(kids);
    leave();
    return found;
}

HWND FindWindowExW(HWND parent, HWND after, const WCHAR *cls, const WCHAR *title)
{
    (void)parent; (void)after; (void)cls; (void)title;
    return 0;                                       /* no Explorer windows here */
}

typedef int (*ENUMPROC)(HWND, intptr_t);

int EnumWindows(ENUMPROC proc, intptr_t lparam)
{
    Window r, p, *kids = NULL, *copy = NULL; unsigned n = 0, i;
    if (!enter()) return 0;
    if (XQueryTree(dpy, root, &r, &p, &kids, &n) && n && (copy = malloc(n * sizeof *copy)))
        memcpy(copy, kids, n * sizeof *copy);
    if (kids) XFree(kids);
    leave();
    for (i = n; copy && i-- > 0;)                  /* top of the stack first, as Windows does */
        if (!proc(copy[i], lparam)) break;
    free(copy);
    return 1;
}

int GetClassNameW(HWND h, WCHAR *buf, int max)
{
    char c[256]; int i;
    if (max <= 0 || !enter()) return 0;
    class_of(h, c, sizeof c);
    leave();
    for (i = 0; c[i] && i < max - 1; i++) buf[i] = (unsigned char)c[i];
    buf[i] = 0;
    return i;
}

int IsWindowVisible(HWND h)
{
    XWindowAttributes a; int v;
    if (!h || !enter()) return 0;
    v = XGetWindowAttributes(dpy, h, &a) && a.map_state == IsViewable;
    leave();
    return v;
}

HWND WindowFromPoint(PT pt)
{
    Window w, child; int x, y;
    if (!enter()) return 0;
    w = root;
    while (XTranslateCoordinates(dpy, root, w, pt.x, pt.y, &x, &y, &child) && child) w = child;
    if (w != root && is_overlay(w)) w = parent_of(w);
    leave();
    return w;
}

HWND GetParent(HWND h)
{
    Window p;
    if (!h || !enter()) return 0;
    p = parent_of(h);
    leave();
    return p == root ? 0 : p;
}

HWND GetAncestor(HWND h, unsigned flags)
{
    Window a;
    if (!h || !enter()) return 0;
    a = flags == 1 ? parent_of(h) : toplevel(h);  /* GA_PARENT, else GA_ROOT / GA_ROOTOWNER */
    leave();
    return a;
}

HWND GetForegroundWindow(void) { return 0; }

unsigned GetWindowThreadProcessId(HWND h, unsigned *pid)
{
    (void)h;
    if (pid) *pid = 0;
    return 0;
}

/* Only the Z-order part: HWND_TOPMOST/HWND_TOP raise, HWND_NOTOPMOST/HWND_BOTTOM lower. */
int SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags)
{
    Window top;
    (void)x; (void)y; (void)cx; (void)cy;
    if (flags & 0x4) return 1;                      /* SWP_NOZORDER */
    if (!enter()) return 0;
    top = toplevel(h);
    if (top && top != root) {
        if (after == (HWND)-1 || after == 0) XRaiseWindow(dpy, top);
        else if (after == (HWND)-2 || after == 1) XLowerWindow(dpy, top);
        else {
            XWindowChanges c;
            c.sibling = toplevel(after); c.stack_mode = Below;
            if (c.sibling && c.sibling != top && c.sibling != root)
                XConfigureWindow(dpy, top, CWSibling | CWStackMode, &c);
        }
    }
    leave();
    return 1;
}

/* GWLP_HWNDPARENT = the desktop: the window goes to the desktop's level, under all others. */
intptr_t SetWindowLongPtrW(HWND h, int index, intptr_t value)
{
    Window top;
    if (index != -8 || !enter()) return 0;
    if ((Window)value == root && (top = toplevel(h)) && top != root) XLowerWindow(dpy, top);
    leave();
    return 0;
}

int SetWindowLongW(HWND h, int index, int value) { return (int)SetWindowLongPtrW(h, index, (uint32_t)value); }

/* ------------------------------------------------------------------ user32: messages */

unsigned RegisterWindowMessageW(const WCHAR *name)
{
    char s[512]; Atom a;
    utf16_to_utf8(name, s, sizeof s);
    if (!s[0] || !enter()) return 0;
    a = XInternAtom(dpy, s, False);                 /* the same number in every process */
    leave();
    return 0xC000 + (unsigned)(a % 0x3FFF);
}

/* Mono's X11 driver reads a posted message from a ClientMessage of type _SWF_PostMessageAtom
   with l = { Handle (the client window), msg, wparam, lparam }, sent to either X window. */
int PostMessageW(HWND h, unsigned msg, intptr_t w, intptr_t l)
{
    XEvent e; XWindowAttributes a; int ok;
    if (!h || !enter()) return 0;
    if ((ok = XGetWindowAttributes(dpy, h, &a))) {
        memset(&e, 0, sizeof e);
        e.xclient.type = ClientMessage; e.xclient.window = h; e.xclient.format = 32;
        e.xclient.message_type = a_post;
        e.xclient.data.l[0] = h; e.xclient.data.l[1] = msg; e.xclient.data.l[2] = w; e.xclient.data.l[3] = l;
        ok = XSendEvent(dpy, h, False, 0, &e) != 0;
    }
    leave();
    return ok;
}

intptr_t SendMessageW(HWND h, unsigned msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }

int RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk) { (void)h; (void)id; (void)mods; (void)vk; return 1; }
int UnregisterHotKey(HWND h, int id) { (void)h; (void)id; return 1; }
int RegisterRawInputDevices(void *devs, unsigned n, unsigned size) { (void)devs; (void)n; (void)size; return 1; }
unsigned GetRawInputData(void *raw, unsigned cmd, void *data, unsigned *size, unsigned hdr)
{
    (void)raw; (void)cmd; (void)data; (void)hdr;
    if (size) *size = 0;
    return 0;
}
int DestroyIcon(void *icon) { (void)icon; return 1; }

/* ------------------------------------------------------------------ gdi32 and the screen */

static int (*gdip_lock)(void *, const int *, unsigned, int, void *);
static int (*gdip_unlock)(void *, void *);
static int (*gdip_width)(void *, unsigned *);
static int (*gdip_height)(void *, unsigned *);
static int (*gdip_dispose)(void *);

static int gdip(void)
{
    void *lib;
    if (gdip_lock) return 1;
    if (!(lib = dlopen("libgdiplus.so.0", RTLD_LAZY))) return 0;
    gdip_unlock = dlsym(lib, "GdipBitmapUnlockBits");
    gdip_width = dlsym(lib, "GdipGetImageWidth");
    gdip_height = dlsym(lib, "GdipGetImageHeight");
    gdip_dispose = dlsym(lib, "GdipDisposeImage");
    gdip_lock = dlsym(lib, "GdipBitmapLockBits");
    return gdip_lock && gdip_unlock && gdip_width && gdip_height && gdip_dispose;
}

HWND GetDC(HWND h) { return h ? 0 : (HWND)&screen_dc; }
int ReleaseDC(HWND h, HWND dc) { (void)h; (void)dc; return 1; }

void *CreateCompatibleDC(void *dc) { (void)dc; return calloc(1, sizeof(DC)); }
int DeleteDC(DC *dc) { if (dc && dc != &screen_dc) free(dc); return 1; }

void *SelectObject(DC *dc, void *obj)
{
    void *old;
    if (!dc || dc == &screen_dc) return 0;
    old = dc->bmp; dc->bmp = obj;
    return old;
}

/* Bitmap.GetHbitmap() under Mono hands out a libgdiplus GpBitmap. */
int DeleteObject(void *obj)
{
    pthread_mutex_lock(&lock);
    if (obj && gdip()) gdip_dispose(obj);
    pthread_mutex_unlock(&lock);
    return obj != 0;
}

static int shift_of(unsigned long mask) { return mask ? __builtin_ctzl(mask) : 0; }

unsigned GetPixel(DC *dc, int x, int y)
{
    XImage *img; unsigned long p; Visual *v; unsigned c = 0xFFFFFFFF;
    if (dc != &screen_dc || !enter()) return c;
    if ((img = XGetImage(dpy, root, x, y, 1, 1, AllPlanes, ZPixmap))) {
        v = DefaultVisual(dpy, DefaultScreen(dpy));
        p = XGetPixel(img, 0, 0);
        c = ((p & v->red_mask) >> shift_of(v->red_mask)) | ((p & v->green_mask) >> shift_of(v->green_mask)) << 8
            | ((p & v->blue_mask) >> shift_of(v->blue_mask)) << 16;
        XDestroyImage(img);
    }
    leave();
    return c;
}

/* The overlay child of a layered window, made on first use. */
static Window overlay_of(Window h, XWindowAttributes *pa, int w, int hgt)
{
    Window r, p, *kids = NULL, o = 0; unsigned n, i; XSetWindowAttributes s;
    if (XQueryTree(dpy, h, &r, &p, &kids, &n))
        for (i = 0; i < n && !o; i++) if (is_overlay(kids[i])) o = kids[i];
    if (kids) XFree(kids);
    if (o) { XMoveResizeWindow(dpy, o, 0, 0, w, hgt); XRaiseWindow(dpy, o); return o; }
    memset(&s, 0, sizeof s);
    s.event_mask = NoEventMask;                     /* no input: the pointer's events go to Mono's window */
    s.background_pixel = WALLPAPER;
    s.colormap = pa->colormap;
    o = XCreateWindow(dpy, h, 0, 0, w, hgt, 0, pa->depth, InputOutput, pa->visual,
                      CWEventMask | CWBackPixel | CWColormap, &s);
    XChangeProperty(dpy, o, a_overlay, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&h, 1);
    XMapWindow(dpy, o);
    return o;
}

/* Shows the bitmap selected into src, times the constant alpha, over the wallpaper.
   The window's position stays Mono's (pptDst is ignored). */
int UpdateLayeredWindow(HWND h, void *dst, PT *at, SZ *size, DC *src, PT *from, unsigned key, BLEND *bl, unsigned flags)
{
    XWindowAttributes a; XImage *img; Pixmap pm; Window o; GC gc;
    unsigned bw = 0, bh = 0, *out; int w, hh, x, y, ok = 0, sx = from ? from->x : 0, sy = from ? from->y : 0;
    unsigned alpha = bl ? bl->alpha : 255, wr = WALLPAPER >> 16, wg = WALLPAPER >> 8 & 255, wb = WALLPAPER & 255;
    unsigned char bd[256];                          /* BitmapData, with room for libgdiplus' extra fields */
    int rect[4];
    (void)dst; (void)at; (void)key; (void)flags;
    if (!h || !size || size->cx <= 0 || size->cy <= 0 || !src || !src->bmp) return 0;
    w = size->cx; hh = size->cy;
    if (!enter()) return 0;
    if (!gdip() || !XGetWindowAttributes(dpy, h, &a) || !(out = malloc((size_t)w * hh * 4))) { leave(); return 0; }
    gdip_width(src->bmp, &bw); gdip_height(src->bmp, &bh);
    rect[0] = 0; rect[1] = 0; rect[2] = bw; rect[3] = bh;
    memset(bd, 0, sizeof bd);
    if (bw && bh && gdip_lock(src->bmp, rect, 1 /* read */, 0x26200A /* 32bppARGB */, bd) == 0) {
        int stride = *(int *)(bd + 8);
        unsigned char *scan0 = *(unsigned char **)(bd + 16);
        Visual *v = a.visual;
        int rs = shift_of(v->red_mask), gs = shift_of(v->green_mask), bs = shift_of(v->blue_mask);
        for (y = 0; y < hh; y++)
            for (x = 0; x < w; x++) {
                unsigned px = 0, k, r, g, b;
                if (x + sx < (int)bw && y + sy < (int)bh && x + sx >= 0 && y + sy >= 0)
                    px = *(unsigned *)(scan0 + (size_t)(y + sy) * stride + (x + sx) * 4);
                k = (px >> 24) * alpha / 255;
                r = ((px >> 16 & 255) * k + wr * (255 - k)) / 255;
                g = ((px >> 8 & 255) * k + wg * (255 - k)) / 255;
                b = ((px & 255) * k + wb * (255 - k)) / 255;
                out[y * w + x] = r << rs | g << gs | b << bs | (a.depth == 32 ? 0xFF000000u : 0);
            }
        gdip_unlock(src->bmp, bd);
        ok = 1;
    }
    if (ok && (img = XCreateImage(dpy, a.visual, a.depth, ZPixmap, 0, (char *)out, w, hh, 32, w * 4))) {
        o = overlay_of(h, &a, w, hh);
        pm = XCreatePixmap(dpy, o, w, hh, a.depth);
        gc = XCreateGC(dpy, pm, 0, NULL);
        XPutImage(dpy, pm, gc, img, 0, 0, 0, 0, w, hh);
        XFreeGC(dpy, gc);
        XSetWindowBackgroundPixmap(dpy, o, pm);     /* the server repaints it on every expose */
        XFreePixmap(dpy, pm);
        XClearWindow(dpy, o);
        XDestroyImage(img);                         /* frees out too */
    } else {
        free(out);
        ok = 0;
    }
    leave();
    return ok;
}

/* ------------------------------------------------------------------ shell32 */

uintptr_t SHGetFileInfoW(const WCHAR *path, unsigned attrs, void *info, unsigned size, unsigned flags)
{
    (void)path; (void)attrs; (void)info; (void)size; (void)flags;
    return 0;                                       /* no shell icons here */
}

int ShellExecuteExW(void *info) { (void)info; return 0; }   /* no Properties window */
