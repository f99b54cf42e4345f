/*
 * Tests CodeDevice8200 against files in a fresh temporary folder that the environment variable
 * CODEUTIL2_DIR points to. The device expects these files: devices.xml decides whether a device
 * opens, and <handle>.xml holds the reader information it queries. Downloads are expected to
 * appear as <handle>.download and as lines in commands.log, and writing <handle>.data delivers a
 * packet to the device. Other tests call the device's progress and receive callbacks directly to
 * check how each report moves DeviceStatus, InUse and the data event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Xunit;
using static DirectConnect.CodeDevice8200;
using static DirectConnect.Tests.BaseStationTests;
using Native = DirectConnect.CodeDevice8200.CodeUtil.NativeMethods;
using Status = DirectConnect.CodeDevice8200.CodeUtil.CodeFileDownloadStatus;

namespace DirectConnect.Tests
{
    /// <summary>CodeDevice8200 over the CodeUtil2 stand-in, with a folder of its own for each test.</summary>
    public class CodeDeviceTests : IDisposable
    {
        /// <summary>
        /// Hardware-change callback that ignores every call; it is handed to Code_Init2 before the
        /// data test creates its device.
        /// </summary>
        private static readonly CodeUtil.HWChange NoChange = (status, list, length) => { };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// folder and sees no files left by another test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dc-" + Guid.NewGuid().ToString("N"));

        public CodeDeviceTests()
        {
            Directory.CreateDirectory(_dir);
            // Set in the constructor so that every file read and written during the test resolves
            // to this test's folder.
            Environment.SetEnvironmentVariable("CODEUTIL2_DIR", _dir);
        }

        /// <summary>
        /// Recursive delete, because the device adds files such as .download and commands.log
        /// beside the ones the test wrote.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private string FilePath(string name) => Path.Combine(_dir, name);

        /// <summary>A device of the given type; listed, it opens, and a reader's information is given.</summary>
        private CodeDevice8200 NewDevice(string type, bool listed = true, string path = "HID3")
        {
            // Without devices.xml the device does not open, and the mode theory below relies on
            // that to test unopened devices.
            if (listed) File.WriteAllText(FilePath("devices.xml"), Devices(Device(path, type, "5A6B")));
            // The reader information is always written under handle 5A6B, the same handle that
            // names the .download, .data and commands.log entries checked later.
            File.WriteAllText(FilePath("5A6B.xml"), ReaderInfo);
            return new CodeDevice8200(Device(path, type, "5A6B"));
        }

        /// <summary>
        /// Returns an empty array when nothing was logged, so a refused download can be checked
        /// with Assert.Empty.
        /// </summary>
        private string[] Commands() => File.Exists(FilePath("commands.log")) ? File.ReadAllLines(FilePath("commands.log")) : new string[0];

        [Fact]
        public void A_device_takes_its_identity_from_the_device_and_loses_it_when_the_query_fails()
        {
            var device = NewDevice("Hid_Vendor");
            Assert.Equal(CommunicationMode.UsbHid, device.DeviceType);
            device.RefreshReaderInfo(true, true);
            // The name is the model followed by the serial in parentheses: CR2700 and R0001 give
            // "CR2700 (R0001)".
            Assert.Equal(("CR2700 (R0001)", "R0001", "2.0", DeviceStatusOptions.Ready),
                (device.DeviceName, device.SerialNumber, device.ApplicationFirmwareVersion, device.DeviceStatus));

            // With the reader file gone the query fails, and the fields are cleared to "" with
            // status Unknown rather than keeping the earlier values.
            File.Delete(FilePath("5A6B.xml"));
            device.RefreshReaderInfo(true, true);
            Assert.Equal(("", "", "", DeviceStatusOptions.Unknown),
                (device.SerialNumber, device.ModelName, device.ApplicationFirmwareVersion, device.DeviceStatus));
        }

        /// <summary>
        /// Only the HID types depend on opening; serial, VCOM and keyboard are selected even when
        /// unlisted, while an unlisted HID base station falls back to mode Unknown.
        /// </summary>
        [Theory]
        [InlineData("Hid_Vendor", true, CommunicationMode.UsbHid, true)]
        [InlineData("Hid_BaseStation", true, CommunicationMode.UsbHidBaseStation, true)]
        [InlineData("Hid_BaseStationDevice", true, CommunicationMode.UsbHideBaseStationDevice, true)]
        [InlineData("Serial_Port", false, CommunicationMode.SerialPort8200, true)]
        [InlineData("Vcom_Port", false, CommunicationMode.SerialPort8200, true)]
        [InlineData("Hid_Keyboard", false, CommunicationMode.UsbKeyboard, true)]
        [InlineData("Hid_KBBaseStation", false, CommunicationMode.UsbKeyboardBaseStation, false)]
        [InlineData("Hid_Vendor", false, CommunicationMode.UsbHid, false)]
        [InlineData("Hid_BaseStation", false, CommunicationMode.Unknown, false)]
        public void The_mode_follows_the_type_and_whether_the_device_opens(string type, bool listed, CommunicationMode mode, bool selected)
        {
            var device = NewDevice(type, listed);
            Assert.Equal(mode, device.DeviceType);
            Assert.Equal(selected, device.IsSelected);
        }

        [Fact]
        public void A_field_is_looked_up_on_the_root_children_first_and_SN_only_on_RR()
        {
            var reader = new XmlDocument();
            reader.LoadXml("<RD SN=\"root\" MD=\"rootmodel\" HR=\"H1\"><FW SN=\"fw\"/><RR SN=\"R1\" MD=\"CR2700\"/></RD>");
            // SN comes from RR ("R1"), not from the root ("root") or FW ("fw"); MD also comes from
            // RR, ahead of the root's "rootmodel".
            Assert.Equal("R1", RetrieveDeviceField8200(reader, "SN", "RD"));
            Assert.Equal("CR2700", RetrieveDeviceField8200(reader, "MD", "RD"));
            // HR is on no child, so the root's "H1" is used; an attribute found nowhere gives "".
            Assert.Equal("H1", RetrieveDeviceField8200(reader, "HR", "RD"));
            Assert.Equal("", RetrieveDeviceField8200(reader, "XX", "RD"));

            var noRR = new XmlDocument();
            noRR.LoadXml("<RD SN=\"root\"><FW SN=\"fw\"/></RD>");
            // Without an RR element SN is "", even though both the root and FW carry an SN.
            Assert.Equal("", RetrieveDeviceField8200(noRR, "SN", "RD"));

            var baseStation = new XmlDocument();
            baseStation.LoadXml(BaseStationInfo);
            // The third argument changes the searched element: base station fields come from MI
            // and BT instead of RD.
            Assert.Equal("BS0001", RetrieveDeviceField8200(baseStation, "SN", "MI"));
            Assert.Equal("A271", RetrieveDeviceField8200(baseStation, "MT", "BT"));
        }

        [Fact]
        public void A_base_station_takes_its_fields_from_MI_and_BT_and_an_INVAL_reply_changes_nothing()
        {
            // Unlisted, so the constructor does not open it and every field checked comes from
            // ParseDeviceInfo alone.
            var device = NewDevice("Hid_BaseStation", listed: false);
            device.ParseDeviceInfo(BaseStationInfo);
            Assert.Equal(("BS0001", "A271", "000BEF112233", "1.0", "A271 (BS0001)", "Hid BaseStation"),
                (device.SerialNumber, device.ModelName, device.RadioAddress, device.ApplicationFirmwareVersion, device.DeviceName, device.RawDeviceName));

            // An INVAL reply is ignored, so the name built from the earlier packet stays.
            device.ParseDeviceInfo("<Response>INVAL</Response>");
            Assert.Equal("A271 (BS0001)", device.DeviceName);
        }

        /// <summary>
        /// Serial and VCOM names are prefixed with the port from the path; Bt and Socket prefixes
        /// come with an empty model, hence the double space, and the two HID types take no prefix.
        /// </summary>
        [Theory]
        [InlineData("Serial_Port", "COM3: CR2700 (A1)", "COM3")]
        [InlineData("Vcom_Port", "VCOM3: CR2700 (A1)", "COM3")]
        [InlineData("Usb_Hid_Bt", "USB BT HID:  (A1)", "USB BT HID")]
        [InlineData("Socket_Port", "NET:  (A1)", "NET")]
        [InlineData("Hid_BaseStationDevice", "CR2700 (A1)", "Hid BaseStationDevice")]
        [InlineData("Hid_Vendor", "CR2700 (A1)", "USB HID")]
        public void A_reader_takes_its_fields_from_RD_and_its_name_from_the_port_type(string type, string name, string rawName)
        {
            var device = NewDevice(type, listed: false, path: "COM3");
            device.ParseDeviceInfo("<RD><RR SN=\"A1\" MD=\"CR2700\" VS=\"2.0\" HR=\"H7\" TY=\"C9\"/></RD>");
            Assert.Equal((name, rawName), (device.DeviceName, device.RawDeviceName));
            // BootFirmwareVersion is "NA" because the packet has no field for it, and HR fills
            // OemID, Hardware and HardwareVersion alike.
            Assert.Equal(("A1", "2.0", "NA", "H7", "H7", "H7", "C9"),
                (device.SerialNumber, device.ApplicationFirmwareVersion, device.BootFirmwareVersion, device.OemID,
                 device.Hardware, device.HardwareVersion, device.CNumber));
        }

        [Fact]
        public async Task A_file_reaches_the_device_with_progress_and_status_events_and_can_be_cancelled()
        {
            var device = NewDevice("Hid_Vendor");
            var statuses = new List<DeviceStatusOptions>();
            var progress = new List<int>();
            device.OnDeviceStatusUpdate += (sender, e) => statuses.Add(e.Status);
            device.PropertyChanged += (sender, e) => { if (e.PropertyName == "Progress") progress.Add(device.Progress); };
            string file = FilePath("config.txt");
            File.WriteAllText(file, new string('x', 3000));

            Assert.Equal(Native.retCode.CODE_SUCCESS, await device.DownloadFile_8200(file));
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(FilePath("5A6B.download")));
            Assert.Equal("DownloadingFile SuccessfulFileDownload", string.Join(" ", statuses));
            // A 3000-byte file reports 0, 34, 68 and then 100 twice before the download finishes.
            Assert.Equal(new[] { 0, 34, 68, 100, 100 }, progress);
            Assert.False(device.InUse);

            // This handler is added alongside the first, and it cancels on the first status event,
            // so the second download fails and still clears InUse.
            device.OnDeviceStatusUpdate += (sender, e) => device.CancelDownload = true;
            Assert.Equal(Native.retCode.CODE_FAILURE, await device.DownloadFile_8200(file));
            Assert.Equal(DeviceStatusOptions.FailedFileDownload, device.DeviceStatus);
            Assert.False(device.InUse);
        }

        [Fact]
        public async Task A_download_is_refused_to_a_USB_HID_base_station_and_goes_as_firmware_by_suffix()
        {
            var baseStation = NewDevice("Hid_BaseStation");
            Assert.Equal(Native.retCode.CODE_FAILURE, await baseStation.DownloadFile_8200(FilePath("5A6B.xml")));
            Assert.False(baseStation.InUse);
            // The refusal happens before any command reaches the device.
            Assert.Empty(Commands());

            var device = NewDevice("Hid_Vendor");
            File.WriteAllText(FilePath("fw.bin"), "firmware");
            File.WriteAllText(FilePath("FW.BIN"), "firmware");
            await device.DownloadFile_8200(FilePath("fw.bin"));
            await device.DownloadFile_8200(FilePath("FW.BIN"));
            Assert.Equal(Native.retCode.CODE_FAILURE, await device.DownloadFile_8200(FilePath("missing.bin")));
            Assert.Equal(DeviceStatusOptions.FailedFileDownload, device.DeviceStatus);
            // Only the upper-case ".BIN" is sent as type 2, and a missing file is still sent as
            // type 0 before the download fails.
            Assert.Equal(new[] { "5A6B DownloadFile 0", "5A6B DownloadFile 2", "5A6B DownloadFile 0" }, Commands());
        }

        [Fact]
        public void Each_progress_report_sets_the_status_and_a_cancel_is_answered()
        {
            var device = NewDevice("Hid_Vendor");
            // Feeds one status report to the progress callback, checks that it returns 0 to let
            // the transfer go on, and returns the resulting DeviceStatus.
            DeviceStatusOptions Report(Status status)
            {
                Assert.Equal(0, device._downloadProgressNotification(device._deviceHandle, status, 10));
                return device.DeviceStatus;
            }
            Assert.Equal(DeviceStatusOptions.UploadingFile, Report(Status.Code_FileUploading));
            // The outcome of Code_FileComplete depends on the previous status: after uploading it
            // means a successful upload, but after installing it leaves InstallingFile.
            Assert.Equal(DeviceStatusOptions.SuccessfulFileUpload, Report(Status.Code_FileComplete));
            Assert.Equal(DeviceStatusOptions.InstallingFile, Report(Status.Code_FileInstalling));
            Assert.Equal(DeviceStatusOptions.InstallingFile, Report(Status.Code_FileComplete));
            Assert.Equal(DeviceStatusOptions.Rebooting, Report(Status.Code_DeviceRebooting));
            // A disconnect while rebooting keeps Rebooting, and only the reconnect that follows
            // marks the download successful.
            Assert.Equal(DeviceStatusOptions.Rebooting, Report(Status.Code_DeviceDisconnected));
            Assert.Equal(DeviceStatusOptions.SuccessfulFileDownload, Report(Status.Code_DeviceConnected));
            device.InUse = true;
            Assert.Equal(DeviceStatusOptions.FailedFileDownload, Report(Status.Code_FileDownloadError));
            // A download error clears InUse as well as setting the failed status.
            Assert.False(device.InUse);

            device.CancelDownload = true;
            // With CancelDownload set, the callback returns 1 instead of 0.
            Assert.Equal(1, device._downloadProgressNotification(device._deviceHandle, Status.Code_FileDownloading, 20));
        }

        [Fact]
        public void Data_from_the_device_is_passed_on_and_a_full_reader_info_packet_is_parsed()
        {
            // Initialises the library with the ignoring callback before the device is made.
            Native.Code_Init2(NoChange);
            var device = NewDevice("Hid_Vendor");
            var data = new List<string>();
            device.OnDeviceDataEvent += (sender, e) => { lock (data) data.Add(e.buffer); };
            string packet = "<RD><FW/><RR SN=\"R0002\" MD=\"CR2700\"/><CP/><QD/><TC/></RD>";
            // Writing the data file delivers the packet without a direct call, so the test polls
            // for it below.
            File.WriteAllText(FilePath("5A6B.data"), packet);
            // The handler and this check both lock the list; WaitFor retries until the lambda
            // returns something other than null, with 5 as its limit.
            AppSession.WaitFor(() => { lock (data) return data.Count > 0 ? "" : null; }, 5);
            Assert.Equal(new[] { packet }, data);
            // A packet holding FW, RR, CP, QD and TC is also parsed as reader information, which
            // sets the name.
            Assert.Equal("CR2700 (R0002)", device.DeviceName);
        }

        [Fact]
        public void An_empty_buffer_is_still_passed_on_and_GetConfigSettings_keeps_packets_from_the_properties()
        {
            var device = NewDevice("Serial_Port", listed: false);
            var data = new List<DeviceDataArgs>();
            device.OnDeviceDataEvent += (sender, e) => data.Add(e);
            void Receive(string text)
            {
                // The callback takes an unmanaged ANSI buffer, which is freed once the call
                // returns.
                IntPtr buffer = Marshal.StringToHGlobalAnsi(text);
                device._recieveDataNotification(device._deviceHandle, Code_DataType.CodeData_Packet, buffer, (uint)text.Length);
                Marshal.FreeHGlobal(buffer);
            }

            Receive("");
            // An empty buffer still raises the event, with text "" and size 0.
            Assert.Equal(("", 0u), (data[0].buffer, data[0].buffsize));

            device.GetConfigSettings = true;
            Receive("<RD><FW/><RR SN=\"R0003\" MD=\"CR2700\"/><CP/><QD/><TC/></RD>");
            Assert.Equal(2, data.Count);
            // With GetConfigSettings set, the packet is still passed on but no longer parsed, so
            // the name stays empty.
            Assert.Equal("", device.DeviceName);
        }

        [Fact]
        public void Ports_are_ordered_by_the_number_after_their_first_three_characters_in_both_copies()
        {
            var ports = new List<CodeUtil.CodeDevice>
            {
                new CodeUtil.CodeDevice(CodeUtil.Code_DeviceType.CodeDevice_Serial, "COM12", 1),
                new CodeUtil.CodeDevice(CodeUtil.Code_DeviceType.CodeDevice_Serial, "COM3", 2),
                new CodeUtil.CodeDevice(CodeUtil.Code_DeviceType.CodeDevice_UsbVcom, "COM100", 3)
            };
            ports.Sort();
            // Numeric order after the first three characters gives 3, 12, 100, where plain string
            // order would put COM100 and COM12 before COM3.
            Assert.Equal(new[] { "COM3", "COM12", "COM100" }, ports.Select(port => port.path));

            // The same ordering is checked on the CodeDevice type reached through the static
            // import of CodeDevice8200.
            var oldPorts = new List<CodeDevice>
            {
                new CodeDevice(Code_DeviceType.CodeDevice_Serial, "COM12", 1),
                new CodeDevice(Code_DeviceType.CodeDevice_Serial, "COM3", 2)
            };
            oldPorts.Sort();
            Assert.Equal(new[] { "COM3", "COM12" }, oldPorts.Select(port => port.path));

            // Two paths with the same port number compare as 1, not 0.
            Assert.Equal(1, oldPorts[0].CompareTo(new CodeDevice(Code_DeviceType.CodeDevice_Serial, "COM3", 4)));
            // A path shorter than three characters leaves nothing after the prefix, and the
            // comparison throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ports[0].CompareTo(new CodeUtil.CodeDevice(CodeUtil.Code_DeviceType.CodeDevice_Serial, "CO", 5)));
        }
    }
}
