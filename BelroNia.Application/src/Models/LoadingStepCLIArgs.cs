/*
 * Holds a step number together with its list of messages, which starts empty.
 */
using System.Collections.Generic;

namespace BelroNia.Application.Models;

public class LoadingStepCLIArgs
{
    public int Step { get; set; }
    public List<string> Messages { get; set; } = new();
}
