/*
 * Stand-in for the Windows host under Mono on Linux: the user32/gdi32 calls that PanelWindow makes,
 * reached through the dllmap lines in Panel.exe.config. Regions are libgdiplus regions, which is
 * what Mono's Region.FromHrgn clones; the hotkey is an X key grab on the root window.
 */
#include <X11/Xlib.h>
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <unistd.h>

int GdiplusStartup(uintptr_t *token, const void *input, void *output);
int GdipCreatePath(int fill, void **path);
int GdipAddPathArc(void *path, float x, float y, float w, float h, float start, float sweep);
int GdipClosePathFigure(void *path);
int GdipCreateRegionPath(void *path, void **region);
int GdipDeletePath(void *path);
int GdipDeleteRegion(void *region);

void *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height) {
 // GdipCreatePath fails until GDI+ has been started in this library's own right.
 static uintptr_t token;
 struct { unsigned version; void *callback; int noThread, noCodecs; } input = { 1 };
 if (!token) GdiplusStartup(&token, &input, 0);
 void *path, *region = 0;
 float x = left, y = top, w = width, h = height, r = right - w, b = bottom - h;
 GdipCreatePath(0, &path);
 GdipAddPathArc(path, x, y, w, h, 180, 90);
 GdipAddPathArc(path, r, y, w, h, 270, 90);
 GdipAddPathArc(path, r, b, w, h, 0, 90);
 GdipAddPathArc(path, x, b, w, h, 90, 90);
 GdipClosePathFigure(path);
 GdipCreateRegionPath(path, &region);
 GdipDeletePath(path);
 return region;
}

int DeleteObject(void *region) { return GdipDeleteRegion(region) == 0; }

/* Mono reads a ClientMessage of this atom as a posted message: hwnd, msg, wParam, lParam. */
static void post(unsigned long hwnd, long msg, long wParam, long lParam) {
 Display *display = XOpenDisplay(0);
 if (!display) return;
 XEvent e = { 0 };
 e.xclient.type = ClientMessage;
 e.xclient.window = hwnd;
 e.xclient.format = 32;
 e.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
 e.xclient.data.l[0] = hwnd, e.xclient.data.l[1] = msg, e.xclient.data.l[2] = wParam, e.xclient.data.l[3] = lParam;
 XSendEvent(display, hwnd, False, 0, &e);
 XCloseDisplay(display);
}

long SendMessage(unsigned long hwnd, int msg, long wParam, long lParam) { post(hwnd, msg, wParam, lParam); return 0; }
int ReleaseCapture(void) { return 1; }

/* The program holds one hotkey, so one connection, one grab and one listening thread are enough. */
static Display *keys;
static pthread_t listener;
static volatile int stop, refused;
static unsigned long target;
static int hotkey;

static int refuse(Display *display, XErrorEvent *error) { refused = 1; return 0; }

static void *listening(void *unused) {
 XEvent e;
 while (!stop) {
  while (XPending(keys)) { XNextEvent(keys, &e); if (e.type == KeyPress) post(target, 0x312, hotkey, 0); }
  usleep(50000);
 }
 XUngrabKey(keys, AnyKey, AnyModifier, DefaultRootWindow(keys));
 XCloseDisplay(keys);
 return 0;
}

int RegisterHotKey(unsigned long hwnd, int id, unsigned mod, unsigned key) {
 if (keys || !(keys = XOpenDisplay(0))) return 0;
 unsigned mask = (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) | (mod & 4 ? ShiftMask : 0);
 KeyCode code = XKeysymToKeycode(keys, tolower(key));
 // A key that another client holds gives BadAccess, which must not reach Mono's error handler.
 XErrorHandler previous = XSetErrorHandler(refuse);
 refused = 0;
 // Caps Lock and Num Lock change the modifiers, so each of their states is grabbed too.
 for (int lock = 0; lock < 4; lock++)
  XGrabKey(keys, code, mask | (lock & 1 ? LockMask : 0) | (lock & 2 ? Mod2Mask : 0), DefaultRootWindow(keys), False, GrabModeAsync, GrabModeAsync);
 XSync(keys, False);
 XSetErrorHandler(previous);
 if (refused) { XCloseDisplay(keys); keys = 0; return 0; }
 target = hwnd, hotkey = id, stop = 0;
 pthread_create(&listener, 0, listening, 0);
 return 1;
}

int UnregisterHotKey(unsigned long hwnd, int id) {
 if (!keys) return 0;
 stop = 1;
 pthread_join(listener, 0);
 keys = 0;
 return 1;
}
