/*
 * Tests the retry policies by what they do. Runs counts how often an always-failing action
 * executes before the policy rethrows that same exception instance, so a result of n means n − 1
 * retries. The custom policy and strategy, and the configured FixedIntervalDefault policy, are
 * each checked for which errors they retry, how many times they retry and with what delays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using Xunit;

public class RetryPolicyTests
{
    private class DerivedDivideByZeroException : DivideByZeroException
    {
    }

    private static int Runs(Microsoft.Practices.TransientFaultHandling.RetryPolicy policy, Exception error)
    {
        var runs = 0;
        Assert.Same(error, Record.Exception(() => policy.ExecuteAction(() =>
        {
            runs++;
            throw error;
        })));
        return runs;
    }

    [Fact]
    public void CustomPolicyRetriesOnlyItsExactTypesAndTracesEachRetry()
    {
        // The helper's trace source is private, so the test reads it by reflection and adds a
        // listener that captures each retry message.
        var trace = (TraceSource)typeof(RetryPolicyHelper).GetField("Trace", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var log = new StringWriter();
        trace.Listeners.Add(new TextWriterTraceListener(log));

        Assert.Equal(4, Runs(RetryPolicyHelper.GetCustomRetryPolicy(), new IndexOutOfRangeException("lost")));
        trace.Flush();
        // Four runs mean three retries. The first retry reports a zero delay, and the third
        // reports a delay under ten seconds.
        Assert.Contains("Retry - Count: 1, Delay: 00:00:00, Exception: lost", log.ToString());
        Assert.Contains("Retry - Count: 3, Delay: 00:00:0", log.ToString());

        // A DivideByZeroException subclass is not retried, so it runs once.
        Assert.Equal(1, Runs(RetryPolicyHelper.GetCustomRetryPolicy(), new DerivedDivideByZeroException()));
    }

    [Fact]
    public void CustomStrategyJittersWithinTwentyPercentAndStopsAtItsCount()
    {
        var shouldRetry = new CustomRetryStrategy().GetShouldRetry();
        TimeSpan delay;
        for (var count = 0; count < 3; count++)
        {
            Assert.True(shouldRetry(count, null, out delay));
            Assert.InRange(delay.TotalMilliseconds, 800, 1200);
        }
        Assert.False(shouldRetry(3, null, out delay));
        Assert.False(new CustomRetryStrategy(0, TimeSpan.FromSeconds(1)).GetShouldRetry()(0, null, out delay));
    }

    [Fact]
    public void DefaultPolicyFromConfigRetriesStorageTimeoutsOnly()
    {
        Assert.Equal(3, Runs(RetryPolicyHelper.GetDefaultPolicy("FixedIntervalDefault"), new TimeoutException()));
        Assert.Equal(1, Runs(RetryPolicyHelper.GetDefaultPolicy("FixedIntervalDefault"),
            new WebException("refused", WebExceptionStatus.ConnectFailure)));
    }
}
