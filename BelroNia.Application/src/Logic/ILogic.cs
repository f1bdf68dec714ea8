namespace BelroNia.Application.Logic
{
    /// <summary>
    /// Declares no members, so any class can implement it as is.
    /// </summary>
    public interface ILogic
    {
    }
}
