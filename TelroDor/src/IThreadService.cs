using System;

namespace TelroDor
{
    /// <summary>
    /// Runs an action on the platform's main thread.
    /// </summary>
    public interface IThreadService
    {
        void InvoketoMainThread(Action action, bool maskExceptions = true);
    }
}
