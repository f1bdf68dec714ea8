/*
 * Exception that puts a preset error prefix before any supplied message.
 */
namespace BelroNia.Application.Exceptions;

public class PresetException : Exception
{
    public PresetException()
    {
    }

    public PresetException(string message) : base($"Preset Error: {message}")
    {
    }
}
