namespace TelvoZa.Services.Exceptions;

public enum LoginFailure
{
    Rejected,
    Required,
    InvalidCredentials,
    Banned,
    NoActiveTest,
    Busy,
    Expired,
    RefreshRejected,
    InvalidResponse,
    SaveFailed
}
