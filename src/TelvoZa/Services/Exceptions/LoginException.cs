namespace TelvoZa.Services.Exceptions;

/// <summary>
/// A sign-in failure; ErrorMessages.Login turns its Failure into what the player reads.
/// </summary>
public class LoginException : Exception
{
    public LoginFailure Failure { get; }

    public LoginException(LoginFailure failure, Exception? innerException = null)
        : base($"Login failed: {failure}.", innerException)
    {
        Failure = failure;
    }
}
