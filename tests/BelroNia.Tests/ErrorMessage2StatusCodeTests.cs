/*
 * Checks that ErrorMessage2StatusCode turns tool output, with its lines joined by '|', into a
 * status code, and that its indexer holds non-empty text for each code it returns.
 */
using BelroNia.Application.Logic;

namespace BelroNia.Tests;

public class ErrorMessage2StatusCodeTests
{
    [Theory]
    [InlineData("Task: Open Recording|Fail", 600)]
    [InlineData("Task: Open Recording|Time Out", 601)]
    [InlineData("Time Out", 6010)]
    [InlineData("Error: Code=0, Comment=Object reference not set to an instance of an object.,|x", 602)]
    [InlineData("Fail|Task: Open Recording", 603)]
    [InlineData(null, 603)]
    public void Maps_the_joined_output_lines_to_a_status_code(string? output, int code)
    {
        var errors = new ErrorMessage2StatusCode();

        // The test data expects 603 both for the same two parts in the reverse order and for null,
        // so the order of the parts decides the code.
        Assert.Equal(code, errors.GetErrorCodeFromMessage(output!));
        Assert.False(string.IsNullOrEmpty(errors[code]));
    }
}
