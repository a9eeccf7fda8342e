using System;
using System.Threading;

namespace Updater
{
    /// <summary>
    /// Waits for the host process to release its single-instance mutex, treating an
    /// <see cref="AbandonedMutexException"/> as a successful release.
    /// </summary>
    public static class HostReleaseWaiter
    {
        public enum Result
        {
            Released = 0,
            AbandonedTreatedAsReleased = 1,
            TimedOut = 2,
        }

        /// <summary>
        /// Executes the supplied wait delegate and translates the outcome into a <see cref="Result"/>.
        /// </summary>
        /// <param name="waitFunc">Returns true once the host releases its mutex, or false on timeout.</param>
        /// <param name="timeoutMs">Maximum wait in milliseconds.</param>
        public static Result Wait(Func<int, bool> waitFunc, int timeoutMs)
        {
            // Only AbandonedMutexException is translated below; any other exception from waitFunc
            // reaches the caller.
            if (waitFunc == null) throw new ArgumentNullException(nameof(waitFunc));

            try
            {
                bool released = waitFunc(timeoutMs);
                return released ? Result.Released : Result.TimedOut;
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the host exited without releasing it; the host is gone,
                // so the caller may proceed.
                return Result.AbandonedTreatedAsReleased;
            }
        }
    }
}
