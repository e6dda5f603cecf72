/*
 * Stand-in for the parts of Windows' user32.dll that gsnap's Native class imports, for running
 * it under Mono on X11. Hotkeys are passive key grabs on the root window whose presses are
 * posted to the hotkey window as WM_HOTKEY (Mono's X11 driver takes a ClientMessage of type
 * _SWF_PostMessageAtom as a posted message); key state and synthesized keys go through XTest.
 * It keeps its own display connection and a thread that reads its events, all behind one lock.
 */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <sys/select.h>
#include <stdint.h>

#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x0312
#define KEYEVENTF_KEYUP 0x2
#define MAX_HOTKEYS 64

typedef struct { Window hwnd; int id; KeyCode code; unsigned mods, vk; int norepeat, down; } Hotkey;

static Display *dpy;
static Atom post_atom;
static Hotkey hotkeys[MAX_HOTKEYS];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int grab_failed;
/* Lock and NumLock must not matter, so every grab is made with each of their combinations. */
static const unsigned lock_masks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

/* The X key symbols for a Windows virtual-key code; modifiers have a left and a right one. */
static int vk_keysyms(unsigned vk, KeySym *ks) {
  static const struct { unsigned vk; KeySym a, b; } table[] = {
    { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L, XK_Shift_R },
    { 0x11, XK_Control_L, XK_Control_R }, { 0x12, XK_Alt_L, XK_Alt_R }, { 0x13, XK_Pause },
    { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End },
    { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down },
    { 0x2C, XK_Print }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete }, { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R },
    { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add }, { 0x6D, XK_KP_Subtract }, { 0x6E, XK_KP_Decimal },
    { 0x6F, XK_KP_Divide }, { 0xBA, XK_semicolon }, { 0xBB, XK_equal }, { 0xBC, XK_comma },
    { 0xBD, XK_minus }, { 0xBE, XK_period }, { 0xBF, XK_slash }, { 0xC0, XK_grave },
    { 0xDB, XK_bracketleft }, { 0xDC, XK_backslash }, { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe },
  };
  ks[1] = NoSymbol;
  if (vk >= 'A' && vk <= 'Z') ks[0] = XK_a + (vk - 'A');
  else if (vk >= '0' && vk <= '9') ks[0] = XK_0 + (vk - '0');
  else if (vk >= 0x60 && vk <= 0x69) ks[0] = XK_KP_0 + (vk - 0x60);
  else if (vk >= 0x70 && vk <= 0x87) ks[0] = XK_F1 + (vk - 0x70);
  else {
    for (unsigned i = 0; i < sizeof table / sizeof table[0]; i++)
      if (table[i].vk == vk) { ks[0] = table[i].a; ks[1] = table[i].b; return 1; }
    return 0;
  }
  return 1;
}

static unsigned x_mods(unsigned mods) {
  return (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) | (mods & MOD_SHIFT ? ShiftMask : 0);
}

static void post_hotkey(Hotkey *h) {
  XEvent ev = { 0 };
  ev.xclient.type = ClientMessage;
  ev.xclient.window = h->hwnd;
  ev.xclient.message_type = post_atom;
  ev.xclient.format = 32;
  ev.xclient.data.l[0] = (long)h->hwnd;
  ev.xclient.data.l[1] = WM_HOTKEY;
  ev.xclient.data.l[2] = h->id;
  ev.xclient.data.l[3] = (long)((h->vk << 16) | (h->mods & 0xFFFF));
  XSendEvent(dpy, h->hwnd, False, NoEventMask, &ev);
}

static void handle(XEvent *ev) {
  if (ev->type != KeyPress && ev->type != KeyRelease) return;
  unsigned state = ev->xkey.state & (ShiftMask | ControlMask | Mod1Mask);
  for (int i = 0; i < count; i++) {
    Hotkey *h = &hotkeys[i];
    if (h->code != ev->xkey.keycode) continue;
    if (ev->type == KeyRelease) { h->down = 0; continue; }
    if (x_mods(h->mods) != state || (h->norepeat && h->down)) continue;
    h->down = 1;
    post_hotkey(h);
  }
  XFlush(dpy);
}

