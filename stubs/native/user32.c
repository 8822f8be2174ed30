/*
 * Stand-in for user32.dll under Mono on Linux, built into liblanmouse-standin.so by the App's
 * build and mapped by the dllmap in LanMouse.App.exe.config (os="!windows"); Windows keeps the
 * real user32. This file answers the calls of the app's non-input code; stubs/native/input.c
 * answers the input calls.
 *
 * FileClipboardBridge's ClipboardListener: Linux has no clipboard format listener, so the
 * registration reports failure (FALSE) and the bridge's 150 ms poll carries clipboard changes.
 */
int AddClipboardFormatListener(void *hwnd) { (void)hwnd; return 0; }

int RemoveClipboardFormatListener(void *hwnd) { (void)hwnd; return 0; }
