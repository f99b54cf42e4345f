/*
 * Drives base station mode through AppSession with files in the session folder: devices.xml lists
 * devices, "<handle>.xml" gives each one's info, "event" carries a number line followed by a
 * device list, and "<handle>.data" brings data from a device. What the window sends to devices is
 * read back from commands.log, one "handle command" line each. The test walks in order from
 * showing the station's code, to a reader joining and switching to keyboard, to disconnecting and
 * taking a new address from the reader's data.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DirectConnect.Tests
{
    public class BaseStationTests
    {
        /// <summary>
        /// The label is expected to show MT with SN in brackets, "A271 (BS0001)", and BA goes into
        /// the code.
        /// </summary>
        public const string BaseStationInfo = "<BaseStation><MI SN=\"BS0001\"/><BT MT=\"A271\" BA=\"000BEF112233\" VS=\"1.0\"/></BaseStation>";
        public const string ReaderInfo = "<RD><RR SN=\"R0001\" MD=\"CR2700\" VS=\"2.0\"/></RD>";

        public static string Device(string path, string type, string handle) =>
            "<path>" + path + "</path><type>" + type + "</type><devHandle>" + handle + "</devHandle>";

        public static string Devices(params string[] devices) =>
            "<CodeDevices><Device>" + string.Join("</Device><Device>", devices) + "</Device></CodeDevices>";

        /// <summary>
        /// This is the expected decoded text of the station's code, with the twelve-digit address
        /// spliced in. It is compared whole against zbarimg's output.
        /// </summary>
        private static string BaseCode(string address) => "\u0001Q\u001D\u0002CMMOSCMBT\u0003BTCMXCA" + address + "\u0003\u0004";

        /// <summary>
        /// Polls for up to 15 s until commands.log holds at least count lines, then returns all of
        /// them. Indexes such as [3] and [4] therefore count from the first command of the whole
        /// run.
        /// </summary>
        private static string[] WaitForCommands(AppSession app, int count) => AppSession.WaitFor(() =>
            File.Exists(Path.Combine(app.Dir, "commands.log")) && File.ReadAllLines(Path.Combine(app.Dir, "commands.log")) is string[] lines
                && lines.Length >= count ? lines : null, 15);

        [Fact]
        public void A_base_station_shows_its_code_and_a_reader_joining_it_is_switched_to_keyboard_and_back()
        {
            string baseStation = Device("HID1", "Hid_BaseStation", "1A2B"), reader = Device("HID2", "Hid_BaseStationDevice", "2C3D");
            using var app = new AppSession("CDC_BaseStation", dir =>
            {
                File.WriteAllText(Path.Combine(dir, "devices.xml"), Devices(baseStation));
                File.WriteAllText(Path.Combine(dir, "1A2B.xml"), BaseStationInfo);
                File.WriteAllText(Path.Combine(dir, "2C3D.xml"), ReaderInfo);
            });
            Assert.Equal("Base Station name: A271 (BS0001)", app.Text("connectedLabel"));
            Assert.Equal(BaseCode("000BEF112233"), app.QrText());

            // The device list gains the reader before the event is put, so both files agree when
            // the event is read.
            File.WriteAllText(Path.Combine(app.Dir, "devices.xml"), Devices(baseStation, reader));
            app.Put("event", "11\n" + Devices(reader));
            Assert.Equal(new[] { "2C3D BTBRXCM[BTCMPRD1]", "2C3D BTBRXCM[BTCMSCMUK]", "2C3D BTBRXCM[BTCMPRD0]" }, WaitForCommands(app, 3));

            // Once a keyboard-type device appears, the label names the reader by the MD and SN
            // from ReaderInfo.
            app.Put("event", "9\n" + Devices(Device("KB1", "Hid_KBBaseStation", "3E4F")));
            app.WaitForText("connectedLabel", "Connected to CR2700 (R0001) device.", 15);
            AppSession.WaitFor(() => app.Shown("disconnectBtn") ? "" : null, 5);

            app.Click("disconnectBtn");
            Assert.Equal("3E4F SwitchHidKeyboardToHidVendor", WaitForCommands(app, 4)[3]);
            app.Put("event", "11\n" + Devices(reader));
            Assert.Equal("2C3D BTRDXCC", WaitForCommands(app, 5)[4]);

            var panel = app.Member<Panel>("imagePanel");
            bool? offThread = null;
            // Records InvokeRequired when the image changes. offThread stays null until then, so
            // the WaitFor on the next lines, which gets null through ?.ToString(), keeps waiting
            // for that change.
            app.Run(() => panel.BackgroundImageChanged += (sender, e) => offThread = panel.InvokeRequired);
            // A new BA in the reader's data is expected to replace the address in both the label
            // and the code.
            app.Put("2C3D.data", "<BT BA=\"000BEF445566\"/>");
            AppSession.WaitFor(() => offThread?.ToString(), 15);
            Assert.Equal("Base Station name: A271 000BEF445566", app.Text("connectedLabel"));
            Assert.Equal(BaseCode("000BEF445566"), app.QrText());
            // The code arrives on the device's thread and is shown on the window's.
            Assert.False(offThread);
        }
    }
}
