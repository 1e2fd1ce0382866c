/*
 * Known failure kinds; None is zero, so a default value means no error.
 */
namespace Zalmevan.Installer
{
    public  enum knownErrors
    {
        None=0,
        MMACrashError=1,
        WinFallCreatorError=2
    }
}
