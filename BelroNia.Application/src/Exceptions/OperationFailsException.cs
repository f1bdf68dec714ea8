/*
 * Exception that puts a fixed prefix before any message the caller supplies.
 */
namespace BelroNia.Application.Exceptions;

public class OperationFailsException : Exception
{
    public OperationFailsException()
    {
    }

    public OperationFailsException(string message) : base($"Opoeratio Fails Error: {message}")
    {
    }
}
