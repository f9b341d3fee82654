/* Stand-in for Windows' cfgmgr32.dll (the Plug and Play configuration manager), built as libcfgmgr32.so
 * beside LorraVia.exe, where Mono finds it for "cfgmgr32.dll". Linux has no PnP device installation
 * to wait for, so CMP_WaitNoPendingInstallEvents reports that no install events are pending. */
#define WAIT_OBJECT_0 0

unsigned int CMP_WaitNoPendingInstallEvents(unsigned int timeout)
{
    (void)timeout;
    return WAIT_OBJECT_0;
}
