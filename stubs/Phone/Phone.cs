// Stand-in for the phone, the start of the app on these machines: it does what Android and
// MainActivity do for App (platform, preferences, dialogs, loopback settings, new App()), then it
// is the screen: it prints the current page and takes the user's touches as typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Acr.UserDialogs;
using Plugin.BLE.StandIn;
using TelroDor.Models;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace TelroDor.Phone
{
    public static class PhoneHost
    {
        public static MainLoop Loop { get; private set; }
        public static TabbedPage MainPage { get; private set; }

        /// <summary>
        /// What the last printed screen numbered: the elements a user can touch.
        /// </summary>
        public static List<(Element Element, string Text)> Touchables { get; } = new List<(Element, string)>();

        public static void Main(string[] args)
        {
            var overrides = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--laser")
                    overrides.Add(args[i + 1]);
            }
            Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TelroDor", "preferences.txt"), overrides);
            Console.WriteLine("Commands: tab N, tap N, type N TEXT, pick N INDEX, pull N, back, bt off|on, home, wait SECONDS, quit");
            Console.WriteLine(Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (DialogInput.IsAsking)
                {
                    DialogInput.Answer(line);
                }
                else if (!Execute(line))
                {
                    break;
                }
                Loop.Settle();
                Console.WriteLine(Screen());
            }
        }

        /// <summary>
        /// Android's part: the platform, what MainActivity gives App, the loopback settings of the
        /// remote diagnosis, the laser stand-in's starting readings (NAME=VALUE), then new App().
        /// </summary>
        public static void Start(string preferencesPath, IEnumerable<string> laserOverrides)
        {
            // Unlike MainActivity, this asks for no BLE permissions and initialises neither
            // Essentials nor the dialogs package; it also points UdpAdapter broadcasts at the
            // loopback address, which MainActivity leaves as App sets it.
            Loop = new MainLoop();
            Device.PlatformServices = new PhonePlatformServices(Loop);
            DependencyService.Register<ISystemResourcesProvider, PhoneResources>();
            App.UserPreferences = new FilePreferences(preferencesPath);
            UdpAdapter.BroadcastAddress = "127.0.0.1";
            foreach (var setting in laserOverrides)
            {
                int split = setting.IndexOf('=');
                StandInLaser.Set(setting.Substring(0, split), setting.Substring(split + 1));
            }
            Loop.Invoke(() =>
            {
                MainPage = (TabbedPage)new App().MainPage;
                PhoneRenderer.Attach(MainPage);
            });
            Loop.Settle();
        }

        /// <summary>
        /// Runs one command of the screen; false for quit.
        /// </summary>
        public static bool Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            try
            {
                switch (words[0])
                {
                    case "quit":
                        return false;
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1])));
                        break;
                    case "bt":
                        StandInRadio.SetOn(words[1] == "on");
                        break;
                    case "home":
                        Loop.Invoke(() => PhoneRenderer.HomeAndBack(MainPage));
                        break;
                    case "tab":
                        Loop.Invoke(() => MainPage.CurrentPage = MainPage.Children[int.Parse(words[1]) - 1]);
                        break;
                    case "back":
                        Loop.Invoke(() => Back());
                        break;
                    case "tap":
                    case "type":
                    case "pick":
                    case "pull":
                        var element = Touchables[int.Parse(words[1]) - 1].Element;
                        Loop.Invoke(() => Touch(words[0], element, words.Length > 2 ? words[2] : ""));
                        break;
                    default:
                        Console.WriteLine("unknown command");
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException)
            {
                Console.WriteLine("no such command or element");
            }
            catch (Exception ex)
            {
                // What throws in the app's handler on this platform (the clipboard) ends the touch.
                Console.WriteLine("[crash] " + ex.GetType().Name + ": " + ex.Message);
            }
            return true;
        }

        private static void Back()
        {
            var stack = (NavigationPage)MainPage.CurrentPage;
            // This pops only when the top page shows a back button. On Android the hardware Back
            // key pops any stack deeper than one page whatever HasBackButton says, unless the
            // page's OnBackButtonPressed stops it.
            if (stack.StackDepth > 1 && NavigationPage.GetHasBackButton(stack.CurrentPage))
                stack.PopAsync();
            else
                Console.WriteLine("(no back button)");
        }

        private static void Touch(string how, Element element, string text)
        {
            // A touch here sets the control's property or raises its event directly. So a disabled
            // Switch, CheckBox or Entry still changes, and an Entry gets its whole text at once.
            // On Android a disabled control ignores the finger and the keyboard.
            switch (element)
            {
                case Button button when how == "tap":
                    button.SendClicked();
                    break;
                case Switch toggle when how == "tap":
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case CheckBox box when how == "tap":
                    box.IsChecked = !box.IsChecked;
                    break;
                case Entry entry when how == "type":
                    entry.Text = text;
                    break;
                case Picker picker when how == "pick":
                    picker.SelectedIndex = int.Parse(text);
                    break;
                case ListView list when how == "pull":
                    ((IListViewController)list).SendRefreshing();
                    break;
                case Cell cell when how == "tap":
                    var rows = (ListView)cell.Parent;
                    ((IListViewController)rows).NotifyRowTapped(rows.TemplatedItems.IndexOf(cell), cell);
                    break;
                case View view when how == "tap" && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    // Each TapGestureRecognizer on the view fires once here, whatever its
                    // NumberOfTapsRequired, whereas on Android a recognizer needs that many taps
                    // before it fires.
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                        tap.SendTapped(view);
                    break;
                default:
                    Console.WriteLine("cannot " + how + " that");
                    break;
            }
        }

        /// <summary>
        /// The tab titles and the top page of the current tab, numbering what can be touched.
        /// </summary>
        public static string Screen()
        {
            return Loop.Invoke(() =>
            {
                var text = new StringBuilder("\n");
                for (int i = 0; i < MainPage.Children.Count; i++)
                {
                    var title = MainPage.Children[i].Title;
                    text.Append(MainPage.Children[i] == MainPage.CurrentPage ? $"<{i + 1} {title}> " : $" {i + 1} {title}  ");
                }
                var top = ((NavigationPage)MainPage.CurrentPage).CurrentPage;
                text.Append("\n== " + top.Title + (((NavigationPage)MainPage.CurrentPage).StackDepth > 1 && NavigationPage.GetHasBackButton(top) ? " (back)" : "") + " ==\n");
                Touchables.Clear();
                Walk(top, 0, text);
                return text.ToString();
            });
        }

        private static string Number(Element element, string text)
        {
            Touchables.Add((element, text));
            return $"[{Touchables.Count}] ";
        }

        private static void Walk(Element element, int depth, StringBuilder text)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            string indent = new string(' ', depth * 2);
            string line = null;
            switch (element)
            {
                case Label label:
                    line = $"{label.Text}  ({label.FontSize})";
                    break;
                case Entry entry:
                    line = Number(entry, entry.Placeholder) + $"Entry: {entry.Text}" + (string.IsNullOrEmpty(entry.Placeholder) ? "" : $"  ({entry.Placeholder})");
                    break;
                case Button button:
                    line = Number(button, button.Text) + $"Button: {button.Text}{Source(button.ImageSource)}";
                    break;
                case Switch toggle:
                    line = Number(toggle, "Switch") + "Switch: " + (toggle.IsToggled ? "on" : "off");
                    break;
                case CheckBox box:
                    line = Number(box, "CheckBox") + "CheckBox: " + (box.IsChecked ? "[x]" : "[ ]");
                    break;
                case Picker picker:
                    line = Number(picker, picker.Title) + $"Picker: {picker.Title}: {picker.SelectedItem}  ({string.Join(", ", picker.Items.Select((item, i) => i + "=" + item))})";
                    break;
                case Image image:
                    line = "Image:" + Source(image.Source);
                    break;
                case ProgressBar bar:
                    line = $"ProgressBar: {bar.Progress:0.00}";
                    break;
                case ListView list:
                    text.Append(indent + Number(list, "List") + "List (pull to refresh)\n");
                    foreach (var cell in list.TemplatedItems.OfType<ViewCell>())
                        text.Append(indent + "  " + Number(cell, "row") + "row: " + Inline(cell.View) + "\n");
                    return;
            }
            bool tappable = element is View view && !(element is Button) && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            if (tappable)
                line = Number(element, "tap") + "(tap) " + line;
            if ((element is StackLayout row && row.Orientation == StackOrientation.Horizontal) || (tappable && element is Layout))
            {
                // A row, or an area tapped as a whole, prints on one line.
                text.Append(indent + line + Inline(element) + "\n");
                return;
            }
            if (line != null)
                text.Append(indent + line + "\n");
            foreach (var child in ((IElementController)element).LogicalChildren)
                Walk(child, line == null ? depth : depth + 1, text);
        }

        private static string Inline(Element element)
        {
            var cells = new StringBuilder();
            if (element is Layout)
            {
                foreach (var child in ((IElementController)element).LogicalChildren)
                    Walk(child, 0, cells);
            }
            else
            {
                Walk(element, 0, cells);
            }
            return cells.ToString().Trim().Replace("\n", " | ");
        }

        private static string Source(ImageSource source)
        {
            return source is FileImageSource file ? " " + file.File : "";
        }
    }
}
