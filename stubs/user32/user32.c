/*
 * user32 替身（stub）：在 Linux 的 Mono 上代替 Windows 本身的 user32.dll，
 * 只提供程式碼呼叫的三個 Win32 函式 FindWindow、SetProp、SendMessageTimeout，別無其他
 * （SendMessage 有宣告但從未呼叫，故不提供）。以 Xlib 與 pthreads 實作。
 * Mono 的 X11 驅動中 Control.Handle 就是 X 視窗 id，所以 hWnd 一律是 X 視窗 id。
 * WM_COPYDATA 的走法：寄送端把資料寫成目標視窗上的 X 屬性，等它被取走（刪除）；
 * 第一次 SetProp 的視窗由接收端行程的一條執行緒監看，取走資料後複製到 2 GiB 以下的記憶體，
 * 再以 _SWF_PostMessageAtom 的 ClientMessage 交給 Mono，由它送進該視窗的 WndProc。
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>

#define COPYDATA_PROP "_AB_COPYDATA"
#define REGION_SIZE (4 << 20)
#define MAX_SERVED 16

typedef struct { intptr_t dwData; int cbData; void *lpData; } COPYDATASTRUCT;
/* X 屬性內容：此表頭之後接 cbData 個 bytes */
typedef struct { int64_t msg, wParam, dwData; } WireHeader;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler prevHandler;
static __thread Display *current;
static __thread int xFailed;
static unsigned char *region;
static size_t regionPos;
static Window served[MAX_SERVED];
static int servedCount;

/* 本執行緒自己連線上的錯誤（如 BadWindow）只記下來，其他連線的交給原本的處理者 */
static int OnError(Display *d, XErrorEvent *e)
{
    if (d == current)
    {
        xFailed = 1;
        return 0;
    }
    return prevHandler ? prevHandler(d, e) : 0;
}

/* 開一條本執行緒專用的連線，並掛上錯誤處理 */
static Display *OpenDisplay(void)
{
    Display *d = XOpenDisplay(NULL);
    pthread_mutex_lock(&lock);
    XErrorHandler h = XSetErrorHandler(OnError);
    if (h != OnError)
        prevHandler = h;
    pthread_mutex_unlock(&lock);
    current = d;
    xFailed = 0;
    return d;
}

static void CloseDisplay(Display *d)
{
    XCloseDisplay(d);
    current = NULL;
}

static long NowMs(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

/* 在 2 GiB 以下映射一塊區域：ClientMessage 只帶 32 位元（有號延伸）的 lParam */
static unsigned char *MapLow(void)
{
    for (uintptr_t a = 0x10000000; a + REGION_SIZE <= 0x80000000; a += REGION_SIZE)
    {
        void *p = mmap((void *)a, REGION_SIZE, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (p == (void *)a)
            return p;
        if (p != MAP_FAILED)
            munmap(p, REGION_SIZE);
    }
    return NULL;
}

/* 取走視窗 from 上的資料，複製成 COPYDATASTRUCT 後交給 Mono 送往視窗 w */
static void Take(Display *d, Window from, Window w, Atom prop, Atom post)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *bytes = NULL;
    WireHeader h;
    if (XGetWindowProperty(d, from, prop, 0, REGION_SIZE / 8, True, AnyPropertyType,
                           &type, &format, &count, &after, &bytes) == Success
        && bytes && count >= sizeof h)
    {
        memcpy(&h, bytes, sizeof h);
        size_t size = count - sizeof h;
        pthread_mutex_lock(&lock);
        if (!region)
            region = MapLow();
        if (regionPos + sizeof(COPYDATASTRUCT) + size > REGION_SIZE)
            regionPos = 0;
        COPYDATASTRUCT *cds = (COPYDATASTRUCT *)(region + regionPos);
        regionPos += (sizeof(COPYDATASTRUCT) + size + 15) & ~(size_t)15;
        pthread_mutex_unlock(&lock);
        cds->dwData = h.dwData;
        cds->cbData = size;
        cds->lpData = cds + 1;
        memcpy(cds + 1, bytes + sizeof h, size);

        XEvent ev = { 0 };
        ev.xclient.type = ClientMessage;
        ev.xclient.window = w;
        ev.xclient.message_type = post;
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = w;
        ev.xclient.data.l[1] = h.msg;
        ev.xclient.data.l[2] = h.wParam;
        ev.xclient.data.l[3] = (long)cds;
        XSendEvent(d, w, False, NoEventMask, &ev);
        XFlush(d);
    }
    if (bytes)
        XFree(bytes);
}

/* 接收執行緒：監看視窗 w 與其上層視窗，直到 w 被銷毀 */
static void *Receive(void *arg)
{
    Window w = (Window)(uintptr_t)arg, watched[8], root, parent, *children;
    unsigned int n, count = 0;
    Display *d = OpenDisplay();
    Atom prop = XInternAtom(d, COPYDATA_PROP, False);
    Atom post = XInternAtom(d, "_SWF_PostMessageAtom", False);
    XSelectInput(d, w, PropertyChangeMask | StructureNotifyMask);
    watched[count++] = w;
    while (count < 8 && XQueryTree(d, watched[count - 1], &root, &parent, &children, &n) && parent != root)
    {
        if (children)
            XFree(children);
        XSelectInput(d, parent, PropertyChangeMask);
        watched[count++] = parent;
    }
    for (unsigned int i = 0; i < count; i++)
        Take(d, watched[i], w, prop, post);

    for (;;)
    {
        XEvent ev;
        XNextEvent(d, &ev);
        if (ev.type == DestroyNotify && ev.xdestroywindow.window == w)
            break;
        if (ev.type == PropertyNotify && ev.xproperty.atom == prop && ev.xproperty.state == PropertyNewValue)
            Take(d, ev.xproperty.window, w, prop, post);
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < servedCount; i++)
        if (served[i] == w)
            served[i] = served[--servedCount];
    pthread_mutex_unlock(&lock);
    CloseDisplay(d);
    return NULL;
}

/* 根視窗下 WM_NAME 等於 windowName 的視窗，找不到則為 0 */
Window FindWindow(const char *className, const char *windowName)
{
    Display *d = OpenDisplay();
    Window root, parent, *children = NULL, found = 0;
    unsigned int n = 0;
    if (!d)
        return 0;
    XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n);
    for (unsigned int i = 0; i < n && !found; i++)
    {
        char *name = NULL;
        if (XFetchName(d, children[i], &name) && (!windowName || strcmp(name, windowName) == 0))
            found = children[i];
        if (name)
            XFree(name);
    }
    if (children)
        XFree(children);
    CloseDisplay(d);
    return found;
}

