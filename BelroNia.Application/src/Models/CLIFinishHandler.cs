/*
 * Holds the outcome of a CLI run: a status code, a message, an optional status model and the
 * collected output lines, which start as an empty list.
 */
using BelroNia.Application.Interfaces;
using BelroNia.Application.Types;
using System.Collections.Generic;

namespace BelroNia.Application.Models;

public class CLIFinishHandler
{
    public CLIStatus ResultCode { get; set; }
    public string Message { get; set; } = "";
    public IStatusModel? StatusModel { get; set; }
    public List<string> OutputMessage { get; set; } = new();

}
