// Stand-in for the phone's Forms platform: there is no renderer on these machines, so this gives
// Forms its main thread, timers, named sizes and system resources, and does what a renderer does
// for pages: marks them rendered (so DisplayAlert shows) and sends Appearing and Disappearing on
// start, push, pop, tab change and going to the background.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TelroDor.Phone
{
    /// <summary>
    /// The main (UI) thread: a queue of actions run one by one, with a SynchronizationContext so
    /// awaits in handlers come back to it, as on Android.
    /// </summary>
    public class MainLoop : SynchronizationContext
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly Thread thread;
        private int busy;

        public MainLoop()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == thread;

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                // An exception thrown by a queued action is printed and the loop goes on to the
                // next action. On Android an exception left unhandled on the main thread ends the
                // app.
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[crash] " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    Interlocked.Decrement(ref busy);
                }
            }
        }

        public void Enqueue(Action action)
        {
            Interlocked.Increment(ref busy);
            queue.Add(action);
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        /// <summary>
        /// Runs the function on the main thread and waits for its result.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsMainThread)
                return func();
            var done = new TaskCompletionSource<T>();
            Enqueue(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        /// <summary>
        /// Waits until the main thread has had nothing to do for a while.
        /// </summary>
        public void Settle(int quietMs = 300)
        {
            int quiet = 0;
            while (quiet < quietMs)
            {
                Thread.Sleep(20);
                quiet = Volatile.Read(ref busy) == 0 ? quiet + 20 : 0;
            }
        }
    }

    internal class PhonePlatformServices : IPlatformServices
    {
        private readonly MainLoop main;

        public PhonePlatformServices(MainLoop main)
        {
            this.main = main;
        }

        public bool IsInvokeRequired => !main.IsMainThread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// This is always Dark here; on Android the requested theme follows the phone's own
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Dark;

        public void BeginInvokeOnMainThread(Action action) => main.Enqueue(action);

        public Ticker CreateTicker() => new PhoneTicker(main);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Android's sizes in dp for the named sizes.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException("no network on the phone stand-in");

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on the phone stand-in");

        public void OpenUriAction(Uri uri) => Console.WriteLine("[open] " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => main.Enqueue(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Every view measures 100 by 20 here, whatever its content. Android measures the native
        /// control, so sizes laid out here are not those a phone would give.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
    }

    internal class PhoneTicker : Ticker
    {
        private readonly MainLoop main;
        private Timer timer;

        public PhoneTicker(MainLoop main)
        {
            this.main = main;
        }

        protected override void EnableTimer()
        {
            timer = new Timer(_ => main.Enqueue(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    internal class PhoneResources : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary here, so the Device.Styles keys (such as TitleStyle or BodyStyle)
        /// are not found. Forms on Android fills them from the system's text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// What a renderer does for pages: rendered marks, Appearing and Disappearing, alerts.
    /// </summary>
    public static class PhoneRenderer
    {
        public static bool InBackground;

        public static void Attach(TabbedPage mainPage)
        {
            Page shown = null;
            mainPage.PropertyChanging += (s, e) =>
            {
                if (e.PropertyName == nameof(TabbedPage.CurrentPage))
                    shown = mainPage.CurrentPage;
            };
            mainPage.CurrentPageChanged += (s, e) =>
            {
                if (InBackground)
                    return;
                shown?.SendDisappearing();
                Appear(mainPage.CurrentPage);
            };
            foreach (var tab in mainPage.Children.OfType<NavigationPage>())
            {
                var stack = tab;
                stack.Pushed += (s, e) =>
                {
                    var pages = ((INavigationPageController)stack).Pages.ToList();
                    if (stack == mainPage.CurrentPage && !InBackground)
                    {
                        pages[pages.Count - 2].SendDisappearing();
                        Appear(e.Page);
                    }
                    MarkRendered(e.Page);
                };
                ((INavigationPageController)stack).PopRequested += (s, e) =>
                {
                    if (stack == mainPage.CurrentPage && !InBackground)
                        e.Page.SendDisappearing();
                };
                stack.Popped += (s, e) =>
                {
                    if (stack == mainPage.CurrentPage && !InBackground)
                        Appear(stack.CurrentPage);
                };
            }
            foreach (var page in mainPage.Children.Select(p => ((NavigationPage)p).RootPage).Concat(new Page[] { mainPage }).Concat(mainPage.Children))
                MarkRendered(page);
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(PhoneRenderer), Page.AlertSignalName, (page, args) =>
            {
                Console.WriteLine("[alert] " + (args.Title == null ? "" : args.Title + ": ") + args.Message + " (" + args.Accept + ")");
                // Every DisplayAlert is answered at once with Accept (true), without waiting for
                // input. On Android the alert stays open until the user picks a button.
                args.SetResult(true);
            });
            mainPage.SendAppearing();
        }

        private static void Appear(Page page)
        {
            MarkRendered(page);
            page.SendAppearing();
        }

        private static void MarkRendered(Page page)
        {
            page.IsPlatformEnabled = true;
        }

        /// <summary>
        /// The app goes to the background and comes back, as after pressing Home and reopening it.
        /// </summary>
        public static void HomeAndBack(Page mainPage)
        {
            // Only the pages get Disappearing and Appearing here. Application's OnSleep and
            // OnResume, which Forms on Android runs when the app leaves and comes back, are not
            // called.
            InBackground = true;
            mainPage.SendDisappearing();
            InBackground = false;
            mainPage.SendAppearing();
        }
    }
}
