/* Stands in for the Windows user32.dll exports that the installer calls through DllImport
   (Program.cs: ShowWindow; Installer.cs and RetryOrCancelPopup.cs: MessageBox). Built by
   002_Zalmevan/installer.csproj into libuser32.dll.so. There is no window system: ShowWindow changes
   nothing, and MessageBox writes the caption and text to stderr and reads the answer from stdin. */
#include <stdio.h>

#define MB_TYPEMASK 0x0000000F
#define MB_OKCANCEL 0x00000001
#define MB_YESNO 0x00000004
#define MB_RETRYCANCEL 0x00000005
#define IDOK 1
#define IDCANCEL 2
#define IDRETRY 4
#define IDYES 6
#define IDNO 7

/* Returns whether the window was visible before: no window is. */
int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}

int MessageBox(void *hWnd, const char *text, const char *caption, unsigned int type)
{
    char answer[16] = "";
    unsigned int buttons = type & MB_TYPEMASK;
    fprintf(stderr, "[%s] %s\n", caption ? caption : "", text ? text : "");
    if (buttons == MB_YESNO)
        fprintf(stderr, "(y/n) ");
    else if (buttons == MB_RETRYCANCEL)
        fprintf(stderr, "(r = retry, c = cancel) ");
    else if (buttons == MB_OKCANCEL)
        fprintf(stderr, "(o = ok, c = cancel) ");
    else
        return IDOK;
    /* No answer (stdin closed) counts as the negative button. */
    if (fgets(answer, sizeof answer, stdin) == NULL)
        answer[0] = '\0';
    switch (buttons)
    {
    case MB_YESNO:
        return answer[0] == 'y' || answer[0] == 'Y' ? IDYES : IDNO;
    case MB_RETRYCANCEL:
        return answer[0] == 'r' || answer[0] == 'R' ? IDRETRY : IDCANCEL;
    default:
        return answer[0] == 'o' || answer[0] == 'O' ? IDOK : IDCANCEL;
    }
}
