namespace DormeVia.Storage.Abstractions;

/// <summary>
/// A storage operation failed; the SDK's own error, where there is one, is the inner exception.
/// </summary>
public class StorageException : Exception
{
    public StorageException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}

/// <summary>
/// The destination object exists and overwrite was not allowed.
/// </summary>
public sealed class DuplicatedObjectException() : StorageException("The object already exists.");

/// <summary>
/// The requested object does not exist.
/// </summary>
public sealed class ObjectNotFoundException() : StorageException("The object was not found.");
