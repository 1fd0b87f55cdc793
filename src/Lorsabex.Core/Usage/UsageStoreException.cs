namespace Lorsabex.Core.Usage;

/// <summary>
/// An error raised by the usage store. <see cref="FailureKind"/> members are
/// stable codes friendly text is keyed on.
/// </summary>
public sealed class UsageStoreException : Exception
{
    public UsageStoreException(
        UsageStoreFailureKind failureKind,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        FailureKind = failureKind;
    }

    public UsageStoreFailureKind FailureKind { get; }
}
