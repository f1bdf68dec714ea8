/*
 * Pairs a ProcessAction with the id it applies to; the ProcessAction property simply reads back
 * Action.
 */
using BelroNia.Application.Types;

public class SyncProcessModel
{
    public ProcessAction Action { get; set; }
    public string Id { get; set; }
    public ProcessAction ProcessAction { get { return this.Action; } }
}
