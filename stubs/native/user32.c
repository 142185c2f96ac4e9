/*
 * Stand-in for user32.dll as cytaVel's TrayNotification uses it (FindWindow, SendMessage).
 * On Windows these find the Boost.IO tray program's window and send it WM_COPYDATA
 * notifications. The tray program is not here (no Win32 window system under Mono on Linux),
 * so FindWindow answers NULL ("no such window") and SendMessage delivers nothing and returns 0.
 * Reached through the dllmap in cytaVel.dll.config (stubs/native/native.targets builds it).
 *
 * C# imports (TrayNotification.cs):
 *   [DllImport("user32.dll")] IntPtr FindWindow(string lpClassName, string lpWindowName);
 *   [DllImport("user32.dll", CharSet = CharSet.Auto)]
 *     IntPtr SendMessage(IntPtr hwnd, Int32 msg, Int32 wparam, Int32 lparam);
 *     IntPtr SendMessage(IntPtr hwnd, Int32 msg, Int32 wparam, ref COPYDATASTRUCT cpyData);
 * Mono (ExactSpelling false) probes the plain name first and then the A/W-suffixed one, so the
 * plain, A and W names are all exported. Strings arrive as char* (Ansi/Auto = UTF-8 on Mono)
 * or UTF-16 for the W form; they are not read either way, so const void* is used.
 */
#include <stdint.h>
#include <stddef.h>

#define EXPORT __attribute__((visibility("default")))

typedef void *HWND;

/* The tray program's window does not exist here: no window matches any class/title. */
EXPORT HWND FindWindow(const void *lpClassName, const void *lpWindowName)
{
    (void)lpClassName;
    (void)lpWindowName;
    return NULL;
}

EXPORT HWND FindWindowA(const void *lpClassName, const void *lpWindowName)
{
    return FindWindow(lpClassName, lpWindowName);
}

EXPORT HWND FindWindowW(const void *lpClassName, const void *lpWindowName)
{
    return FindWindow(lpClassName, lpWindowName);
}

/*
 * LRESULT SendMessage(HWND, UINT msg, WPARAM (Int32 here), LPARAM (Int32 or COPYDATASTRUCT*)).
 * The last argument is an int or a pointer depending on the overload; intptr_t holds either
 * (on x86-64 both travel in a 64-bit register). There is no receiving window: nothing is
 * delivered and the result is 0, what Windows returns for an unhandled WM_COPYDATA.
 */
EXPORT intptr_t SendMessage(HWND hwnd, int32_t msg, int32_t wparam, intptr_t lparam)
{
    (void)hwnd;
    (void)msg;
    (void)wparam;
    (void)lparam;
    return 0;
}

EXPORT intptr_t SendMessageA(HWND hwnd, int32_t msg, int32_t wparam, intptr_t lparam)
{
    return SendMessage(hwnd, msg, wparam, lparam);
}

EXPORT intptr_t SendMessageW(HWND hwnd, int32_t msg, int32_t wparam, intptr_t lparam)
{
    return SendMessage(hwnd, msg, wparam, lparam);
}
