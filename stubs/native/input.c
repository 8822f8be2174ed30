/*
 * Stand-in for the Windows input calls (user32 and kernel32) under Mono on Linux, built into
 * liblanmouse-standin.so with user32.c and mapped by the dllmap in LanMouse.App.exe.config.
 * Windows keeps the real calls. It stands in for the devices, not for the program:
 *
 * - The physical mouse and keyboard are the file named by LANMOUSE_INPUT_FEED. Each line appended
 *   to it after the library was loaded (or, where the variable was set later, after the first hook
 *   was installed; lines already there are old input) is the person's input when it is appended.
 *   A thread that installed low-level hooks (SetWindowsHookExW 13/14) gets, inside its GetMessageW,
 *   one hook call per line; while no hook is installed, the line is applied at once and not kept
 *   for a later hook. Lines:  move DX DY | down B | up B | wheel D | hwheel D | keydown VK [SCAN [EXT]]
 *   | keyup VK [SCAN [EXT]]   (B: 1 left, 2 right, 3 middle, 4/5 X buttons; numbers in C syntax,
 *   so 0x41 works). As on Windows, an event the hook swallows (returns non-zero) does not move
 *   the cursor or change the key state; a move is clipped to the screen. Every line, and every
 *   injected event, is the last input that GetLastInputInfo reports.
 * - The other computer's devices are the file named by LANMOUSE_INPUT_INJECTED: SendInput appends
 *   one line per injected event in the same words (an absolute move is "moveto X Y" in pixels).
 *   Without that file SendInput refuses (returns 0, last error 5), as Windows does when blocked.
 * - SetThreadExecutionState appends "power 0xFLAGS TICKS" to LANMOUSE_POWER_LOG when it is set.
 * - The screen is the X display's (DISPLAY), the one Mono's Windows Forms reports.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t (*HOOKPROC)(int, uintptr_t, intptr_t);
typedef struct { int32_t x, y; } POINT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static HOOKPROC hooks[2];            /* [0] keyboard (13), [1] mouse (14) */
static pid_t hookThread[2];
static pid_t quitFor[16];
static POINT cursor;
static unsigned char keys[256];
static uint32_t lastInput;
static FILE *feed, *injected;
static char line[256];
static size_t used;

/* Mono's Environment.TickCount reads the coarse clock, so a stamp from the precise one could run a
 * few ms ahead of it and make recent input look 49 days old; Windows stamps both from one clock. */
