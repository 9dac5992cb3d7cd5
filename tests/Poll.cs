using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Bounded waits for the tests.</summary>
    static class Poll
    {
        /// <summary>Waits until the condition holds, at most 10 seconds, then asserts it.</summary>
        public static void Until(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), "timed out waiting for " + what);
        }
    }
}
