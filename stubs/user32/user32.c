/* Stand-in for Windows' user32.dll, which Mono does not have: SetForegroundWindow, the one call
   helloShield makes. Form.Activate has already raised the window, so this only reports success
   for a real handle. Built as libuser32.dll.so beside the exe, the name Mono probes. */
int SetForegroundWindow(void *hWnd)
{
    return hWnd != 0;
}
