/*
 * Stand-in for the Windows hotkey service of user32.dll (RegisterHotKey, UnregisterHotKey), for the tray
 * program under Mono on X11. Built as libuser32.so (gcc, Xlib), which Mono loads for "user32.dll".
 * RegisterHotKey grabs the key on the root window of $DISPLAY; on a press it posts WM_HOTKEY to hWnd the
 * way Mono's WinForms posts messages: a ClientMessage of type "_SWF_PostMessageAtom" carrying
 * hWnd, message, wParam (the id), lParam.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>

#define WM_HOTKEY 0x0312
#define MAX_KEYS 16

struct hotkey { Window hwnd; int id; KeyCode code; unsigned int mods; int used; };

static struct hotkey keys[MAX_KEYS];
static Display *dpy;
static Atom post_atom;
static pthread_t thread;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int x_error;

static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; x_error = 1; return 0; }

static void post_hotkey(struct hotkey *k)
{
    XEvent ev = {0};
    ev.xclient.type = ClientMessage;
    ev.xclient.window = k->hwnd;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)k->hwnd;
    ev.xclient.data.l[1] = WM_HOTKEY;
    ev.xclient.data.l[2] = k->id;
    ev.xclient.data.l[3] = 0;
    XSendEvent(dpy, k->hwnd, False, NoEventMask, &ev);
    XFlush(dpy);
}

/* Reads the key presses of the grabs and turns each into WM_HOTKEY for its window. */
static void *listen_keys(void *arg)
{
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    (void)arg;
    for (;;) {
        poll(&p, 1, 100);
        pthread_mutex_lock(&lock);
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type != KeyPress) continue;
            unsigned int mods = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < MAX_KEYS; i++)
                if (keys[i].used && keys[i].code == ev.xkey.keycode && keys[i].mods == mods) post_hotkey(&keys[i]);
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static KeySym keysym_of(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    return NoSymbol;
}

static unsigned int mask_of(unsigned int fs)
{
    /* MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8 */
    return ((fs & 1) ? Mod1Mask : 0) | ((fs & 2) ? ControlMask : 0) | ((fs & 4) ? ShiftMask : 0) | ((fs & 8) ? Mod4Mask : 0);
}

/* Grab or release on the root window; returns 1 when the server took it. */
static int grab(struct hotkey *k, int on)
{
    XErrorHandler old = XSetErrorHandler(on_error);
    x_error = 0;
    if (on) XGrabKey(dpy, k->code, k->mods, DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    else XUngrabKey(dpy, k->code, k->mods, DefaultRootWindow(dpy));
    XSync(dpy, False);
    XSetErrorHandler(old);
    return !x_error;
}

int RegisterHotKey(void *hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    if (!dpy && (dpy = XOpenDisplay(NULL)) != NULL) {
        post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
        pthread_create(&thread, NULL, listen_keys, NULL);
        pthread_detach(thread);
    }
    KeySym sym = keysym_of(vk);
    for (int i = 0; dpy && sym != NoSymbol && i < MAX_KEYS; i++) {
        if (keys[i].used) continue;
        struct hotkey k = { (Window)hWnd, id, XKeysymToKeycode(dpy, sym), mask_of(fsModifiers), 1 };
        if (k.code && grab(&k, 1)) { keys[i] = k; ok = 1; }
        break;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int UnregisterHotKey(void *hWnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; dpy && i < MAX_KEYS; i++) {
        if (!keys[i].used || keys[i].hwnd != (Window)hWnd || keys[i].id != id) continue;
        grab(&keys[i], 0);
        keys[i].used = 0;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}