static void *reader(void *arg) {
  int fd = ConnectionNumber(dpy);
  (void)arg;
  for (;;) {
    fd_set fds;
    struct timeval tv = { 0, 200000 };
    FD_ZERO(&fds);
    FD_SET(fd, &fds);
    select(fd + 1, &fds, NULL, NULL, &tv);
    pthread_mutex_lock(&lock);
    while (XPending(dpy)) { XEvent ev; XNextEvent(dpy, &ev); handle(&ev); }
    pthread_mutex_unlock(&lock);
  }
  return NULL;
}

static void open_display(void) {
  pthread_t thread;
  int ev, err, major = XkbMajorVersion, minor = XkbMinorVersion, reason;
  dpy = XkbOpenDisplay(NULL, &ev, &err, &major, &minor, &reason);
  if (!dpy) return;
  post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
  /* A held key then repeats as presses alone, which MOD_NOREPEAT can tell apart. */
  XkbSetDetectableAutoRepeat(dpy, True, NULL);
  pthread_create(&thread, NULL, reader, NULL);
  pthread_detach(thread);
}

/* Takes the display and the lock; returns 0 when there is no display. */
static int enter(void) {
  pthread_once(&once, open_display);
  if (!dpy) return 0;
  pthread_mutex_lock(&lock);
  return 1;
}

static int on_grab_error(Display *d, XErrorEvent *e) {
  (void)d;
  if (e->error_code == BadAccess) grab_failed = 1;
  return 0;
}

static void ungrab(KeyCode code, unsigned mods) {
  for (int i = 0; i < 4; i++) XUngrabKey(dpy, code, x_mods(mods) | lock_masks[i], DefaultRootWindow(dpy));
}

int SetProcessDpiAwarenessContext(intptr_t value) { (void)value; return 1; }
int SetProcessDPIAware(void) { return 1; }

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk) {
  KeySym ks[2];
  KeyCode code;
  int ok = 0;
  if (!vk_keysyms(vk, ks) || !enter()) return 0;
  code = XKeysymToKeycode(dpy, ks[0]);
  for (int i = 0; i < count; i++)
    if (hotkeys[i].code == code && x_mods(hotkeys[i].mods) == x_mods(mods)) code = 0;
  if (code && count < MAX_HOTKEYS) {
    int (*old)(Display *, XErrorEvent *);
    XSync(dpy, False);
    grab_failed = 0;
    old = XSetErrorHandler(on_grab_error);
    for (int i = 0; i < 4; i++)
      XGrabKey(dpy, code, x_mods(mods) | lock_masks[i], DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    XSync(dpy, False);
    XSetErrorHandler(old);
    if (grab_failed) ungrab(code, mods);
    else {
      hotkeys[count++] = (Hotkey){ (Window)hwnd, id, code, mods & 0x7, vk, (mods & MOD_NOREPEAT) != 0, 0 };
      ok = 1;
    }
  }
  pthread_mutex_unlock(&lock);
  return ok;
}

int UnregisterHotKey(intptr_t hwnd, int id) {
  int ok = 0;
  if (!enter()) return 0;
  for (int i = 0; i < count; i++) {
    if (hotkeys[i].hwnd != (Window)hwnd || hotkeys[i].id != id) continue;
    ungrab(hotkeys[i].code, hotkeys[i].mods);
    hotkeys[i--] = hotkeys[--count];
    ok = 1;
  }
  XFlush(dpy);
  pthread_mutex_unlock(&lock);
  return ok;
}

short GetAsyncKeyState(int vk) {
  KeySym ks[2];
  char keys[32];
  short state = 0;
  if (!vk_keysyms((unsigned)vk, ks) || !enter()) return 0;
  XQueryKeymap(dpy, keys);
  for (int i = 0; i < 2; i++) {
    KeyCode code = ks[i] == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks[i]);
    if (code && (keys[code / 8] & (1 << (code % 8)))) state = (short)0x8000;
  }
  pthread_mutex_unlock(&lock);
  return state;
}

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra) {
  KeySym ks[2];
  (void)scan; (void)extra;
  if (!vk_keysyms(vk, ks) || !enter()) return;
  XTestFakeKeyEvent(dpy, XKeysymToKeycode(dpy, ks[0]), !(flags & KEYEVENTF_KEYUP), CurrentTime);
  XFlush(dpy);
  pthread_mutex_unlock(&lock);
}
