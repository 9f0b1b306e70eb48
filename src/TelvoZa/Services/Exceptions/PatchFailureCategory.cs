namespace TelvoZa.Services.Exceptions;

public enum PatchFailureCategory
{
    Unknown,
    Network,
    ChecksumMismatch,
    DiskSpace,
    AccessDeniedOrAntivirus
}
