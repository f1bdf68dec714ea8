/*
 * Holds a pair of double bounds, Min and Max, both zero by default.
 */
namespace BelroNia.Application.Models;

public class MinMaxModel
{
    public double Min { get; set; }
    public double Max { get; set; }
}
