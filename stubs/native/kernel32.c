/* Stands in for the Windows kernel32.dll export that the installer calls through DllImport
   (Program.cs: GetConsoleWindow). Built by 002_Zalmevan/installer.csproj into libkernel32.dll.so.
   A Linux terminal is no window the process owns, so there is no console window handle. */
#include <stddef.h>

void *GetConsoleWindow(void)
{
    return NULL;
}
