/*
 * Android class implementing IThreadService's main-thread invoke method.
 */
using System;

namespace TelroDor.Droid.Services
{
    class ThreadService : IThreadService
    {
        public void InvoketoMainThread(Action action, bool maskExceptions = true)
        {
        }
    }
}
