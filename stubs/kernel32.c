/* Stand-in for the three kernel32.dll calls that Installer1 imports, for Mono off Windows.
 * The build compiles it into libkernel32.so; SetupClass.dll.config maps kernel32.dll to it. */
#include <stdlib.h>
#include <string.h>

/* The system locale is the one LANG names, in Windows form: zh_TW.UTF-8 gives zh-TW.
 * Returns the length written counting the NUL, or 0 when LANG is unset or empty. */
int GetSystemDefaultLocaleName(char *lpLocaleName, int cchLocaleName)
{
    const char *lang = getenv("LANG");
    if (lang == NULL || *lang == '\0')
        return 0;
    int n = (int)strcspn(lang, ".@");
    if (n + 1 > cchLocaleName)
        return 0;
    for (int i = 0; i < n; i++)
        lpLocaleName[i] = lang[i] == '_' ? '-' : lang[i];
    lpLocaleName[n] = '\0';
    return n + 1;
}

/* There is no file system redirection here: both calls succeed and change nothing. */
int Wow64DisableWow64FsRedirection(void **oldValue)
{
    return 1;
}

int Wow64RevertWow64FsRedirection(void *oldValue)
{
    return 1;
}
