/* Stand-in for Windows' user32.dll (the desktop API), built as libuser32.so next to the exe so
   that Mono finds the three functions the launcher imports. There is no Windows desktop here:
   each call reports success. */
int SetProcessDPIAware(void) { return 1; }
int ShowWindow(void *window, int command) { return 1; }
int SetForegroundWindow(void *window) { return 1; }
