// Replacement for the Acr.UserDialogs package (not served here): the input lines that answer
// confirms and prompts. Lines may be queued before a question is asked (tests) or while it waits
// (the phone stand-in passes the next console line while IsAsking is true).
using System.Collections.Concurrent;
using System.Threading;

namespace Acr.UserDialogs
{
    public static class DialogInput
    {
        private static readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        private static int asking;

        /// <summary>
        /// Queues the answer to the next confirm or prompt. "!cancel" presses Cancel.
        /// </summary>
        public static void Answer(string line)
        {
            lines.Add(line ?? "");
        }

        /// <summary>
        /// True while a confirm or prompt is open and waits for its answer.
        /// </summary>
        public static bool IsAsking
        {
            get { return Volatile.Read(ref asking) > 0; }
        }

        // Marks a question open; called before it is printed, so IsAsking is already true when
        // the question shows.
        internal static void BeginAsking()
        {
            Interlocked.Increment(ref asking);
        }

        // Waits for the next line and closes the question. Null when the token cancels the wait.
        internal static string TakeAnswer(CancellationToken token)
        {
            try
            {
                return lines.Take(token);
            }
            catch (System.OperationCanceledException)
            {
                return null;
            }
            finally
            {
                Interlocked.Decrement(ref asking);
            }
        }
    }
}
