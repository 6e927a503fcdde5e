using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Acr.UserDialogs;
using Plugin.BLE.StandIn;
using TelroDor.Models;
using TelroDor.Phone;
using Xunit;

namespace TelroDor.Tests
{
    /// <summary>
    /// One App for all tests (MessagingCenter is global), started as the phone stand-in starts
    /// it, with what it prints (toasts, alerts, prompts) kept in Log.
    /// </summary>
    public class AppFixture
    {
        public static readonly StringWriter Log = new StringWriter();

        public AppFixture()
        {
            Console.SetOut(TextWriter.Synchronized(Log));
            UdpAdapter.BroadcastPort = 19527;
            TcpAdapter.ServerPort = 19528;
            var preferences = Path.Combine(Path.GetTempPath(), "telrodor-tests-" + Guid.NewGuid() + ".txt");
            PhoneHost.Start(preferences, new string[0]);
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// Drives the app through the phone stand-in's screen and commands; each test leaves it
    /// disconnected on Device status.
    /// </summary>
    [Collection("App")]
    public abstract class AppTest : IDisposable
    {
        public const string SN = "BW2501150001";
        protected static string Password = App.InitialPassword;
        private int mark;

        protected AppTest(AppFixture fixture)
        {
            mark = Logged().Length;
        }

        protected static string Logged() => AppFixture.Log.ToString();

        /// <summary>
        /// What was printed since the test began, or since the last Mark.
        /// </summary>
        protected string Printed() => Logged().Substring(mark);

        protected void Mark() => mark = Logged().Length;

        protected static string Screen() => PhoneHost.Screen();

        protected static void Do(string command)
        {
            PhoneHost.Execute(command);
            PhoneHost.Loop.Settle();
        }

        /// <summary>
        /// Touches the first numbered element of the given kind at or after the first place (a
        /// line, or a part of a row) that shows near.
        /// </summary>
        protected static void Touch(string near, string kind = "", string how = "tap", string text = "")
        {
            var lines = Screen().Split('\n').SelectMany(line => line.Split(" | ")).ToArray();
            int from = Array.FindIndex(lines, l => l.Contains(near));
            Assert.True(from >= 0, near + " is not on the screen:\n" + string.Join("\n", lines));
            var target = lines.Skip(from).Select(l => Regex.Match(l, @"\[(\d+)\] " + Regex.Escape(kind))).First(m => m.Success);
            Do($"{how} {target.Groups[1].Value} {text}".Trim());
        }

        protected static void Type(string near, string text) => Touch(near, "Entry", "type", text);

        protected static void Answer(params string[] lines)
        {
            foreach (var line in lines)
                DialogInput.Answer(line);
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out; screen:\n" + Screen() + "\nlog:\n" + Logged().Split('\n').Reverse().Take(15).Reverse().Aggregate((a, b) => a + "\n" + b));
                Thread.Sleep(200);
            }
        }

        protected static void WaitScreen(string text, int seconds = 10) => WaitFor(() => Screen().Contains(text), seconds);

        protected void WaitPrinted(string text, int seconds = 10) => WaitFor(() => Printed().Contains(text), seconds);

        /// <summary>
        /// Bluetooth button, the laser in the list, and the first poll answered.
        /// </summary>
        protected static void Connect()
        {
            Touch("bluetoothoff.png");
            WaitScreen("BWT-LASER-01");
            Touch("BWT-LASER-01");
            WaitScreen("30Days");
        }

        /// <summary>
        /// The settings gate passed with the password in use, or with a new one at first use.
        /// </summary>
        protected static void OpenSettings()
        {
            if (Password == App.InitialPassword)
            {
                Password = "pw1";
                Answer(App.InitialPassword, Password, Password);
            }
            else
            {
                Answer(Password);
            }
            Touch("settings.png");
            WaitScreen("== SettingPage");
        }

        public void Dispose()
        {
            StandInRadio.SetOn(true);
            for (int i = 0; i < 2 && Screen().Contains("(back) =="); i++)
                Do("back");
            Do("tab 1");
            if (Screen().Contains("bluetoothon.png"))
            {
                Touch("bluetoothon.png");
                WaitScreen("bluetoothoff.png");
            }
            StandInLaser.Reset();
        }
    }
}
