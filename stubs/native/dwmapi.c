/*
 * Stand-in for dwmapi.dll: X11 has no desktop window manager to compose a dark title bar, so
 * DwmSetWindowAttribute accepts the request and reports success (S_OK).
 */
int DwmSetWindowAttribute(void *hwnd, unsigned int attribute, const void *value, unsigned int size) {
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0;
}
