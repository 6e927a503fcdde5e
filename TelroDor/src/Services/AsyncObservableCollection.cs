using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Xamarin.Forms;

namespace TelroDor.Services
{
    /// <summary>
    /// An ObservableCollection that may be changed from any thread; unless raiseOnCallingThread is
    /// set, its change notifications are raised on the main thread, where the bound pages read them.
    /// </summary>
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly bool raiseOnCallingThread;

        public AsyncObservableCollection(bool raiseOnCallingThread)
        {
            this.raiseOnCallingThread = raiseOnCallingThread;
        }

        /// <summary>
        /// Bindings to one item (TemValues[2]) listen for that item's name, not "Item[]".
        /// </summary>
        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            OnPropertyChanged(new PropertyChangedEventArgs("Item[" + index + "]"));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (raiseOnCallingThread)
                base.OnCollectionChanged(e);
            else
                Device.BeginInvokeOnMainThread(() => base.OnCollectionChanged(e));
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (raiseOnCallingThread)
                base.OnPropertyChanged(e);
            else
                Device.BeginInvokeOnMainThread(() => base.OnPropertyChanged(e));
        }
    }
}
