/* Stand-in for the two calls the launcher makes to Windows' user32.dll (window drag).
 * Built as libuser32.so, found by Mono for "user32.dll"; it moves no window. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return 0; }
