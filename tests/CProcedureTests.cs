/*
 * Each test runs a procedure through CHost, which adds the arguments, appends an OUTPUT parameter
 * and makes the call. The test then reads the return value, done status, message and output of
 * that same call.
 */
using System;
using System.Text;
using Xunit;

/// <summary>
/// Drives the procedures through the example host, as the server would call them.
/// </summary>
public class CProcedureTests
{
    /// <summary>
    /// Asserts that the call succeeded (no message, return 0, done status 0x01). A null result
    /// therefore means the procedure set its OUTPUT parameter to NULL.
    /// </summary>
    private static String Output(String proc, params String[] args)
    {
        int retval;
        CHost host = CHost.Run(proc, args, out retval);

        Assert.Null(host.GetMessage());
        Assert.Equal(0, retval);
        Assert.Equal(0x01, host.GetDoneStatus());
        return host.GetOutput();
    }

    [Fact]
    public void FormatExpandsGroupsOfTheFirstMatch()
    {
        // In the first match, group 2 is "Smith" and group 1 is "John", so "$2, $1" gives "Smith,
        // John".
        Assert.Equal("Smith, John", Output("xp_regex_format", "John Smith", @"(\w+) (\w+)", "$2, $1"));
    }

    [Fact]
    public void SplitReturnsTheNumberedPiece()
    {
        // Pieces are numbered from 1: "a,b,c" splits into a, b and c, and piece 2 is "b".
        Assert.Equal("b", Output("xp_regex_split", "a,b,c", ",", "2"));
    }

    [Fact]
    public void ReplaceReplacesEveryMatch()
    {
        // Both "1" and "22" match, so each becomes "#".
        Assert.Equal("a#b#c", Output("xp_regex_replace", "a1b22c", @"\d+", "#"));
    }

    [Fact]
    public void MatchTellsMatchedFromFailed()
    {
        Assert.Equal("Matched", Output("xp_regex_match", "hello", "h.*o"));
        Assert.Equal("Failed", Output("xp_regex_match", "hello", "x"));
    }

    [Fact]
    public void VersionIsSevenInTheTopByte()
    {
        Assert.Equal(7u, Module.__GetXpVersion() >> 24);
    }

    [Fact]
    public void CountersCountCallsHitsAndMisses()
    {
        int retval;
        // A fresh Guid gives input no earlier split has used, so its first split counts as a miss
        // and its second as a hit.
        String input = Guid.NewGuid().ToString();

        CHost.Run("xp_regex_match", new String[] { "a", "a" }, out retval);
        long calls = CHost.ReadCounter("Total Calls");
        long hits = CHost.ReadCounter("Split Cache Hits");
        long misses = CHost.ReadCounter("Split Cache Misses");

        // With the OUTPUT parameter this call has only 2 parameters and fails, yet it still counts
        // among the 3 calls expected.
        CHost.Run("xp_regex_match", new String[] { "a" }, out retval);
        Output("xp_regex_split", input, "-", "1");
        Output("xp_regex_split", input, "-", "2");

        Assert.Equal(calls + 3, CHost.ReadCounter("Total Calls"));
        Assert.Equal(hits + 1, CHost.ReadCounter("Split Cache Hits"));
        Assert.Equal(misses + 1, CHost.ReadCounter("Split Cache Misses"));
        // Compared as an absolute value, not a difference from the baseline.
        Assert.Equal(1, CHost.ReadCounter("Split Cache Creations"));
    }

    [Theory]
    [InlineData("xp_regex_match", new String[] { "hello" }, "This procedure takes 3 parameters")]
    [InlineData("xp_regex_match", new String[] { "hello", "(" }, "Error creating regex. Check syntax.")]
    [InlineData("xp_regex_split", new String[] { "a,b", ",", "x" }, "The split number (the third parameter) must be an INT")]
    [InlineData("xp_regex_replace", new String[] { "NULL", "a", "b" }, "Value cannot be null. Parameter name: input")]
    public void ErrorsEndTheCallWithMessage20001(String proc, String[] args, String text)
    {
        int retval;
        CHost host = CHost.Run(proc, args, out retval);

        Assert.Equal(1, retval);
        Assert.Equal(0x03, host.GetDoneStatus());
        // Newlines in the message become spaces so it compares as one line.
        Assert.Equal("Msg 20001, Level 16: An exception occurred: " + text, host.GetMessage().Replace(Environment.NewLine, " "));
    }

    [Fact]
    public void LastParameterMustBeOutput()
    {
        // Built by hand with only three parameters, so the last one is not an OUTPUT parameter.
        CHost host = new CHost();

        host.AddArgument("hello");
        host.AddArgument("h");
        host.AddArgument("x");

        Assert.Equal(1, host.Call("xp_regex_match"));
        Assert.Equal(0x03, host.GetDoneStatus());
        Assert.Equal("Msg 20001, Level 16: An exception occurred: The last parameter should be an OUTPUT parameter", host.GetMessage());
    }

    [Fact]
    public void SplitNumberOutsideThePiecesGivesNull()
    {
        // "a,b" has two pieces, so 0 and 3 lie outside them.
        Assert.Null(Output("xp_regex_split", "a,b", ",", "0"));
        Assert.Null(Output("xp_regex_split", "a,b", ",", "3"));
    }

    [Fact]
    public void FormatWithNoMatchLeavesTheOutputUnset()
    {
        CHost host = new CHost();

        host.AddArgument("abc");
        host.AddArgument("x");
        host.AddArgument("$0");
        // Presetting the OUTPUT parameter to "unset" shows whether the procedure left it alone.
        host.AddParameter(0xA7, 8000, Encoding.Default.GetBytes("unset"), true);

        Assert.Equal(0, host.Call("xp_regex_format"));
        Assert.Equal("unset", host.GetOutput());
    }

    [Fact]
    public void UnicodeInputKeepsItsTextInUnicodeOutput()
    {
        // The N'…' first argument makes Run declare the OUTPUT parameter as nvarchar, so "ü" comes
        // back as Unicode.
        Assert.Equal("ü", Output("xp_regex_split", "N'äöü'", "ö", "2"));
    }

    [Fact]
    public void SplitCacheKeepsInputAndPatternApart()
    {
        Assert.Equal("1", Output("xp_regex_split", "1,2", ",", "1"));
        // "1,"+"2," joins to the same "1,2," as "1,2"+",", so a joined cache key would return the
        // first call's pieces.
        Assert.Equal("1,", Output("xp_regex_split", "1,", "2,", "1"));
    }
}