/* 把 X 屬性 name（STRING）設為 data；第一次標記的視窗開始接收 WM_COPYDATA */
intptr_t SetProp(Window w, const char *name, const char *data)
{
    Display *d = OpenDisplay();
    if (!d)
        return 0;
    XChangeProperty(d, w, XInternAtom(d, name, False), XA_STRING, 8, PropModeReplace,
                    (const unsigned char *)data, strlen(data));
    XSync(d, False);
    int ok = !xFailed;
    CloseDisplay(d);

    pthread_mutex_lock(&lock);
    int known = 0;
    for (int i = 0; i < servedCount; i++)
        known |= served[i] == w;
    pthread_t t;
    if (ok && !known && servedCount < MAX_SERVED
        && pthread_create(&t, NULL, Receive, (void *)(uintptr_t)w) == 0)
    {
        pthread_detach(t);
        served[servedCount++] = w;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* 把 dwData 與 lpData 的 cbData 個 bytes 寫到視窗 w 上，最多等 timeout 毫秒讓對方取走 */
intptr_t SendMessageTimeout(Window w, int msg, intptr_t wParam, COPYDATASTRUCT *cds,
                            unsigned int flags, unsigned int timeout, intptr_t *result)
{
    Display *d = OpenDisplay();
    if (!d)
        return 0;
    Atom prop = XInternAtom(d, COPYDATA_PROP, False);
    WireHeader h = { msg, wParam, cds->dwData };
    size_t size = sizeof h + cds->cbData;
    unsigned char *bytes = malloc(size);
    memcpy(bytes, &h, sizeof h);
    memcpy(bytes + sizeof h, cds->lpData, cds->cbData);
    XSelectInput(d, w, PropertyChangeMask);
    XChangeProperty(d, w, prop, XA_INTEGER, 8, PropModeReplace, bytes, size);
    XSync(d, False);
    free(bytes);

    int taken = 0;
    long deadline = NowMs() + timeout, left;
    while (!xFailed && !taken && (left = deadline - NowMs()) > 0)
    {
        struct pollfd p = { ConnectionNumber(d), POLLIN, 0 };
        if (!XPending(d))
            poll(&p, 1, left);
        while (XPending(d) && !taken)
        {
            XEvent ev;
            XNextEvent(d, &ev);
            taken = ev.type == PropertyNotify && ev.xproperty.atom == prop
                    && ev.xproperty.state == PropertyDelete;
        }
    }
    if (!taken && !xFailed)
    {
        XDeleteProperty(d, w, prop);
        XSync(d, False);
    }
    *result = 0;
    CloseDisplay(d);
    return taken;
}
