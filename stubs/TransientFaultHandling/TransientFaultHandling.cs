// Stand-in for Enterprise Library's Transient Fault Handling Application Block, which no registry here serves:
// only the members that src/ and example/ call, written from those callers.
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Microsoft.Practices.TransientFaultHandling;

namespace Microsoft.Practices.TransientFaultHandling
{
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    public delegate bool ShouldRetry(int retryCount, Exception lastException, out TimeSpan delay);

    public abstract class RetryStrategy
    {
        /// <summary>
        /// The name is dropped in this stub, whereas the library's RetryStrategy keeps it as its
        /// Name property.
        /// </summary>
        protected RetryStrategy(string name, bool firstFastRetry)
        {
            FastFirstRetry = firstFastRetry;
        }

        public bool FastFirstRetry { get; }

        public abstract ShouldRetry GetShouldRetry();
    }

    public class RetryingEventArgs : EventArgs
    {
        public RetryingEventArgs(int currentRetryCount, TimeSpan delay, Exception lastException)
        {
            CurrentRetryCount = currentRetryCount;
            Delay = delay;
            LastException = lastException;
        }

        public int CurrentRetryCount { get; }
        public TimeSpan Delay { get; }
        public Exception LastException { get; }
    }

    public class RetryPolicy
    {
        private readonly ITransientErrorDetectionStrategy errorDetectionStrategy;
        private readonly RetryStrategy retryStrategy;

        /// <summary>
        /// This stub does no null checks, whereas the library's constructor throws
        /// ArgumentNullException for a null strategy.
        /// </summary>
        public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, RetryStrategy retryStrategy)
        {
            this.errorDetectionStrategy = errorDetectionStrategy;
            this.retryStrategy = retryStrategy;
        }

        public event EventHandler<RetryingEventArgs> Retrying;

        public void ExecuteAction(Action action)
        {
            var shouldRetry = retryStrategy.GetShouldRetry();
            for (var retryCount = 0; ; retryCount++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception ex)
                {
                    TimeSpan delay;
                    if (!errorDetectionStrategy.IsTransient(ex) || !shouldRetry(retryCount, ex, out delay))
                        throw;
                    if (retryCount == 0 && retryStrategy.FastFirstRetry)
                        delay = TimeSpan.Zero;
                    Retrying?.Invoke(this, new RetryingEventArgs(retryCount + 1, delay, ex));
                    Thread.Sleep(delay);
                }
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling
{
    // Also the handler of the config section RetryPolicyConfiguration: it hands back the section's XML.
    public class RetryPolicyFactory : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section) => section;

        public static RetryPolicy GetRetryPolicy<T>(string name) where T : ITransientErrorDetectionStrategy, new()
        {
            var section = (XmlNode)ConfigurationManager.GetSection("RetryPolicyConfiguration");
            var element = section.SelectNodes("fixedInterval").Cast<XmlElement>().First(e => e.GetAttribute("name") == name);
            return new RetryPolicy(new T(), new FixedInterval(
                name, int.Parse(element.GetAttribute("maxRetryCount")), TimeSpan.Parse(element.GetAttribute("retryInterval"))));
        }
    }

    internal class FixedInterval : RetryStrategy
    {
        private readonly int retryCount;
        private readonly TimeSpan retryInterval;

        public FixedInterval(string name, int retryCount, TimeSpan retryInterval)
            : base(name, false)
        {
            this.retryCount = retryCount;
            this.retryInterval = retryInterval;
        }

        public override ShouldRetry GetShouldRetry() => (int currentRetryCount, Exception lastException, out TimeSpan interval) =>
        {
            interval = retryInterval;
            return currentRetryCount < retryCount;
        };
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.AzureStorage
{
    public class StorageTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        /// <summary>
        /// Only timeouts and closed connections count as transient in this stub, whereas the
        /// library's strategy also recognizes other storage and network failures.
        /// </summary>
        public bool IsTransient(Exception ex) => ex is TimeoutException
            || ex is WebException web && (web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ConnectionClosed);
    }
}
