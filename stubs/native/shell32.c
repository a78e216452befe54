/* STAND-IN for the shell32.dll and user32.dll entries that SentinelSystemControl's FileIcon calls.
 * There is no Windows shell here: no file has an icon, and there is no COM, so SHGetImageList
 * answers failure. Mapped by SentinelSystemControl.exe.config. */
#include <stddef.h>

#define E_FAIL 0x80004005u

unsigned int ExtractIconEx(const char *libName, int iconIndex, void **largeIcon, void **smallIcon, int nIcons)
{
    return 0;
}

void *SHGetFileInfo(const char *path, unsigned int attributes, void *info, unsigned int size, unsigned int flags)
{
    return NULL;
}

unsigned int SHGetImageList(unsigned int imageList, void *riid, void **ppv)
{
    *ppv = NULL;
    return E_FAIL;
}

void *ExtractIcon(void *instance, const char *exeFileName, int iconIndex)
{
    return NULL;
}

int DestroyIcon(void *icon)
{
    return 1;
}
