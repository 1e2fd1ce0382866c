/*
 * Two choices, Retry as 1 and Cancel as 2, with no member for zero.
 */
namespace installer.Native
{
    public enum RetryOrCancel
    {
        Retry = 1,
        Cancel = 2
    }
}
