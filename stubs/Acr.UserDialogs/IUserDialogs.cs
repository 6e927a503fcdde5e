// Replacement for the Acr.UserDialogs package (not served here): the dialog API the app calls and
// the types it passes.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    /// <summary>
    /// Only five calls of the package's IUserDialogs are declared here; the package itself also has
    /// others, such as loading dialogs and action sheets.
    /// </summary>
    public interface IUserDialogs
    {
        IDisposable Toast(string title, TimeSpan? dismissTimer = null);
        IDisposable Toast(ToastConfig cfg);
        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);
        Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null);
    }

    public class ToastConfig
    {
        public ToastConfig(string message)
        {
            Message = message;
            Duration = TimeSpan.FromSeconds(3);
        }

        public string Message { get; set; }
        public TimeSpan Duration { get; set; }
        public System.Drawing.Color? BackgroundColor { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public enum InputType
    {
        Default,
        Password,
        Number
    }
}