static uint32_t ticks(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

static pid_t self(void) { return (pid_t)syscall(SYS_gettid); }

/* The X screen's size, read once through libX11; 0 when there is no display. */
static void screen(int *width, int *height)
{
    static int w, h, done;
    if (!done) {
        done = 1;
        void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
        void *(*open)(const char *) = x11 ? (void *(*)(const char *))dlsym(x11, "XOpenDisplay") : NULL;
        void *display = open ? open(NULL) : NULL;
        if (display) {
            int (*defaultScreen)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
            int (*dw)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayWidth");
            int (*dh)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayHeight");
            int number = defaultScreen(display);
            w = dw(display, number);
            h = dh(display, number);
        }
    }
    *width = w;
    *height = h;
}

static void clip(POINT *p)
{
    int w, h;
    screen(&w, &h);
    if (w <= 0) return;
    if (p->x < 0) p->x = 0;
    if (p->y < 0) p->y = 0;
    if (p->x > w - 1) p->x = w - 1;
    if (p->y > h - 1) p->y = h - 1;
}

/* Left/right Shift, Ctrl and Alt also hold their generic key, as GetAsyncKeyState reports. */
static void setKey(int vk, int down)
{
    keys[vk & 0xFF] = (unsigned char)down;
    if (vk >= 0xA0 && vk <= 0xA5) {
        int generic = 0x10 + (vk - 0xA0) / 2, pair = vk ^ 1;
        keys[generic] = (unsigned char)(down || keys[pair]);
    }
}

static const int buttonKey[6] = {0, 0x01, 0x02, 0x04, 0x05, 0x06};

static void *hookHandle(int kind) { return (void *)(intptr_t)(kind + 1); }

static void watch(void);

void *SetWindowsHookExW(int kind, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    pthread_mutex_lock(&lock);
    void *handle = NULL;
    if ((kind == 13 || kind == 14) && !hooks[kind - 13]) {
        hooks[kind - 13] = proc;
        hookThread[kind - 13] = self();
        handle = hookHandle(kind);
        watch();
    }
    pthread_mutex_unlock(&lock);
    if (!handle) errno = 87;
    return handle;
}

int UnhookWindowsHookEx(void *handle)
{
    int kind = (int)(intptr_t)handle - 1, done = 0;
    pthread_mutex_lock(&lock);
    if ((kind == 13 || kind == 14) && hooks[kind - 13]) {
        hooks[kind - 13] = NULL;
        done = 1;
    }
    pthread_mutex_unlock(&lock);
    return done;
}

/* The stand-in keeps one hook per kind, so there is no next hook to call. */
intptr_t CallNextHookEx(void *hook, int code, uintptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}

int PostThreadMessageW(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    (void)wParam; (void)lParam;
    if (message != 0x12) return 0;
    pthread_mutex_lock(&lock);
    int posted = 0;
    for (int i = 0; i < 16 && !posted; i++)
        if (!quitFor[i]) { quitFor[i] = (pid_t)thread; posted = 1; }
    pthread_mutex_unlock(&lock);
    return posted;
}

static intptr_t callHook(int kind, uintptr_t message, void *data)
{
    pthread_mutex_lock(&lock);
    HOOKPROC proc = hookThread[kind] == self() ? hooks[kind] : NULL;
    pthread_mutex_unlock(&lock);
    return proc ? proc(0, message, (intptr_t)data) : 0;
}

/* One line of the feed: the hook sees it, and unless it is swallowed the system applies it. */
static void physical(char *text)
{
    char word[16];
    long a = 0, b = 0, c = 0;
    int count = sscanf(text, "%15s %li %li %li", word, &a, &b, &c);
    if (count < 2) return;
    pthread_mutex_lock(&lock);
    lastInput = ticks();
    POINT at = cursor;
    pthread_mutex_unlock(&lock);
    if (!strcmp(word, "move") && count >= 3) {
        MSLLHOOKSTRUCT m = {{at.x + (int)a, at.y + (int)b}, 0, 0, ticks(), 0};
        clip(&m.pt);
        if (!callHook(1, 0x200, &m)) { pthread_mutex_lock(&lock); cursor = m.pt; pthread_mutex_unlock(&lock); }
    } else if ((!strcmp(word, "down") || !strcmp(word, "up")) && a >= 1 && a <= 5) {
        int down = word[0] == 'd';
        static const uint32_t downMessage[6] = {0, 0x201, 0x204, 0x207, 0x20B, 0x20B};
        MSLLHOOKSTRUCT m = {at, a > 3 ? (uint32_t)(a - 3) << 16 : 0, 0, ticks(), 0};
        if (!callHook(1, downMessage[a] + (down ? 0 : 1), &m)) setKey(buttonKey[a], down);
    } else if (!strcmp(word, "wheel") || !strcmp(word, "hwheel")) {
        MSLLHOOKSTRUCT m = {at, (uint32_t)(a & 0xFFFF) << 16, 0, ticks(), 0};
        callHook(1, word[0] == 'h' ? 0x20E : 0x20A, &m);
    } else if ((!strcmp(word, "keydown") || !strcmp(word, "keyup")) && a >= 1 && a <= 255) {
        int down = word[3] == 'd';
        KBDLLHOOKSTRUCT k = {(uint32_t)a, (uint32_t)b, (c ? 0x01u : 0) | (down ? 0 : 0x80u), ticks(), 0};
        if (!callHook(0, down ? 0x100 : 0x101, &k)) setKey((int)a, down);
    }
}

/* Takes what was appended to the feed (lock held); 1 when a whole line came, copied to text. */
static int nextLine(char *text)
{
    if (!feed) return 0;
    for (int ch; (ch = fgetc(feed)) != EOF;) {
        if (ch == '\n') { line[used] = 0; memcpy(text, line, used + 1); used = 0; return 1; }
        if (used < sizeof line - 1) line[used++] = (char)ch;
    }
    clearerr(feed);
    return 0;
}

/* While no hook is installed, the system takes the person's input itself. */
static void *unhooked(void *unused)
{
    (void)unused;
    for (;;) {
        char text[sizeof line];
        pthread_mutex_lock(&lock);
        int complete = !hooks[0] && !hooks[1] && nextLine(text);
        pthread_mutex_unlock(&lock);
        if (complete) { if (text[0] != '#') physical(text); }
        else usleep(5000);
    }
    return NULL;
}

/* Opens the feed once, at its end, with the thread that reads it while unhooked (lock held). */
static void watch(void)
{
    const char *path = getenv("LANMOUSE_INPUT_FEED");
    pthread_t thread;
    if (feed || !path || !(feed = fopen(path, "a+"))) return;
    fseek(feed, 0, SEEK_END);
    if (!pthread_create(&thread, NULL, unhooked, NULL)) pthread_detach(thread);
}

__attribute__((constructor)) static void loaded(void)
{
    pthread_mutex_lock(&lock);
    watch();
    pthread_mutex_unlock(&lock);
}

/* Low-level hooks run inside the installing thread's GetMessage, which returns 0 on WM_QUIT. */
int GetMessageW(MSG *msg, void *hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd; (void)min; (void)max;
    pid_t me = self();
    for (;;) {
        pthread_mutex_lock(&lock);
        for (int i = 0; i < 16; i++)
            if (quitFor[i] == me) {
                quitFor[i] = 0;
                pthread_mutex_unlock(&lock);
                memset(msg, 0, sizeof *msg);
                msg->message = 0x12;
                return 0;
            }
        char text[sizeof line];
        int complete = (hookThread[0] == me || hookThread[1] == me) && nextLine(text);
        pthread_mutex_unlock(&lock);
        if (complete) { if (text[0] != '#') physical(text); }
        else usleep(5000);
    }
}

int GetCursorPos(POINT *point)
{
    pthread_mutex_lock(&lock);
    *point = cursor;
    pthread_mutex_unlock(&lock);
    return 1;
}

int SetCursorPos(int x, int y)
{
    POINT p = {x, y};
    clip(&p);
    pthread_mutex_lock(&lock);
    cursor = p;
    pthread_mutex_unlock(&lock);
    return 1;
}

short GetAsyncKeyState(int vk)
{
    pthread_mutex_lock(&lock);
    short state = keys[vk & 0xFF] ? (short)0x8000 : 0;
    pthread_mutex_unlock(&lock);
    return state;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    if (info->cbSize != sizeof *info) { errno = 87; return 0; }
    pthread_mutex_lock(&lock);
    info->dwTime = lastInput;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Each injected event is written as the other computer's devices would receive it. */
uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) { errno = 87; return 0; }
    pthread_mutex_lock(&lock);
    const char *path = getenv("LANMOUSE_INPUT_INJECTED");
    if (!injected && path) injected = fopen(path, "a");
    int w, h;
    screen(&w, &h);
    uint32_t done = 0;
    for (; injected && done < count; done++) {
        INPUT *in = &inputs[done];
        if (in->type == 1) {
            int up = (in->u.ki.flags & 2) != 0;
            fprintf(injected, "%s 0x%X 0x%X %d\n", up ? "keyup" : "keydown", in->u.ki.vk, in->u.ki.scan, (int)(in->u.ki.flags & 1));
            setKey(in->u.ki.vk, !up);
            continue;
        }
        MOUSEINPUT *m = &in->u.mi;
        if (m->flags & 0x0001) {
            if (m->flags & 0x8000) {
                if (w <= 0) break;
                cursor.x = (int)((int64_t)m->dx * w / 65536);
                cursor.y = (int)((int64_t)m->dy * h / 65536);
                fprintf(injected, "moveto %d %d\n", cursor.x, cursor.y);
            } else {
                cursor.x += m->dx;
                cursor.y += m->dy;
                fprintf(injected, "move %d %d\n", m->dx, m->dy);
            }
            clip(&cursor);
        }
        static const uint32_t downFlag[6] = {0, 0x02, 0x08, 0x20, 0x80, 0x80};
        for (int b = 1; b <= 5; b++) {
            int applies = b > 3 ? (int)m->mouseData == b - 3 : 1;
            if (applies && (m->flags & downFlag[b])) { fprintf(injected, "down %d\n", b); setKey(buttonKey[b], 1); }
            if (applies && (m->flags & (downFlag[b] << 1))) { fprintf(injected, "up %d\n", b); setKey(buttonKey[b], 0); }
        }
        if (m->flags & 0x0800) fprintf(injected, "wheel %d\n", (int)m->mouseData);
        if (m->flags & 0x1000) fprintf(injected, "hwheel %d\n", (int)m->mouseData);
    }
    if (injected) fflush(injected);
    if (done) lastInput = ticks();
    pthread_mutex_unlock(&lock);
    if (done < count) errno = 5;
    return done;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)self(); }

void *GetModuleHandleW(const uint16_t *name) { return name ? NULL : dlopen(NULL, RTLD_LAZY); }

/* Returns the previous state, as Windows does (ES_CONTINUOUS before any request). */
uint32_t SetThreadExecutionState(uint32_t flags)
{
    static uint32_t previous = 0x80000000u;
    const char *path = getenv("LANMOUSE_POWER_LOG");
    FILE *log = path ? fopen(path, "a") : NULL;
    if (log) { fprintf(log, "power 0x%X %u\n", flags, ticks()); fclose(log); }
    uint32_t was = previous;
    if (flags & 0x80000000u) previous = flags;
    return was;
}
