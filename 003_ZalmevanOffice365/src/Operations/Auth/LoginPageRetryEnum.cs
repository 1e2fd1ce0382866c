namespace Zalmevan.Office365.Operations.Auth
{
    /// <summary>
    /// The errorId of the /login/retry page (LoginController.Retry picks its message by this id).
    /// </summary>
    public enum LoginPageRetryEnum
    {
        UnauthorizedUser = 1,
        AuthError = 2,
        DbError = 3,
        UserDisabled = 4,
        ProductNotSetUp = 5
    }
}
