/*
 * Stand-in for the two user32.dll functions LauncherForm.DragWindow calls, for running the
 * launcher under Mono off Windows, where there is no user32. Both do nothing and report success,
 * so a press on the title bar no longer throws; the window is not dragged. The launcher's build
 * compiles this into libuser32.so beside Launcher.exe, which Mono loads for "user32.dll".
 */
int ReleaseCapture(void)
{
    return 1;
}

void *SendMessage(void *window, int message, void *wParam, void *lParam)
{
    return 0;
}
