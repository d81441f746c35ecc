/*
 * Builds retry policies for the Transient Fault Handling block. One policy is read from
 * configuration and uses the storage error detection strategy. The other is built in code and
 * retries only on listed exception types, with a jittered fixed delay.
 * CustomTransientErrorDetectionStrategy decides whether an exception is retried, and
 * CustomRetryStrategy decides how often and how long to wait. RetryPolicyHelper combines them into
 * a RetryPolicy and attaches a handler that traces each retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.AzureStorage;
using Microsoft.Practices.TransientFaultHandling;


public class CustomTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
{

    private List<Type> exceptionTypesToRetry;
    public CustomTransientErrorDetectionStrategy(List<Type> exceptionTypes)
    {
        this.exceptionTypesToRetry = exceptionTypes;
    }

    /// <summary>
    /// Contains compares the exact runtime type, so an exception derived from a listed type is not
    /// treated as transient.
    /// </summary>
    public bool IsTransient(Exception ex)
    {
        //Only retries for the configured exception types
        if (exceptionTypesToRetry.Contains(ex.GetType()))
        {
            return true;
        }
        else
            return false;
    }
}
public class CustomRetryStrategy : RetryStrategy
{

    //Define the default delegate to return a ShouldRetry instance
    private static ShouldRetry defaultShouldRetry;

    /// <summary>
    /// These defaults of three retries and 1000 ms hold only when the parameterless constructor is
    /// used.
    /// </summary>
    private readonly int retryCount = 3;
    private readonly TimeSpan retryInterval = TimeSpan.FromMilliseconds(1000);  
    public CustomRetryStrategy()
        : base("customRetryStrategy", true)
    {
    }
    public CustomRetryStrategy(int retryCount, TimeSpan retryInterval)
        : base("customRetryStrategy", true)
    {
        this.retryCount = retryCount;
        this.retryInterval = retryInterval;
    }
    public override ShouldRetry GetShouldRetry()
    {
        //If retry count is set to 0, no need for retry, return ShouldRetry with retryis set to false
        if (retryCount == 0)
        {

            // The no-retry delegate wraps a static method, so it is created once and cached in a
            // static field shared by all instances.
            if (defaultShouldRetry == null)
                defaultShouldRetry = new ShouldRetry(DefaultShouldRetry);
            return defaultShouldRetry;
        }
        else
            return new ShouldRetry(ShouldRetry);
    }
    private static bool DefaultShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan interval)
    {
        interval = TimeSpan.Zero;
        return false;
    }
    private bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan interval)
    {
        // With retryCount 3, counts 0 to 2 return true and a count of 3 stops retrying.
        if (currentRetryCount < this.retryCount)
        {
            //Calculate the delta between retries roughly based on retryInterval and include a 20% margin of error
            var random = new Random();
            // For 1000 ms this calls Random.Next(800, 1200), whose upper bound is exclusive,
            // giving a delay of 800 to 1199 ms.
            interval = TimeSpan.FromMilliseconds(random.Next((int)(retryInterval.TotalMilliseconds * 0.8), (int)(retryInterval.TotalMilliseconds * 1.2)));
            return true;
        }
        else
        {
            interval = TimeSpan.Zero;
            return false;
        }

    }
}
public class RetryPolicyHelper
{
    private static readonly TraceSource Trace = new TraceSource("TraceSource_Azure", SourceLevels.Information);
    /// <summary>
    /// To get default retry policy
    /// </summary>
    /// <param name="name">Name of the retry policy in the configuration</param>
    /// <returns>RetryPolicy</returns>
    public static RetryPolicy GetDefaultPolicy(string name)
    {
        RetryPolicy retryPolicy;
        try
        {
            // Looks up the named policy in configuration. A missing configuration section shows up
            // as the NullReferenceException caught below.
            retryPolicy = RetryPolicyFactory.GetRetryPolicy<StorageTransientErrorDetectionStrategy>(name);
            retryPolicy.Retrying += new EventHandler<RetryingEventArgs>(retryPolicy_Retrying);
        }
        catch (NullReferenceException)
        {
            throw new Exception("Unable to read transient fault handling behaviour from web.config file - section for TransientFaultHandling could be missing.");
        }

        return retryPolicy;
    }

    public static RetryPolicy GetCustomRetryPolicy()
    {
        // Only these two exception types are retried, with the default three retries at roughly
        // one second apart.
        var customstrategy = new CustomTransientErrorDetectionStrategy(new List<Type> { typeof(DivideByZeroException), typeof(IndexOutOfRangeException) });
        var retryPolicy = new RetryPolicy(customstrategy, new CustomRetryStrategy());
        retryPolicy.Retrying += new EventHandler<RetryingEventArgs>(retryPolicy_Retrying);
        return retryPolicy;
    }
    /// <summary>
    /// Log the retry message to the trace source
    /// </summary>
    /// <param name="sender">RetryPolicy instance</param>
    /// <param name="e">Retrying event arguments</param>
    private static void retryPolicy_Retrying(object sender, RetryingEventArgs e)
    {
        // Runs before each retry with the attempt count, the chosen delay and the message of the
        // exception that caused the retry. The event is traced at Information level, which the
        // source's Information level lets through.
        var errorMessage = string.Format(
                                        "Retry - Count: {0}, Delay: {1}, Exception: {2}",
                                        e.CurrentRetryCount,
                                        e.Delay,
                                        e.LastException.Message);
        Trace.TraceEvent(TraceEventType.Information, 0, errorMessage);
    }
}
