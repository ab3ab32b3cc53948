/*
 * Polls a condition every 50 ms until it holds, throwing TimeoutException after the given seconds;
 * the synchronous overload wraps its result in a completed task.
 */
using System;
using System.Threading.Tasks;

namespace MelsaTix.Tests
{
    public static class Wait
    {
        public static Task Until(Func<bool> condition, int seconds = 30) => Until(() => Task.FromResult(condition()), seconds);

        public static async Task Until(Func<Task<bool>> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                // Before the deadline a throwing condition counts as not yet met; after it, the
                // filter fails and the exception escapes.
                try
                {
                    if (await condition())
                    {
                        return;
                    }
                }
                catch (Exception) when (DateTime.UtcNow < end)
                {
                }
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("condition not met within " + seconds + " s");
                }
                await Task.Delay(50);
            }
        }
    }
}
