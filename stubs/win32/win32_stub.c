/*
 * Stand-in for the Win32 desktop calls the checker makes (kernel32 GetConsoleWindow; user32 ShowWindow,
 * GetWindowText, GetForegroundWindow, GetClassName, SendMessage, IsWindowVisible, EnumChildWindows;
 * shcore GetProcessDpiAwareness). Built into libwin32stub.so and mapped by dllmap in the exe's .config
 * on non-Windows only. It answers as a desktop with no console window and no foreground dialog, and
 * with no DPI scaling of its own, so the code runs as written.
 */
#include <stddef.h>
#include <stdint.h>

void *GetConsoleWindow(void) { return NULL; }
int ShowWindow(void *hwnd, int cmd) { (void)hwnd; (void)cmd; return 0; }
void *GetForegroundWindow(void) { return NULL; }
int IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }
int EnumChildWindows(void *hwnd, void *proc, intptr_t lparam) { (void)hwnd; (void)proc; (void)lparam; return 0; }

/* 没有窗口：文字 / 类名都是空串 */
static int empty_text(uint16_t *buf, int n) { if (buf != NULL && n > 0) buf[0] = 0; return 0; }
int GetClassName(void *hwnd, uint16_t *buf, int n) { (void)hwnd; return empty_text(buf, n); }
int GetClassNameW(void *hwnd, uint16_t *buf, int n) { (void)hwnd; return empty_text(buf, n); }
int GetWindowText(void *hwnd, uint16_t *buf, int n) { (void)hwnd; return empty_text(buf, n); }
int GetWindowTextW(void *hwnd, uint16_t *buf, int n) { (void)hwnd; return empty_text(buf, n); }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wp, void *lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 0; }
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wp, void *lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 0; }

/* S_OK，进程「不感知 DPI」：系统自己缩放，程序不再放大 */
int GetProcessDpiAwareness(void *process, int *value) { (void)process; if (value != NULL) *value = 0; return 0; }
