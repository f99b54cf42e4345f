/*
 * Exercises the Bluetooth modes through AppSession and the Bluetooth stub. ProductType in the
 * registry picks the mode, and the window shows a QR code with a fresh "Code" name. A reader
 * listed in BLE_READERS under that name is paired and connected, and one that refuses leads to
 * Refresh. Losing the reader, Disconnect, the tray and the CloseApp registry value are each
 * covered by their own test. One test instead launches the program twice as real processes on an
 * Xvfb display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Devices.Bluetooth;
using Xunit;

namespace DirectConnect.Tests
{
    public class BluetoothModeTests
    {
        /// <summary>
        /// The same address appears as the number 0xAABBCCDDEEFF in IsPaired, so the two must be
        /// kept equal.
        /// </summary>
        private const string Address = "AABBCCDDEEFF";

        private static string KeyboardCode(string name) => "\u0001Y\u001D\u0002BTRDSDN\"" + name + "\"\u0003CMMOSCMBK\u0003\u0004";

        /// <summary>
        /// When the reader is not listed the lookup gives null, and null == true makes the result
        /// false.
        /// </summary>
        private static bool IsPaired() =>
            BluetoothLEDevice.FromBluetoothAddressAsync(0xAABBCCDDEEFF).Result?.DeviceInformation.Pairing.IsPaired == true;

        /// <summary>
        /// Lists a reader under the name the window asks for and waits for the connected label and
        /// the Disconnect button. It returns that name.
        /// </summary>
        private static string Connect(AppSession app)
        {
            string name = app.NewName();
            app.AddReader(Address, name);
            app.WaitForText("connectedLabel", "Connected to " + name + " device.");
            AppSession.WaitFor(() => app.Shown("disconnectBtn") ? "" : null, 5);
            return name;
        }

        [Fact]
        public void Start_shows_the_window_and_a_second_start_says_it_is_running_and_exits()
        {
            // A home folder of its own, deleted at the end, holds Mono's registry for both
            // processes and for no other test.
            string home = Path.Combine(Path.GetTempPath(), "dc-home-" + Guid.NewGuid().ToString("N"));
            // With -displayfd 1, Xvfb writes the display number it picked as its first line of
            // output.
            using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24")
            { UseShellExecute = false, RedirectStandardOutput = true });
            string display = ":" + xvfb.StandardOutput.ReadLine();
            string folder = Path.GetDirectoryName(typeof(DirectConnect).Assembly.Location);
            // The launcher is found four folders above the test assembly's folder, and it is
            // handed the exe beside it as its argument.
            string launcher = Path.GetFullPath(Path.Combine(folder, "../../../../src/bin/Debug/net48/DirectConnect"));
            Process Start()
            {
                var start = new ProcessStartInfo(launcher, Path.Combine(Path.GetDirectoryName(launcher), "DirectConnect.exe"))
                { UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["HOME"] = home;
                start.EnvironmentVariables["DISPLAY"] = display;
                return Process.Start(start);
            }
            using var first = Start();
            try
            {
                var firstOutput = first.StandardOutput.ReadLineAsync();
                Assert.True(firstOutput.Wait(15000));
                // A first line starting with "Code" shows that the first process has started a
                // mode.
                Assert.StartsWith("Code", firstOutput.Result);
                using var second = Start();
                var secondOutput = second.StandardOutput.ReadLineAsync();
                // The message box holds the second start before it goes on.
                Assert.False(secondOutput.Wait(4000));
                // Return is pressed on the same display to dismiss the second start's message box.
                Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false, EnvironmentVariables = { ["DISPLAY"] = display } }).WaitForExit();
                Assert.True(second.WaitForExit(10000));
                Assert.Equal(0, second.ExitCode);
                // It went no further than the message: it started no mode.
                Assert.Null(secondOutput.Result);
                Assert.False(first.HasExited);
            }
            finally
            {
                if (!first.HasExited) first.Kill();
                xvfb.Kill();
                Directory.Delete(home, true);
            }
        }

        /// <summary>
        /// Any ProductType other than CDC_UART or CDC_BaseStation, including a missing value, is
        /// expected to give keyboard mode.
        /// </summary>
        [Theory]
        [InlineData("CDC_Keyboard", "Bluetooth Keyboard.")]
        [InlineData(null, "Bluetooth Keyboard.")]
        [InlineData("Anything", "Bluetooth Keyboard.")]
        [InlineData("CDC_UART", "BLE App Mode.")]
        [InlineData("CDC_BaseStation", "USB Base Station")]
        public void The_mode_comes_from_the_registry(string productType, string mode)
        {
            using var app = new AppSession(productType);
            Assert.Equal(mode, app.Text("infoLabel"));
        }

        [Theory]
        [InlineData("CDC_Keyboard", "\u0001Y\u001D\u0002", "CMMOSCMBK")]
        [InlineData("CDC_UART", "", "CMMOSCMBU")]
        public void A_reader_that_takes_the_new_name_is_paired(string productType, string prefix, string mode)
        {
            using var app = new AppSession(productType);
            string name = app.NewName();
            Assert.Equal(prefix + "BTRDSDN\"" + name + "\"\u0003" + mode + "\u0003\u0004", app.QrText());
            Assert.False(app.Shown("disconnectBtn"));

            // The reader comes after the second scan, 5 s after the start, and is connected once.
            Thread.Sleep(6000);
            var console = Console.Out;
            var output = new StringWriter();
            // The writer is synchronized because connection output may come from other threads.
            // The capture checks that the reader is reported exactly once, as "- name -", across
            // the scans made during the two-second wait.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                app.AddReader("112233445566", "Code0000");
                app.AddReader(Address, name);
                app.WaitForText("connectedLabel", "Connected to " + name + " device.");
                AppSession.WaitFor(() => app.Shown("disconnectBtn") && IsPaired() ? "" : null, 5);
                Thread.Sleep(2000);
            }
            finally
            {
                // The console is restored even when a wait times out.
                Console.SetOut(console);
            }
            Assert.Single(Regex.Matches(output.ToString(), "- " + name + " -"));
        }

        [Fact]
        public void Refresh_is_offered_when_no_reader_pairs_and_starts_again_with_a_new_name()
        {
            using var app = new AppSession("CDC_Keyboard");
            string name = app.NewName();
            // The " refuses" suffix makes the stub's PairAsync answer ConnectionRejected, so no
            // reader pairs.
            app.AddReader(Address, name + " refuses");
            app.WaitForText("problemlabel", "Having problems? Press the Refresh button to try again", 20);
            Assert.True(app.Shown("refreshBtn"));
            Assert.False(app.Shown("disconnectBtn"));
            Assert.StartsWith("New device name: " + name, app.Text("connectedLabel"));

            app.Click("refreshBtn");
            // Each NewName reads the label afresh, so both calls see the same new name.
            Assert.NotEqual(name, app.NewName());
            Assert.Equal(KeyboardCode(app.NewName()), app.QrText());
            Assert.False(app.Shown("refreshBtn"));
        }

        [Fact]
        public void Disconnect_unpairs_and_starts_again_with_a_new_name()
        {
            using var app = new AppSession("CDC_UART");
            string name = Connect(app);

            app.Click("disconnectBtn");
            Assert.NotEqual(name, app.NewName());
            Assert.False(IsPaired());
            Assert.False(app.Shown("disconnectBtn"));
            Assert.Equal("BLE App Mode.", app.Text("infoLabel"));
        }

        [Fact]
        public void A_lost_reader_is_looked_for_again_and_after_ten_seconds_keyboard_mode_starts_again()
        {
            using var app = new AppSession("CDC_UART");
            string name = Connect(app);
            // A reader is watched for once it has been seen connected.
            AppSession.WaitFor(() => app.Form.checking ? null : "", 5);

            // With no reader listed, the stub's ConnectionStatus reads Disconnected.
            app.RemoveReaders();
            app.WaitForText("connectedLabel", "Looking for " + name + " device \nto connect again");
            app.AddReader(Address, name);
            app.WaitForText("connectedLabel", "Connected to " + name + " device.");
            // Still connected after the ten seconds, and watched again.
            AppSession.WaitFor(() => app.Form.checking ? null : "", 20);
            Assert.StartsWith("Connected to " + name, app.Text("connectedLabel"));

            app.RemoveReaders();
            app.WaitForText("connectedLabel", "Looking for " + name);
            // The 15 s allow for the ten-second wait plus a scan.
            string newName = app.NewName(15);
            Assert.NotEqual(name, newName);
            Assert.False(IsPaired());
            Assert.False(app.Shown("disconnectBtn"));
            Assert.Equal(KeyboardCode(newName), app.QrText());
            // The session began in CDC_UART, so this shows the restart went back to keyboard mode.
            Assert.False(app.Form.UARTMode);
            // The restart, off the window's thread, offers Refresh after twice 17 s when no reader comes.
            app.WaitForText("problemlabel", "Having problems? Press the Refresh button to try again", 40);
            Assert.True(app.Shown("refreshBtn"));
        }

        [Fact]
        public void Closing_hides_the_window_to_the_tray_a_left_click_shows_it_and_Exit_quits()
        {
            // There is no using here because Dispose is called at the end and its effects are
            // checked after it.
            var app = new AppSession("CDC_Keyboard");
            app.Run(() => app.Form.Close());
            Assert.False(app.Read(() => app.Form.Visible));
            Assert.True(app.Running);
            var tray = app.Member<NotifyIcon>("notifyIcon1");
            Assert.Equal("Running in Background", tray.BalloonTipText);
            Assert.True(tray.Visible);

            // The handler is found by its exact parameter types and called with a left click.
            var click = typeof(DirectConnect).GetMethod("notifyIcon1_Click", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(object), typeof(MouseEventArgs) }, null);
            app.Run(() => click.Invoke(app.Form, new object[] { tray, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));
            Assert.True(app.Read(() => app.Form.Visible));

            // Exit lets the icon go on the window's thread, not in a finalizer at the end of the run.
            bool released = false;
            // The handler is attached before Dispose, which clicks Exit and then joins the
            // program's thread.
            tray.Disposed += (sender, e) => released = true;
            app.Dispose();
            Assert.False(app.Running);
            Assert.True(released);
        }

        [Fact]
        public void CloseApp_true_closes_the_program_from_the_tray_and_is_set_back_to_false()
        {
            var app = new AppSession("CDC_Keyboard");
            app.Run(() => app.Form.Close());
            // As another process sets it: in the file that Mono keeps the key in.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"),
                    ".mono/registry/CurrentUser/software/code corporation/directconnect/values.xml"),
                "<values><value name=\"ProductType\" type=\"string\">CDC_Keyboard</value>"
                + "<value name=\"CloseApp\" type=\"string\">true</value></values>");
            // The program is expected to notice the value and quit within 5 s. WaitFor returns
            // once the thread has ended.
            AppSession.WaitFor(() => app.Running ? null : "", 5);
            using (var key = Registry.CurrentUser.OpenSubKey(AppSession.KeyPath))
            {
                Assert.Equal("false", key.GetValue("CloseApp"));
            }
            // With the thread already ended, Dispose skips Exit but still joins and deletes the
            // folder.
            app.Dispose();
        }
    }
}
