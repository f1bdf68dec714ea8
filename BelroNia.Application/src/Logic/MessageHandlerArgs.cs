/*
 * Two argument types of the same shape, each carrying a message text and an exception.
 */
namespace BelroNia.Application.Logic;

public class MessageHandlerArgs
{
    public string Message { get; set; }
    public Exception Exception { get; set; }
}

public class ExitHandlerArgs
{
    public string Message { get; set; }
    public Exception Exception { get; set; }
}
