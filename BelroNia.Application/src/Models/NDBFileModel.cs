/*
 * Holds a path list, which the constructor creates empty, plus an IsFinished flag.
 */
using System.Collections.Generic;

namespace BelroNia.Application.Models;

public class NDBFileModel
{
    public NDBFileModel()
    {
        Paths = new List<string>();
    }
    public List<string> Paths { get; set; }

    public bool IsFinished { get; set; }
}
