/*
 * Argument object for process updates. Its nullable counts and RecordId let a sender leave values
 * unset, and the elapsed time is passed as preformatted text.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.Logic;

public class ProccessHandlerArgs
{
    public string ParentId { get; set; }
    public bool IsProcess { get; set; }
    public int? RecordId { get; set; }

    public int Process { get; set; }
    public int? Total { get; set; }
    public int? Failed { get; set; }

    public int? Success { get; set; }

    public int Status { get; set; }

    public string TimeElapsed { get; set; }

    public RecordProgress RecordProgress { get; set; }
}
