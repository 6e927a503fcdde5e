using System;
using System.Text;
using System.Threading;

namespace TelroDor.Models
{
    /// <summary>
    /// A data link to a remote peer (UDP or TCP) that reports received data and errors by events.
    /// </summary>
    public abstract class CommAdapter
    {
        /// <summary>
        /// Received data; data holds exactly count bytes, and is empty when the peer closed the link.
        /// </summary>
        public delegate void DataReceivedHandler(CommAdapter sender, byte[] data, int count);

        /// <summary>
        /// A failure of the link.
        /// </summary>
        public delegate void CommAdapterErrorHandler(CommAdapter sender, string errInfo);

        public event DataReceivedHandler DataReceived;

        public event CommAdapterErrorHandler CommAdapterError;

        public abstract bool Open();

        public abstract void Close();

        public abstract bool IsOpened();

        /// <summary>
        /// Sends the text as UTF-8.
        /// </summary>
        public void WriteData(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            this.WriteData(data, 0, data.Length);
        }

        public abstract void WriteData(byte[] data, int offset, int count);

        /// <summary>
        /// Raises DataReceived with a copy of exactly count bytes.
        /// </summary>
        protected void OnDataReceived(byte[] buffer, int count)
        {
            byte[] data = new byte[count];
            if (count > 0)
            {
                System.Array.Copy(buffer, data, count);
            }
            this.DataReceived?.Invoke(this, data, count);
        }

        /// <summary>
        /// Closes link if it is still the open one in field; true for the one caller that did so.
        /// </summary>
        protected static bool Drop<T>(ref T field, T link) where T : class, IDisposable
        {
            if (link == null || Interlocked.CompareExchange(ref field, null, link) != link)
            {
                return false;
            }
            link.Dispose();
            return true;
        }

        protected void OnCommAdapterError(string errInfo)
        {
            this.CommAdapterError?.Invoke(this, errInfo);
        }
    }
}
