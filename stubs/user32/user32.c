/* Stand-in for the user32 entries that Mono's libMonoSupportW lacks (ShowWindow, FlashWindowEx,
   ReleaseCapture). There is no Windows window manager here, so each call just reports success.
   Built by src/Belridex.csproj into the output folder; mapped in src/App.config. */
int ShowWindow(void *hwnd, int cmd) { return 1; }
int FlashWindowEx(void *info) { return 1; }
int ReleaseCapture(void) { return 1; }
