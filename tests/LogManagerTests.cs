/*
 * Checks that each Write call appends a line ending in the class, the method and the message, and
 * that without a sender or method name the calling method's name is written.
 */
using System.IO;
using System.Linq;
using GalaxyBookManager;
using Xunit;

public class LogManagerTests
{
    [Fact]
    public void WriteAppendsOneLineWithTheSendersClassTheMethodAndTheMessage()
    {
        LogManager.Instance.Write(this, "first message", "Method");
        LogManager.Instance.Write("second message");

        var lines = File.ReadAllLines(LogManager.Instance.LogFilePath);
        Assert.EndsWith("LogManagerTests.Method - first message", lines.Last(x => x.Contains("first message")));
        Assert.EndsWith("] WriteAppendsOneLineWithTheSendersClassTheMethodAndTheMessage - second message", lines.Last(x => x.Contains("second message")));
    }
}
