using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DirectConnect.Tests
{
    /// <summary>
    /// Runs the program's own entry point on an STA thread of its own, as the program runs, with
    /// stand-in files of its own: BLE_READERS and the CodeUtil2 folder. Read through Invoke.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        public const string KeyPath = "Software\\Code Corporation\\DirectConnect";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dc-" + Guid.NewGuid().ToString("N"));
        private readonly Thread _thread;

        public AppSession(string productType, Action<string> prepare = null)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(ReadersFile, "");
            Environment.SetEnvironmentVariable("BLE_READERS", ReadersFile);
            Environment.SetEnvironmentVariable("CODEUTIL2_DIR", Dir);
            prepare?.Invoke(Dir);
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            if (productType != null)
            {
                using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
                key.SetValue("ProductType", productType);
            }
            var before = Application.OpenForms.OfType<DirectConnect>().ToList();
            _thread = new Thread(() =>
            {
                // Mono's WindowsFormsSynchronizationContext posts to the first UI thread of the
                // process only: each session's thread gets one of its own, as the program has.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                var marshal = new Control();
                _ = marshal.Handle;
                SynchronizationContext.SetSynchronizationContext(new ThreadContext(marshal));
                typeof(DirectConnect).Assembly.EntryPoint.Invoke(null, null);
            });
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.IsBackground = true;
            _thread.Start();
            Form = WaitFor(() => Application.OpenForms.OfType<DirectConnect>()
                .FirstOrDefault(f => !before.Contains(f) && f.IsHandleCreated), 30);
        }

        public DirectConnect Form { get; }
        public string ReadersFile => Path.Combine(Dir, "readers");
        public bool Running => _thread.IsAlive;

        public T Read<T>(Func<T> read) => (T)Form.Invoke(read);

        public void Run(Action action) => Form.Invoke(action);

        public T Member<T>(string name) => (T)typeof(DirectConnect)
            .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);

        public string Text(string control) => Read(() => Member<Control>(control).Text);

        public bool Shown(string control) => Read(() => Member<Control>(control).Visible);

        public void Click(string button) => Run(() => Member<Button>(button).PerformClick());

        /// <summary>The device name the window asks the reader to take.</summary>
        public string NewName(int seconds = 10) =>
            Regex.Match(WaitForText("connectedLabel", "New device name: Code", seconds), "Code\\d{4}").Value;

        public string WaitForText(string control, string start, int seconds = 10) =>
            WaitFor(() => Text(control) is string text && text.StartsWith(start) ? text : null, seconds);

        public void AddReader(string address, string name) => File.AppendAllText(ReadersFile, address + " " + name + "\n");

        public void RemoveReaders() => File.WriteAllText(ReadersFile, "");

        /// <summary>Writes a stand-in file whole, once the one before it is taken, so that it is never read half written.</summary>
        public void Put(string name, string content)
        {
            string file = Path.Combine(Dir, name);
            WaitFor(() => File.Exists(file) ? null : "", 15);
            File.WriteAllText(file + ".tmp", content);
            File.Move(file + ".tmp", file);
        }

        /// <summary>
        /// The text of the QR code shown, decoded by zbarimg. A mode started off the window's thread
        /// shows its name before its code: this waits up to 5 s for a code.
        /// </summary>
        public string QrText() => WaitFor(() => DecodeQr() is string text && text != "" ? text : null, 5);

        private string DecodeQr()
        {
            string file = Path.Combine(Dir, "qr.png");
            Run(() =>
            {
                var image = Member<Panel>("imagePanel").BackgroundImage;
                using var canvas = new Bitmap(image.Width + 40, image.Height + 40);
                using (var graphics = Graphics.FromImage(canvas))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(image, 20, 20, image.Width, image.Height);
                }
                canvas.Save(file, ImageFormat.Png);
            });
            var zbar = Process.Start(new ProcessStartInfo("zbarimg", "--raw -q " + file)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.GetEncoding("ISO-8859-1")
            });
            string text = zbar.StandardOutput.ReadToEnd();
            zbar.WaitForExit();
            return text.TrimEnd('\n');
        }

        private sealed class ThreadContext : SynchronizationContext
        {
            private readonly Control _marshal;

            public ThreadContext(Control marshal) => _marshal = marshal;

            public override void Post(SendOrPostCallback callback, object state) => _marshal.BeginInvoke(callback, state);

            public override void Send(SendOrPostCallback callback, object state) => _marshal.Invoke(callback, state);
        }

        public static T WaitFor<T>(Func<T> get, int seconds) where T : class
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                T value = get();
                if (value != null) return value;
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("not seen in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        /// <summary>Quits through the tray menu's Exit.</summary>
        public void Dispose()
        {
            if (_thread.IsAlive)
            {
                Run(() => Member<ToolStripMenuItem>("closeToolStripMenuItem").PerformClick());
            }
            Assert.True(_thread.Join(10000), "the program did not quit");
            Directory.Delete(Dir, true);
        }
    }
}
