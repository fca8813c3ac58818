/*
 * Test stand-in for Windows' kernel32.dll. Transcriber.EnsureBackends first
 * calls SetDllDirectoryW, which Linux lacks; this lets that call succeed.
 * It does nothing else.
 *
 * Build: gcc -shared -fPIC -O2 -o kernel32.dll kernel32.c
 */

/* Win32 BOOL SetDllDirectoryW(LPCWSTR): ignores the path, returns TRUE. */
int SetDllDirectoryW(const void *path)
{
    (void)path;
    return 1;
}
