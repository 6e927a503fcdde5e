using System;
using Acr.UserDialogs;

namespace TelroDor.Extensions
{
    public static class UserDialogsExtensions
    {
        /// <summary>
        /// A toast on a red background that shows the title and the message.
        /// </summary>
        public static IDisposable ErrorToast(this IUserDialogs dialogs, string title, string message, TimeSpan dismissTimer)
        {
            return dialogs.Toast(new ToastConfig(title + ": " + message)
            {
                BackgroundColor = System.Drawing.Color.Red,
                Duration = dismissTimer
            });
        }
    }
}
