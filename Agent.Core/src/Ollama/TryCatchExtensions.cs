/*
 * Wrappers that run a delegate and swallow any exception it throws. They either log the CatchLog's
 * sender and message through its Logger, passing "#FF4444", or run a fallback action. The
 * ReturnTrue variants also report true on success and false on failure, and one of them awaits an
 * async delegate.
 */
namespace Agent.Core.Ollama
{
    public static class TryCatchExtensions
    {
        public static void TryCatchCustomMessage(CatchLog log, Action action)
        {
            try
            {
                action();
            }
            catch
            {
                log.Logger.WriteLine(log.Sender, log.Message, "#FF4444");
            }
        }

        public static void TryCatch(Action action, Action onCatch)
        {
            try
            {
                action();
            }
            catch
            {
                // onCatch runs outside the try, so an exception it throws reaches the caller.
                onCatch();
            }
        }

        public static bool ReturnTrueTryCatch(Action action, CatchLog log)
        {
            try
            {
                action();
                return true;
            }
            catch
            {
                log.Logger.WriteLine(log.Sender, log.Message, "#FF4444");
                return false;
            }
        }

        public static async Task<bool> ReturnTrueTryCatchAsync(Func<Task> action, CatchLog log)
        {
            try
            {
                // Awaiting inside the try also catches faults from the returned task, not only
                // exceptions thrown synchronously.
                await action();
                return true;
            }
            catch
            {
                log.Logger.WriteLine(log.Sender, log.Message, "#FF4444");
                return false;
            }
        }

    }
}
