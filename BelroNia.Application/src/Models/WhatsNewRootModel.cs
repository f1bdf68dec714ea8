/*
 * The root object holding the WhatIsNew entries; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace BelroNia.Application.Models;

public class WhatsNewRootModel
{
    public List<WhatsNewModel> WhatIsNew { get; set; } = new();
}
