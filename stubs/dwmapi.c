/* Stand-in for the Windows dwmapi.dll on Linux, with the function that dm-procs imports. X has no
   cloaking, so the query fails as it does where no compositor runs, and writes nothing. */
#define DWM_E_COMPOSITIONDISABLED ((int)0x80263001)

int DwmGetWindowAttribute(void *w, int attr, void *value, int size)
{
    return DWM_E_COMPOSITIONDISABLED;
}
