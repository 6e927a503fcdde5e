// Replacement for the Acr.UserDialogs package (not served here): dialogs printed on the console.
// Toasts and alerts print one line and do not wait; confirms and prompts print the question and
// take their answer from DialogInput without blocking the calling (UI) thread.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new ConsoleUserDialogs();
    }

    internal sealed class ConsoleUserDialogs : IUserDialogs
    {
        private const string CancelAnswer = "!cancel";

        public IDisposable Toast(string title, TimeSpan? dismissTimer = null)
        {
            var config = new ToastConfig(title);
            if (dismissTimer.HasValue)
            {
                config.Duration = dismissTimer.Value;
            }
            return Toast(config);
        }

        /// <summary>
        /// A red background (strong red, weak green and blue) prints as an error.
        /// </summary>
        public IDisposable Toast(ToastConfig cfg)
        {
            var color = cfg.BackgroundColor;
            bool isError = color.HasValue && color.Value.R >= 128 && color.Value.G < 64 && color.Value.B < 64;
            Console.Out.WriteLine((isError ? "[error] " : "[toast] ") + cfg.Message);
            return new NothingToDispose();
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            Console.Out.WriteLine("[alert] " + (string.IsNullOrEmpty(title) ? "" : title + ": ") + message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// True for y, yes, ok or the OK text (any case); false for anything else and for "!cancel".
        /// </summary>
        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            string ok = okText ?? "OK";
            return Ask("[confirm] ", title, message, ok, cancelText, cancelToken, answer => answer, answer =>
            {
                string text = answer.Trim();
                return IsSame(text, "y") || IsSame(text, "yes") || IsSame(text, "ok") || IsSame(text, ok);
            }, false);
        }

        /// <summary>
        /// The answer line is the text; "!cancel" presses Cancel. A password answer is echoed as ***.
        /// </summary>
        public Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null)
        {
            return Ask("[prompt] ", title, message, okText ?? "OK", cancelText, cancelToken,
                answer => inputType == InputType.Password ? "***" : answer,
                answer => new PromptResult(true, answer), new PromptResult(false, ""));
        }

        /// <summary>
        /// Prints the question and, off the calling thread, takes the next input line: echoed, then
        /// turned into the result, or the cancelled result for "!cancel".
        /// </summary>
        private static Task<T> Ask<T>(string kind, string title, string message, string ok, string cancelText, CancellationToken? cancelToken,
            Func<string, string> echo, Func<string, T> result, T cancelled)
        {
            DialogInput.BeginAsking();
            Console.Out.WriteLine(kind + Join(title, message) + " (" + ok + "/" + (cancelText ?? "Cancel") + ")");
            return Task.Run(() =>
            {
                string answer = DialogInput.TakeAnswer(cancelToken ?? CancellationToken.None);
                if (answer == null || answer.Trim() == CancelAnswer)
                {
                    Console.Out.WriteLine("> " + CancelAnswer);
                    return cancelled;
                }
                Console.Out.WriteLine("> " + echo(answer));
                return result(answer);
            });
        }

        private static string Join(string title, string message)
        {
            string head = (title ?? "").Trim();
            string body = (message ?? "").Trim();
            if (head.Length == 0 || body.Length == 0)
            {
                return head + body;
            }
            return head + ": " + body;
        }

        private static bool IsSame(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class NothingToDispose : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
