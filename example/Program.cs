/*
 * Runs two demonstrations: the custom policy retries an action that throws DivideByZeroException
 * twice and succeeds on its third run, and the configured default policy gives up on an action
 * that always times out, so the TimeoutException reaches the catch.
 */
using System;

class Program
{
    static void Main()
    {
        var attempts = 0;
        RetryPolicyHelper.GetCustomRetryPolicy().ExecuteAction(() =>
        {
            if (++attempts < 3)
                throw new DivideByZeroException();
        });
        Console.WriteLine("Custom policy: succeeded on attempt {0}", attempts);

        try
        {
            RetryPolicyHelper.GetDefaultPolicy("FixedIntervalDefault").ExecuteAction(() =>
            {
                throw new TimeoutException("The storage call timed out.");
            });
        }
        catch (TimeoutException ex)
        {
            Console.WriteLine("Default policy: gave up with '{0}'", ex.Message);
        }
    }
}
