/*
 * Wraps one reader device reached through a native helper library and keeps its identity, status
 * and transfer progress for the rest of the program. The constructor parses an XML fragment
 * describing the port, picks the connection kind, opens vendor and base-station USB devices
 * natively and, for keyboard kinds, queries reader details at once. Reader details come from
 * RefreshReaderInfo, which asks the native library synchronously, or from the receive callback
 * when an incoming packet carries the expected tags. Both paths end in ParseDeviceInfo, which
 * reads attributes through RetrieveDeviceField8200. DownloadFile_8200 starts transfers, and the
 * library reports back through downloadprogress, which drives DeviceStatus and Progress; InUse is
 * the shared busy flag among these methods.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace DirectConnect
{
    /// <summary>
    /// Built only through the string constructor, since the parameterless one is private; each
    /// instance owns one native handle, and its identity strings stay null until a parse fills
    /// them.
    /// </summary>
    public class CodeDevice8200
    {      
        #region ----- Private Fields -----
        private bool _connected = false; // the device is plugged in the port                
        private bool _indeterminateProgress = false; // progress bar is indeterminate or not
        private int _progress;  // progress bar                
        /// <summary>
        /// Parsed as hexadecimal from the devHandle element in the constructor and then passed to
        /// every native call this class makes.
        /// </summary>
        public IntPtr _deviceHandle; // the low level device handle                        
        private string _deviceInfo;
        private string _serialNumber;
        private string _oemId;
        private string _applicationVersion;
        private string _bootVersion;
        private string _modelname;       
                
        private string _radioAddress;
        private string _radioFirmwareVersion;
        private string _radioSoftDeviceVersion;
        private string _radioName;
        private int _batteryVoltage;
        
        private bool _isAllowed;
        private bool _isSelected;
        private bool _isEnabled = false;               
        private bool _isConfigurable;

        /// <summary>
        /// Backing field of InUse; RefreshReaderInfo returns at once while it is true, and
        /// DownloadFile_8200 polls until it turns false.
        /// </summary>
        private bool _inUse;
        private bool _modemTimerEvent;
        /// <summary>
        /// Only ever set to false in this class; RefreshReaderInfo returns without doing anything
        /// while it is true.
        /// </summary>
        private bool _isDeleted = false;

        private CommunicationMode _deviceType;
        private bool _isFWUpdateAvailable;
        private string _applicationFirmwareVersionAtServer;
        private DeviceStatusOptions _deviceStatus;
        /// <summary>
        /// Raised together with InUse for the whole of RefreshReaderInfo, including its two-second
        /// pause at the end.
        /// </summary>
        public bool _busyGettingReaderInfo = false;
        private bool _beingChecked = false;
        #endregion

        /// <summary>
        /// Native-side kind chosen in the constructor from the type element; if the text matches
        /// none of the listed names it keeps CodeDevice_Serial, the enum's zero value.
        /// </summary>
        private CodeUtil.Code_DeviceType _type;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable for as long as this instance lives,
        /// which matters because it is handed to Code_OpenDevice as a native callback.
        /// </summary>
        private CodeUtil.ReceiveDataNotification _recieveData;
        private CodeUtil.ImageUploadProgessNotification _imgUploadProgress;
        /// <summary>
        /// Set to downloadprogress in the constructor and passed to every Code_DownloadFile call,
        /// so all progress reports for this device go through that method.
        /// </summary>
        public CodeUtil.downloadProgressNotification _downloadProgressNotification;
        /// <summary>
        /// Result of OpenDevice; kinds the constructor does not open leave it at 0, so they go down
        /// the connected branch without any native open.
        /// </summary>
        private int success;
        /// <summary>
        /// While true, incoming data packets are still forwarded to OnDeviceDataEvent but are never
        /// parsed as reader information.
        /// </summary>
        public bool GetConfigSettings = false;
        private CodeUtil.OnProgressCallback _onUploadFileProgress;
        private string _hardware;
        private string _hardwareVersion;

        /// <summary>
        /// Raised from the receive callback for every non-empty decoded string and also for
        /// zero-length notifications, which carry an empty string.
        /// </summary>
        public event DeviceDataEventHandler OnDeviceDataEvent;
        private CodeDevice8200()
        {
        }

        public CodeDevice8200(string deviceInfo)
        {
                        
            // Wrapping gives the fragment a single root element, which LoadXml requires, and
            // supplies the /device/path and /device/type paths that ParseDeviceInfo and
            // RefreshReaderInfo select later.
            deviceInfo = @"<device>" + deviceInfo + @"</device>";
            _beingChecked = false;            

            _deviceInfo = deviceInfo;
            _downloadProgressNotification = downloadprogress;
            // Adapts the native callback shape to the handler: the data type is cast by value from
            // CodeUtil.Code_DataType to this class's Code_DataType, which lists its members in the
            // same order, and the int size becomes uint.
            _recieveData = (handle, type, bufferData, buffsize) => _recieveDataNotification(handle, (Code_DataType)type, bufferData, (uint)buffsize);
            
            XmlDocument doc = new XmlDocument();            
            doc.LoadXml(_deviceInfo);
            
            // Only the first element of each name is read; type and devHandle must be present for
            // the constructor to finish, and path must be present when the open succeeds.
            XmlNodeList nodeList = doc.GetElementsByTagName("path");
            XmlNodeList typelist = doc.GetElementsByTagName("type");
            XmlNodeList Handlelist = doc.GetElementsByTagName("devHandle");

            if (typelist[0].InnerText.Equals("Serial_Port"))
            {
                _type = CodeUtil.Code_DeviceType.CodeDevice_Serial;
            }
            else if (typelist[0].InnerText.Equals("Hid_Vendor"))
            {
                _type = CodeUtil.Code_DeviceType.CodeDevice_UsbVendor;
            }
            else if (typelist[0].InnerText.Equals("Hid_BaseStation"))
            {
                _type = CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStation;
            }
            else if (typelist[0].InnerText.Equals("Hid_BaseStationDevice"))
            {
                _type = CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStationDevice;
            }
            else if (typelist[0].InnerText.Equals("Hid_Keyboard"))
            {
                _type = CodeUtil.Code_DeviceType.CodeDevice_UsbKb;
            }
            else if (typelist[0].InnerText.Equals("Hid_KBBaseStation"))
            {
                _type = CodeUtil.Code_DeviceType.CodeDevice_UsbKbBaseStation;
            }
            else if (typelist[0].InnerText.Equals("Vcom_Port"))
            {
                // Vcom_Port shares the serial kind, so such a device ends up with DeviceType
                // SerialPort8200 rather than VcomPort, and ParseDeviceInfo reads its fields from
                // the RD element.
                _type = CodeUtil.Code_DeviceType.CodeDevice_Serial;
            }            
            
            // The inner XML must be bare hex digits without a prefix; for example, 1A2B becomes a
            // handle of 6699.
            _deviceHandle = new IntPtr(long.Parse(Handlelist[0].InnerXml, System.Globalization.NumberStyles.HexNumber));                                                         
            // Stored for native progress reporting; the target method ignores its arguments and
            // always returns 1.
            _onUploadFileProgress=UploadFileProgressCallback;

            // Only these three kinds are opened natively here; serial and keyboard kinds keep
            // success at 0.
            switch (_type)
            {
                case CodeUtil.Code_DeviceType.CodeDevice_UsbVendor:
                case CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStation:
                case CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStationDevice:
                    success = OpenDevice();                                   
                    break;
            }

            // A result of 0 counts as a successful open.
            if (success == 0)
            {                
                _connected = true;
                _isDeleted = false;                
                RawDeviceName = nodeList[0].InnerText;
                Progress = 0;
                // IsSelected can only be set inside this class; it becomes false again when
                // IsAllowed is later set to false.
                IsSelected = true;
                InUse = false;
                IsAllowed = true;
                IsEnabled = true;
                
                switch (_type)
                {
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbVendor:
                        DeviceType = CommunicationMode.UsbHid;
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStation:
                        DeviceType = CommunicationMode.UsbHidBaseStation;
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStationDevice:
                        DeviceType = CommunicationMode.UsbHideBaseStationDevice;
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_Serial:
                        DeviceType = CommunicationMode.SerialPort8200;
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbVcom:
                        DeviceType = CommunicationMode.VcomPort;
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbKb:
                        DeviceType = CommunicationMode.UsbKeyboard;
                        // RefreshReaderInfo runs synchronously, and its closing Thread.Sleep means
                        // constructing a keyboard device blocks for at least two seconds.
                        RefreshReaderInfo(true,false);
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbKbBaseStation:
                        DeviceType = CommunicationMode.UsbKeyboardBaseStation;
                        // For this kind RefreshReaderInfo makes no native query, so its result
                        // stays -1 and it takes the fallback path: the path text becomes
                        // DeviceName, IsAllowed turns false, which clears IsSelected, and the
                        // identity fields are emptied.
                        RefreshReaderInfo(true, false);	
                        break;
                }                                
            }
            else
            {
                // The base-station kinds are not mapped in this branch, so after a failed open
                // their DeviceType stays at its default, Unknown.
                Progress = 0;                 
                _connected = false;
                InUse = false;
                switch (_type)
                {
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbVendor:
                        DeviceType = CommunicationMode.UsbHid;
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_Serial:
                        DeviceType = CommunicationMode.SerialPort8200;
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbKb:
                        DeviceType = CommunicationMode.UsbKeyboard;                        
                        break;
                    case CodeUtil.Code_DeviceType.CodeDevice_UsbKbBaseStation:
                        DeviceType = CommunicationMode.UsbKeyboardBaseStation;	                        
                        break;
                }                                                
            }
            _modemTimerEvent = false;            
            
        }

        #region ----- Public Methods -----

        /// <summary>
        /// Returns the native result unchanged; the constructor treats 0 as success. The receive
        /// and image callbacks are registered for this handle at the same time.
        /// </summary>
        public int OpenDevice()
        {
            return CodeUtil.NativeMethods.Code_OpenDevice(
                    _deviceHandle,
                    _recieveData,
                    _imgUploadProgress);
        }
        
        public event DeviceStatusHandler OnDeviceStatusUpdate;

        #region ----- DeviceStatus -----
        /// <summary>
        /// Listeners are notified only when the value actually changes, so repeated progress
        /// reports with the same status do not fire OnDeviceStatusUpdate again.
        /// </summary>
        public DeviceStatusOptions DeviceStatus
        {
            get { return _deviceStatus; }
            set
            {                
                if (value != _deviceStatus)
                {
                    _deviceStatus = value;
                    if (OnDeviceStatusUpdate != null) OnDeviceStatusUpdate(this, new DeviceStatusArgs(_deviceStatus));
                }
            }
        }
        #endregion        

        #region ----- Progress -----
        /// <summary>
        /// Every set raises change notifications for both Progress and ProgressPercent, even when
        /// the value is unchanged.
        /// </summary>
        public int Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged("Progress"); OnPropertyChanged("ProgressPercent"); }
        }        
        #endregion

        /// <summary>
        /// Read by downloadprogress after each native progress report, and reset to false at the
        /// start of each DownloadFile_8200 call.
        /// </summary>
        public bool CancelDownload { get; set; }
        private int UploadFileProgressCallback(IntPtr handle, int progress)
        {
            return 1;
        }

        /// <summary>
        /// Receives a truncated copy of the text when the decoded string is longer than the
        /// reported size; nothing else in this class reads it.
        /// </summary>
        private StringBuilder information = new StringBuilder(65546);
        
        /// <summary>
        /// Native receive handler: it decodes the buffer as ANSI text, may parse it as reader
        /// information, forwards it to OnDeviceDataEvent and always returns 0 to the library.
        /// </summary>
        public int _recieveDataNotification(IntPtr handle, Code_DataType type, IntPtr bufferData, uint buffsize)
        {
            int datalength = (int)buffsize;
                        
            // A zero-size notification still reaches listeners, but with an empty string, and the
            // buffer pointer is never read.
            if (datalength == 0)
            {
                if (OnDeviceDataEvent != null) OnDeviceDataEvent(this, new DeviceDataArgs(handle, type, string.Empty, buffsize));
                return 0;
            }
            
            // Copies exactly buffsize bytes from native memory as ANSI text, so the string does
            // not depend on a terminating zero.
            string str = Marshal.PtrToStringAnsi(bufferData, (int)buffsize);
            
            if (!string.IsNullOrEmpty(str))
            {
                // Cuts the string back to the reported size; for example, a 12-character result
                // with a size of 10 keeps the first 10 characters.
                if (str.Length > datalength)
                {
                    information = new StringBuilder(datalength);
                    str = str.Remove(datalength);
                    information.Append(str);
                }
                if (type == Code_DataType.CodeData_Packet)
                {
                    if (!GetConfigSettings)
                    {
                        // Only a data packet that starts with <RD and also contains the FW, RR,
                        // CP, QD and TC tag openings is treated as a full reader-information
                        // reply.
                        if (str.StartsWith("<RD") && str.Contains("<FW") && str.Contains("<RR") && str.Contains("<CP") && str.Contains("<QD") && str.Contains("<TC"))
                        {
                            ParseDeviceInfo(str);
                        }
                    }
                }
                if (OnDeviceDataEvent != null)
                {
                    OnDeviceDataEvent(this, new DeviceDataArgs(handle, type, str, buffsize));
                }
            }
            return 0;
        }

        /// <summary>
        /// Synchronous query of reader details. It chooses the native call by kind, parses the XML
        /// reply, and for one model also reads radio details and, on a base-station device, battery
        /// voltage. On failure it falls back to naming the device by its path and clearing identity
        /// fields.
        /// </summary>
        public void RefreshReaderInfo(bool updateStatus, bool communicateWithDevice)
        {          
            if (_isDeleted)
            {                               
                return;
            }
            if (_inUse)
            {                
                return;
            }

            // Claims the busy flag before any native call so that DownloadFile_8200 waits and a
            // second RefreshReaderInfo returns early.
            InUse = _busyGettingReaderInfo = true;

            // Stays -1 when no native call is made, which sends the method into the failure
            // branch.
            int ret = -1;
            // Make query
            StringBuilder xmlString = new StringBuilder(65536);
            if (_type == CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStation || _type == CodeUtil.Code_DeviceType.CodeDevice_UsbKbBaseStation)
            {
                // The keyboard base station also enters this branch but makes no call, so its
                // result stays -1.
                if (_type == CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStation)
                    ret = CodeUtil.NativeMethods.Code_GetBaseStationInfo(_deviceHandle, xmlString, xmlString.Capacity);
            }
            else if (_type == CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStationDevice)
            {
                ret = CodeUtil.NativeMethods.Code_GetReaderInfo(_deviceHandle, xmlString, xmlString.Capacity);
            }
            else if (_type != CodeUtil.Code_DeviceType.CodeDevice_UsbKbBaseStation)
            {
                ret = CodeUtil.NativeMethods.Code_GetReaderInfo(_deviceHandle, xmlString, xmlString.Capacity);
            }

            // A native result of 0 means the buffer holds the reply XML.
            if (ret == 0)
            {                
                try
                {
                    ParseDeviceInfo(xmlString.ToString());                                        
                    // The extra radio query runs only when the model name just parsed equals this
                    // literal.
                    if (ModelName == "CR2700")
                    {
                        StringBuilder btdevinfo = new StringBuilder(65536);
                        CodeUtil.NativeMethods.Code_GetReaderBtInfo(_deviceHandle, btdevinfo, btdevinfo.Capacity);
                        XmlDocument _BTInfoDoc = new XmlDocument();

                        _BTInfoDoc.LoadXml(btdevinfo.ToString());
                        RadioAddress = RetrieveDeviceField8200(_BTInfoDoc, "DA", "BT");
                        RadioFirmwareVersion = RetrieveDeviceField8200(_BTInfoDoc, "RV", "BT");
                        RadioSoftDeviceVersion = RetrieveDeviceField8200(_BTInfoDoc, "SV", "BT");
                        RadioName = RetrieveDeviceField8200(_BTInfoDoc, "DN", "BT");

                        //Read battery voltage if its base station device
                        if (_type == CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStationDevice)
                        {
                            StringBuilder batterydevinfo = new StringBuilder(65536);
                            CodeUtil.NativeMethods.Code_GetBtBatteryInfo(_deviceHandle, batterydevinfo, batterydevinfo.Capacity);
                            XmlDocument _batteryInfoDoc = new XmlDocument();
                            _batteryInfoDoc.LoadXml(batterydevinfo.ToString());

                            int batteryVoltage = 0;
                            // A missing or non-numeric BV attribute gives a voltage of 0.
                            if (!int.TryParse(RetrieveDeviceField8200(_batteryInfoDoc, "BV", "RD"), out batteryVoltage)) batteryVoltage = 0;
                            _batteryVoltage = batteryVoltage;
                        }
                    }
                    // Ready is set only if parsing and the extra queries did not throw; when one
                    // throws, the exception is swallowed and the status stays as it was.
                    DeviceStatus = DeviceStatusOptions.Ready;
                }
                catch (Exception e)
                {
                }
            }
            else
            {
                // For these modes the device is still named from the path in the stored fragment;
                // marking it not allowed also clears IsSelected.
                if (DeviceType == CommunicationMode.UsbKeyboardBaseStation || DeviceType == CommunicationMode.SerialPort8200 || DeviceType == CommunicationMode.VcomPort)
                {
                    if (_deviceInfo.Length > 10)
                    {
                        try
                        {                            
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(_deviceInfo);
                            XmlNode node = doc.SelectSingleNode("/device/path");
                            DeviceName = node.InnerText;         
                            RawDeviceName = node.InnerText;
                            IsAllowed = false;
                        }
                        catch (Exception e)
                        {
                        }
                    }
                }                
                // The identity fields are cleared, while the radio fields and the battery voltage
                // keep their last values.
                DeviceStatus = DeviceStatusOptions.Unknown;
                SerialNumber = "";
                ApplicationFirmwareVersion = "";
                BootFirmwareVersion = "";
                RunningApp = "";
                OemID = "";
                FlashVersion = "";
                Hardware="";
                HardwareVersion="";
                MaintenanceVersion = "";
                KernelVersion = "";
                RootFileSystem = "";
                OemDecode = "";
                ModelName = "";
            }

            // The busy flag is held for two more seconds after the query, so waiting downloads
            // start only after this pause.
            System.Threading.Thread.Sleep(2000);
            InUse = _busyGettingReaderInfo = false;
        }

        /// <summary>
        /// Native download progress callback: it translates each status report into DeviceStatus
        /// and Progress, remembers the last transfer status in _lastStatus, and returns 1 to cancel
        /// or 0 to continue.
        /// </summary>
        private int downloadprogress(IntPtr handle, CodeUtil.CodeFileDownloadStatus status, int progress)
        {
            switch(status)
            {
                case CodeUtil.CodeFileDownloadStatus.Code_FileUploading:
                    DeviceStatus = DeviceStatusOptions.UploadingFile;
                    _lastStatus = DeviceStatus;
                    Progress = progress;
                    break;

                case CodeUtil.CodeFileDownloadStatus.Code_FileDownloading:
                    DeviceStatus = DeviceStatusOptions.DownloadingFile;
                    _lastStatus = DeviceStatus;
                    Progress = progress;
                    break;

                // Completion is turned into the matching success status using the remembered last
                // status; after six uploading reports and then a complete report, DeviceStatus
                // becomes SuccessfulFileUpload. With any other remembered status, DeviceStatus is
                // left unchanged.
                case CodeUtil.CodeFileDownloadStatus.Code_FileComplete:                    
                    Progress = progress;
                    if (_lastStatus == DeviceStatusOptions.DownloadingFile) DeviceStatus = DeviceStatusOptions.SuccessfulFileDownload;
                    if (_lastStatus == DeviceStatusOptions.UploadingFile) DeviceStatus = DeviceStatusOptions.SuccessfulFileUpload;
                    _lastStatus = DeviceStatus;
                    break;

                case CodeUtil.CodeFileDownloadStatus.Code_FileInstalling:
                    DeviceStatus = DeviceStatusOptions.InstallingFile;
                    _lastStatus = DeviceStatus;
                    Progress = progress;
                    break;
             
                case CodeUtil.CodeFileDownloadStatus.Code_DeviceRebooting:
                    DeviceStatus = DeviceStatusOptions.Rebooting;
                    _lastStatus = DeviceStatus;
                    Progress = progress;
                    break;

                // Progress is not updated here, and the callback thread is held for one second
                // before returning.
                case CodeUtil.CodeFileDownloadStatus.Code_DeviceConnected:
                    DeviceStatus = DeviceStatusOptions.SuccessfulFileDownload;
                    System.Threading.Thread.Sleep(1000);
                    break;

                // Clearing InUse here matters because DownloadFile_8200 returns on failure without
                // clearing it itself.
                case CodeUtil.CodeFileDownloadStatus.Code_FileDownloadError:
                    DeviceStatus = DeviceStatusOptions.FailedFileDownload;
                    InUse = false;
                    break;
            }

            // Cancellation is checked after every report, so setting CancelDownload takes effect
            // at the next progress callback.
            return CancelDownload == true ? 1 : 0;
        }
        #endregion

        #region ----- INotifyPropertyChanged -----

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name when any handler is attached; callers pass
        /// names as literal strings.
        /// </summary>
        private void OnPropertyChanged(string fieldName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
        }

        #endregion      

        public CommunicationMode DeviceType
        {
            get { return _deviceType; }
            set { _deviceType = value; }
        }
        
        /// <summary>
        /// Fires PropertyChanged only when the value flips; this is the busy flag shared by
        /// RefreshReaderInfo, DownloadFile_8200 and downloadprogress.
        /// </summary>
        public bool InUse
        {
            get { return _inUse; }
            set
            {
                if (_inUse != value)
                {
                    _inUse = value;
                    OnPropertyChanged("InUse");
                }                                                
            }
        } 

        /// <summary>
        /// Only stored here; no method in this class reads it.
        /// </summary>
        public bool BeingChecked
        {
            get { return _beingChecked; }
            set { _beingChecked = value; }
        }

        private bool _enumInProgress;
        public bool DeviceEnumerationInProgress
        {
            get { return _enumInProgress; }
            set { _enumInProgress = value; }
        }

        #region ----- DownloadFile -----

        /// <summary>
        /// Transfers a file to the device through the native library and returns the library's
        /// retCode, or CODE_FAILURE for a base-station device or when an exception is swallowed. It
        /// waits until no other operation holds InUse, then holds it for the transfer.
        /// </summary>
        public async Task<CodeUtil.NativeMethods.retCode> DownloadFile_8200(string fileName)
        {
            CodeUtil.NativeMethods.retCode retVal = CodeUtil.NativeMethods.retCode.CODE_FAILURE;
            // Polls every 200 ms without a timeout, so a flag that never clears keeps this call
            // waiting.
            while (InUse == true)
            {
                await Task.Delay(200);
            }
            InUse = true;
            CancelDownload = false;
            Progress = 0;

            try
            {
                // The HID base station is refused before any transfer, and the busy flag is
                // released first.
                if (DeviceType == CommunicationMode.UsbHidBaseStation)
                {
                    InUse = false;
                    return CodeUtil.NativeMethods.retCode.CODE_FAILURE;
                }

                if (DeviceType == CommunicationMode.UsbHid)
                {
                    // These extensions are sent as firmware, and anything else lets the library
                    // pick by extension; update.bin goes as firmware, while config.xml goes by
                    // file type. The match is case-sensitive, so UPDATE.BIN does not count.
                    if(fileName.EndsWith(".crvfw") || fileName.EndsWith(".crcaz") || fileName.EndsWith(".bin") ||fileName.EndsWith(".crafw"))
                    {
                        // The length passed is the count of characters in the name.
                        retVal = CodeUtil.NativeMethods.Code_DownloadFile(_deviceHandle, fileName, fileName.Length, CodeUtil.Code_FileType.CodeFile_Firmware, _downloadProgressNotification);
                    }
                    else
                    {
                        retVal = CodeUtil.NativeMethods.Code_DownloadFile(_deviceHandle, fileName, fileName.Length, CodeUtil.Code_FileType.CodeFile_byFileType, _downloadProgressNotification);
                    }
                }
                else
                {
                    retVal = CodeUtil.NativeMethods.Code_DownloadFile(_deviceHandle, fileName, fileName.Length, CodeUtil.Code_FileType.CodeFile_byFileType, _downloadProgressNotification);
                    // The loop runs only if DeviceStatus is still DownloadingFile or
                    // InstallingFile after the native call returns, and it relies on
                    // downloadprogress to move the status on while this thread sleeps two seconds
                    // at a time.
                    if (DeviceType == CommunicationMode.UsbHideBaseStationDevice)
                    {
                        while (DeviceStatus == DeviceStatusOptions.DownloadingFile || DeviceStatus == DeviceStatusOptions.InstallingFile)
                        {
                            Thread.Sleep(2000);
                            // On success the status is reset to Ready and InUse is cleared;
                            // continue then rechecks the loop condition, which now fails, so the
                            // loop ends.
                            if (DeviceStatus == DeviceStatusOptions.SuccessfulFileDownload || DeviceStatus == DeviceStatusOptions.Ready)
                            {
                                try
                                {
                                    DeviceStatus = DeviceStatusOptions.Ready;                                    
                                    InUse = false;                                    
                                    continue;
                                }
                                catch (Exception ex)
                                {                                    
                                    return retVal;
                                }
                            }
                            else if (DeviceStatus == DeviceStatusOptions.FailedFileDownload)
                            {
                                DeviceStatus = DeviceStatusOptions.Ready;
                                
                                return CodeUtil.NativeMethods.retCode.CODE_FAILURE;
                            }
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
            }
            
            InUse = false;
            return retVal;
        }
        #endregion

        /// <summary>
        /// Fills the identity properties from a reader-information XML string and then builds
        /// DeviceName from the port kind, the model and the serial number. Any parse error is
        /// swallowed and leaves earlier values in place.
        /// </summary>
        public void ParseDeviceInfo(string readerInfo)
        {            
            try
            {
                // A reply containing both INVAL and <Response is skipped, so no field changes.
                if(readerInfo.Contains("INVAL") && readerInfo.Contains("<Response"))
                {                    
                    return;
                }                
                XmlDocument devinfoDoc = new XmlDocument();                    
                devinfoDoc.LoadXml(_deviceInfo);                
                // The port type is read from the stored wrapper fragment before the same document
                // object is reloaded with the reply.
                XmlNode DevTypenode = devinfoDoc.SelectSingleNode("/device/type");
                string type = DevTypenode.InnerText;                
                devinfoDoc.LoadXml(readerInfo);

                // Base stations keep their fields on MI and BT elements, while every other kind
                // uses RD.
                if (_type == CodeUtil.Code_DeviceType.CodeDevice_UsbBaseStation)
                {
                    SerialNumber = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "SN", "MI");
                    ApplicationFirmwareVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "VS", "BT");
                    BootFirmwareVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "BO", "BT");
                    ModelName = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "MT", "BT");
                    Hardware = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "MD", "BT");
                    HardwareVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "HW", "BT");
                    MaintenanceVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "BV", "BT");
                    RadioAddress = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "BA", "BT");
                    RadioSoftDeviceVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "SD", "BT");
                    RadioName = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "AN", "BT");
                    CNumber = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "FT", "BT");
                }
                else
                {
                    SerialNumber = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "SN", "RD");
                    ApplicationFirmwareVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "VS", "RD");
                    BootFirmwareVersion = "NA";
                    RunningApp = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "running", "RD");
                    OemID = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "HR", "RD");
                    ModelName = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "MD", "RD");                    
                    FlashVersion = "NA";
                    // Hardware, HardwareVersion and OemID are all read from the same HR attribute,
                    // so all three hold the same text.
                    Hardware = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "HR", "RD");
                    HardwareVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc,"HR","RD");
                    MaintenanceVersion = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "maint_ver", "RD");
                    RootFileSystem = "NA";
                    OemDecode = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "DV", "RD");
                    CNumber = CodeDevice8200.RetrieveDeviceField8200(devinfoDoc, "TY", "RD");
                }

                string nodeName;                
                // Choose the name prefix and raw name by port type; serial and virtual ports take
                // them from the path in the stored fragment.
                if ("Serial_Port" == type)
                {                    
                    devinfoDoc.LoadXml(_deviceInfo);
                    DevTypenode = devinfoDoc.SelectSingleNode("/device/path");
                    nodeName = DevTypenode.InnerText + ": " + ModelName;
                    RawDeviceName = DevTypenode.InnerText;                                      
                }
                else if ("Vcom_Port" == type)
                {                    
                    devinfoDoc.LoadXml(_deviceInfo);
                    DevTypenode = devinfoDoc.SelectSingleNode("/device/path");
                    // With path COM5 and model M1, the name becomes VCOM5: M1, and then VCOM5: M1
                    // (SN123) after the serial number is added below.
                    nodeName = "V" + DevTypenode.InnerText + ": " + ModelName;
                    RawDeviceName = DevTypenode.InnerText;                    
                }
                else if ("Usb_Hid_Bt" == type)
                {
                    nodeName = "USB BT HID: ";
                    RawDeviceName = "USB BT HID";                    
                }
                else if ("Socket_Port" == type)
                {
                    nodeName = "NET: ";
                    RawDeviceName = "NET";                    
                }
                else if ("Hid_BaseStation" == type)
                {
                    nodeName = ModelName;
                    RawDeviceName = "Hid BaseStation";
                }
                else if ("Hid_BaseStationDevice" == type)
                {
                    nodeName = ModelName;
                    RawDeviceName = "Hid BaseStationDevice";
                }
                else
                {
                    nodeName = ModelName;
                    RawDeviceName = "USB HID";
                }

                // A device with model M1, an unmatched type and serial SN123 becomes M1 (SN123).
                DeviceName = nodeName + " (" + SerialNumber + ")";          
                IsAllowed = true;

            }
            catch (Exception e)
            {                                
            }
        }

        /// <summary>
        /// Returns the first attribute named fieldName, or an empty string. When the document root
        /// is named nodename, the root's children are searched before the root itself; otherwise
        /// the root's children named nodename are searched.
        /// </summary>
        public static string RetrieveDeviceField8200(XmlDocument doc, string fieldName,string nodename)
        {            
            // The XPath is evaluated from the document node, so it matches only a root element
            // called nodename.
            XmlNode myNode = doc.SelectSingleNode(nodename);
            if (myNode != null)
            {
                foreach (XmlNode child in myNode)
                {
                    foreach (XmlAttribute Field in child.Attributes)
                    {
                        if (Field.Name == fieldName)
                        {                            
                            // Within this branch an SN attribute counts only on an element named
                            // RR; for example, with the root <RD SN="1"><RR SN="2"/></RD>, asking
                            // for SN under RD returns 2.
                            if (Field.Name == "SN")
                            {
                                if (Field.OwnerElement.Name == "RR")
                                {
                                    return Field.Value;
                                }
                            }
                            else
                            {                                
                                return Field.Value;
                            }
                        }
                    }
                }
                // The root's own attributes are checked only after every child, so a child
                // attribute with the same name wins.
                foreach (XmlAttribute Field in myNode.Attributes)
                {
                    if (Field.Name == fieldName)
                    {
                        if (Field.Name == "SN")
                        {
                            if (Field.OwnerElement.Name == "RR")
                            {
                                return Field.Value;
                            }
                            
                        }
                        else
                        {                            
                            return Field.Value;
                        }
                    }
                }    
            }
            else
            {
                // In this branch the SN rule does not apply, and the first matching attribute of
                // any child of the root is returned.
                foreach (XmlNode child in doc.DocumentElement.SelectNodes(nodename))
                {
                    foreach (XmlAttribute Field in child.Attributes)
                    {
                        if (Field.Name == fieldName)
                        {
                            return Field.Value;
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Invoked with true by the ApplicationFirmwareVersion setter whenever that value changes.
        /// </summary>
        public DeviceNameChange OnDeviceNameChange { get; set; }               
               
        #region ----- Properties -----

        public string RunningApp { get; set; }
        public string FlashVersion { get; set; }
        public string MaintenanceVersion { get; set; }
        public string KernelVersion { get; set; }
        public string RootFileSystem { get; set; }
        public string OemDecode { get; set; }
        
        public string RawDeviceName { get; set; }
        public string CNumber { get; set; }
        /// <summary>
        /// Turning this off also deselects the device; turning it back on does not reselect it.
        /// </summary>
        public bool IsAllowed
        {
            get { return _isAllowed; }
            set
            {
                if (value != _isAllowed)
                {
                    if (value == false) IsSelected = false;
                    _isAllowed = value;
                }
            }
        }       
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { if (value != _isEnabled) { _isEnabled = value; } }
        }
               
        private string _deviceName = ""; // Device name        
        public string DeviceName
        {
            get { return _deviceName; }
            set
            {
                if (value != _deviceName)
                {
                    _deviceName = value;
                }
            }
        } 
        
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { if (_serialNumber != value) { _serialNumber = value; } }
        }

        /// <summary>
        /// A change notifies OnDeviceNameChange with true, so each parse that changes the version
        /// triggers the handler.
        /// </summary>
        public string ApplicationFirmwareVersion
        {
            get { return _applicationVersion; }
            set
            {
                if (_applicationVersion != value)
                {
                    _applicationVersion = value;
                    if (OnDeviceNameChange != null) OnDeviceNameChange(this, true); // signal update needed
                }
            }
        }
        /// <summary>
        /// This setter alone among the identity properties raises PropertyChanged.
        /// </summary>
        public string BootFirmwareVersion
        {
            get { return _bootVersion; }
            set
            {
                if (_bootVersion != value)
                {
                    _bootVersion = value;
                    OnPropertyChanged("BootFirmwareVersion"); // signal update needed
                }
            }
        }
        public string OemID
        {
            get { return _oemId; }
            set { if (_oemId != value) { _oemId = value; } }
        }
        public string RadioAddress
        {
            get { return _radioAddress; }
            set { if (_radioAddress != value) { _radioAddress = value; } }
        }

        public string RadioSoftDeviceVersion
        {
            get { return _radioSoftDeviceVersion; }
            set { if (_radioSoftDeviceVersion != value) { _radioSoftDeviceVersion = value; } }
        }

        public string RadioName
        {
            get { return _radioName; }
            set { if (_radioName != value) { _radioName = value; } }
        }        

        public string ModelName
        {
            get { return _modelname; }
            set { if (value != _modelname) { _modelname = value; } }
        }

        public string Hardware
        {
            get { return _hardware; }
            set { if (value != _hardware) { _hardware = value; } }
        }
        public string HardwareVersion
        {
            get { return _hardwareVersion; }
            set { if (value != _hardwareVersion) { _hardwareVersion = value; } }
        }

        public bool IsSelected { get; private set; }        

        public string RadioFirmwareVersion
        {
            get { return _radioFirmwareVersion; }
            set { if (_radioFirmwareVersion != value) { _radioFirmwareVersion = value; } }
        }
        public int BatteryVoltage
        {
            get { return _batteryVoltage; }
            set { if (_batteryVoltage != value) { _batteryVoltage = value; } }
        }
        /// <summary>
        /// Starts as Ready, so a completion report with no earlier upload or download report leaves
        /// DeviceStatus unchanged.
        /// </summary>
        private DeviceStatusOptions _lastStatus = DeviceStatusOptions.Ready;
        public AutoResetEvent fileDownloadEvent = new AutoResetEvent(false);
        #endregion

        #region -----Events-----

        /// <summary>
        /// Carries the new status to OnDeviceStatusUpdate listeners.
        /// </summary>
        public class DeviceStatusArgs
        {
            public DeviceStatusArgs(DeviceStatusOptions s)
            {
                Status = s;
            }

            public DeviceStatusOptions Status { get; private set; }
        }

        #endregion
        /// <summary>
        /// buffer holds the decoded and possibly truncated text, while buffsize keeps the size the
        /// library reported.
        /// </summary>
        public class DeviceDataArgs
        {
            public IntPtr handle;
            public Code_DataType type;
            public string buffer;
            public uint buffsize;

            public DeviceDataArgs(IntPtr _handle, Code_DataType _type,
                string _buffer, uint _buffsize)
            {
                handle = _handle;
                type = _type;
                buffer = _buffer;
                buffsize = _buffsize;
            }
        }

        /// <summary>
        /// Groups the native library's types, entry points and callback shapes; its private
        /// constructor stops instances from being created.
        /// </summary>
        public class CodeUtil
        {
            private CodeUtil()
            {
            }

            /// <summary>
            /// A device record with an int handle, ordered by the number that follows the first
            /// three characters of its path.
            /// </summary>
            public class CodeDevice : IComparable<CodeUtil.CodeDevice>
            {
                public CodeUtil.Code_DeviceType type { get; set; }
                public Code_DeviceStatus status { get; set; }
                public string path { get; set; }
                public int devHandle { get; set; }
                public string name { get; set; }
                public string firmwareVersion { get; set; }
                public string prevfirmwareVersion { get; set; }
                public string SerialNumber { get; set; }
                public bool connected { get; set; }
                public bool imageUploading { get; set; }
                public bool isKeyboard { get; set; }
                public SemaphoreSlim fwUpgradeSema { get; set; }
                public CodeUtil.CodeFileDownloadStatus fwUpgradeStatus { get; set; }
                public int fwUpgradeProgress { get; set; }
                public bool _firmwareUpdating { get; set; }
                public string ComPortSettings { get; set; }
                /// <summary>
                /// A virtual COM device reports its path with a V prefix; the setter discards any
                /// value assigned to it.
                /// </summary>
                public string friendlyPath
                {
                    get
                    {
                        if (type == CodeUtil.Code_DeviceType.CodeDevice_UsbVcom)
                        {
                            return "V" + path;
                        }
                        else
                        {
                            return path;
                        }
                    }
                    set
                    {

                    }
                }
                public IntPtr devHandleptr
                {
                    get
                    {
                        return new IntPtr(devHandle);
                    }
                }

                public CodeDevice(CodeUtil.Code_DeviceType Type, string Path, int Devhandle)
                {
                    type = Type;
                    path = Path;
                    devHandle = Devhandle;
                    connected = false;                
                    // The semaphore starts at zero, so the first Wait blocks until someone calls
                    // Release.
                    fwUpgradeSema = new SemaphoreSlim(0);
                    prevfirmwareVersion = "";
                }

                /// <summary>
                /// Compares the numbers after the third character: COM12 against COM3 gives 1,
                /// because 12 &gt;= 3. Equal numbers also give 1, so 0 is never returned, and a
                /// suffix that is not a number makes long.Parse throw.
                /// </summary>
                public int CompareTo(CodeUtil.CodeDevice dev)
                {
                    if (long.Parse(this.path.Substring(3)) >= long.Parse(dev.path.Substring(3)))
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            
            /// <summary>
            /// The error and invalid-handle members share -1, so a case for one also matches the
            /// other.
            /// </summary>
            public enum CodeFileDownloadStatus
            {
                Code_FileDownloadError = -1,
                Code_DeviceInvalidHandle = -1,
                Code_FileDownloading = 0,
                Code_FileInstalling = 1,
                Code_DeviceRebooting = 2,
                Code_DeviceDisconnected = 3,
                Code_DeviceConnected = 4,
                Code_FileComplete = 5,
                Code_FileUploading = 6,
            };
            
            public enum Code_DataType
            {
                Code_CommandPacket,
                Code_MessagePacket,
                CodeData_Packet,            // Image Data or Text Data
                CodeData_NonPacket,         // Image Data
                CodeData_Message,           // Text Data (everything else)
                Num_CodeDataTypes
            };
            
            public enum Code_DeviceType
            {                
                CodeDevice_Serial,
                CodeDevice_UsbKb,
                CodeDevice_UsbVendor,
                CodeDevice_UsbVcom,
                CodeDevice_UsbCdc,
                CodeDevice_UsbKbBaseStation = 8241,
                CodeDevice_UsbBaseStation = 8242,
                CodeDevice_UsbBaseStationDevice = 8243
            };
            
            public enum Code_FileType
            {
                CodeFile_none = -1,       // not set
                CodeFile_Firmware,       // l100 firmware
                CodeFile_License,        // license file
                CodeFile_byFileType,     // dll determines type of file it is based on extension
                Num_CodeFileTypes    // total number of file types
            };

            /// <summary>
            /// A separate enum from the DeviceStatusOptions declared further down in the outer
            /// class, which is the one the class's own members use.
            /// </summary>
            public enum DeviceStatusOptions
            {
                Unknown,
                Error,
                Ready,
                DownloadingFile,
                InstallingFile,
                Rebooting,
                SuccessfulFileDownload,
                FailedFileDownload,
                UploadingConfiguration,
                SuccessfulConfigurationUpload,
                FailedConfigurationUpload,
                DownloadingConfiguration,
                SuccessfulConfigurationDownload,
                FailedConfigurationDownload,
                UploadingImage,
                SuccessfulImageUpload,
                FailedImageUpload,
                UploadingFile,
                SuccessfulFileUpload,
                FailedFileUpload,
                TerminalConnected,
                TerminalDisconnected,
                TerminalSendingCommand,
                TerminalCommandSuccessful,
                TerminalCommandFailed,
                TerminalUploadingFile,
                RetrievingFileList,
                FailedToRetrieveFileList,
                ErasingFiles,
                FailedFileErase,
                SuccessfulFileErase,
            }

            /// <summary>
            /// P/Invoke entry points into the native library; callers pass a StringBuilder together
            /// with its Capacity as the buffer length.
            /// </summary>
            public class NativeMethods
            {
                public enum internalErrorCodes
                {
                    ENOERR,
                    ERR_FLASHPROG,
                    ERR_FLASHERASE,
                    ERR_RANGE,
                    ERR_SIZE,
                    ERR_CRC,
                    ERR_NOISR,
                    ERR_ISRSET,
                    ERR_INVAL,
                    ERR_NODEV,
                    ERR_NOMEM,
                    ERR_NODATA,
                    ERR_NXIO,
                    ERR_DEVIO,
                    ERR_BUSY,
                    ERR_INPROGRESS,
                    ERR_SHUTDOWN,
                    ERR_NOTCONNECTED,
                    ERR_CONNRESET,
                    ERR_AGAIN,
                    ERR_NOTSUPP,
                    ERR_TIMEDOUT,
                    ERR_NOINIT,
                    ERR_MTU,
                    ERR_BUFFER,
                    ERR_WINDOW,
                    ERR_CONN,
                    ERR_INVALID,
                    ERR_MALLOC,
                    ERRdummy
                }

                /// <summary>
                /// CODE_FAILURE has the value 0 and CODE_SUCCESS the value 1, the opposite sense of
                /// the int results, where the constructor treats 0 as success.
                /// </summary>
                public enum retCode { CODE_FAILURE, CODE_SUCCESS };

                /// <summary>
                /// With CharSet.Ansi, string and StringBuilder arguments are marshalled as
                /// single-byte ANSI text.
                /// </summary>
                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetVersionString(StringBuilder version, int length);

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetVersionDate(StringBuilder version, int length);

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_DetectDevices(StringBuilder xmlString, int xmlStringLength, deviceNotification deviceNotificationCallback);

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetDeviceList(StringBuilder buffer, int bufferSize);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_Init2(HWChange handler);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_OpenDevice(
                    IntPtr handle,
                    ReceiveDataNotification receiveDataCallback,    // Called when data is received on this device
                    ImageUploadProgessNotification imageProgressCallback);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_CloseDevice(IntPtr handle);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_DestroyDevice(IntPtr handle);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_SendCommand(IntPtr handle, string cmd, int cmdsize);

                /// <summary>
                /// Returns retCode directly rather than an int; the callback receives progress and
                /// status reports for this transfer.
                /// </summary>
                [DllImport("CodeUtil2.dll")]
                public static extern retCode Code_DownloadFile(
                    IntPtr devHandle,
                    string fileName,
                    int fileNameLength,
                    Code_FileType fileType,
                    downloadProgressNotification progessCallback);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_SwitchHidKeyboardToHidVendor(IntPtr devHandle);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_SetCommSettings(IntPtr handle, StringBuilder settings, int length) ;

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetCommSettings(IntPtr devHandle, StringBuilder xmlString, int xmlStringLength);

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetReaderInfo(IntPtr handle, StringBuilder xmlString, int xmlStringLength);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_GetFileList(IntPtr handle, StringBuilder options, int optionslength, StringBuilder fileList, int fileListLength);

                /// <summary>
                /// bufferLength is passed by reference, so the native side can write back a length.
                /// </summary>
                [DllImport("CodeUtil2.dll")]
                public static extern int Code_UploadFile(IntPtr handle, StringBuilder fileName, int fileNameLength, Byte[] buffer, ref int bufferLength, downloadProgressNotification progressCallback);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_EraseFile(IntPtr handle, StringBuilder fileName, int fileNameLength);

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetReaderBtInfo(IntPtr handle, StringBuilder xmlString, int xmlStringLength);

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetBaseStationInfo(IntPtr handle, StringBuilder xmlString, int xmlStringLength);

                [DllImport("CodeUtil2.dll", CharSet = CharSet.Ansi)]
                public static extern int Code_GetBtBatteryInfo(IntPtr handle, StringBuilder xmlString, int xmlStringLength);

                [DllImport("CodeUtil2.dll")]
                public static extern int Code_PerformDFU(IntPtr handle, StringBuilder fileName, downloadProgressNotification progressCallback);
            }

            // HWChange callback
            public delegate void HWChange(int status, StringBuilder deviceList, int deviceListLength);

            /// <summary>
            /// Progress callback shape used by the _onUploadFileProgress field.
            /// </summary>
            public delegate int OnProgressCallback(IntPtr handle, int progress);

            public delegate void deviceNotification(int status, StringBuilder xmlString, int xmlStringLength);
            /// <summary>
            /// Native receive shape; the constructor's lambda adapts it to
            /// _recieveDataNotification.
            /// </summary>
            public delegate int ReceiveDataNotification(IntPtr devHandle, Code_DataType type, IntPtr buffer, int bufSize);
            public delegate int ImageUploadProgessNotification(
                IntPtr devHandle, IntPtr xmlHeaderString, uint xmlHeaderLength,
                IntPtr imageData, uint imageDataLength, int progress);
            /// <summary>
            /// Native download progress shape; downloadprogress matches it.
            /// </summary>
            public delegate int downloadProgressNotification(
                IntPtr devHandle,
                CodeFileDownloadStatus status,
                int progress);
        }

        #region Old CodeDevice

        /// <summary>
        /// A second device record, with a long handle and an extra DevicePath; it uses the outer
        /// enums rather than those in CodeUtil.
        /// </summary>
        public class CodeDevice : IComparable<CodeDevice>
        {
            public Code_DeviceType type { get; set; }
            public Code_DeviceStatus status { get; set; }
            public string DevicePath { get; set; }
            public string path { get; set; }
            public long devHandle { get; set; }
            public string name { get; set; }
            public string firmwareVersion { get; set; }
            public string prevfirmwareVersion { get; set; }
            public string SerialNumber { get; set; }
            public bool connected { get; set; }
            public bool imageUploading { get; set; }
            public bool isKeyboard { get; set; }
            public SemaphoreSlim fwUpgradeSema { get; set; }
            public CodeFileDownloadStatus fwUpgradeStatus { get; set; }
            /// <summary>
            /// Typed as the status enum, unlike the int progress in CodeUtil.CodeDevice.
            /// </summary>
            public CodeFileDownloadStatus fwUpgradeProgress { get; set; }
            public bool _firmwareUpdating { get; set; }
            public string ComPortSettings { get; set; }
            public string friendlyPath
            {
                get
                {
                    if (type == Code_DeviceType.CodeDevice_UsbVcom)
                    {
                        return "V" + path;
                    }
                    else
                    {
                        return path;
                    }
                }
                set
                {

                }
            }
            public IntPtr devHandleptr
            {
                get
                {
                    return new IntPtr(devHandle);
                }
            }

            public CodeDevice(Code_DeviceType Type, string Path, long Devhandle)
            {
                type = Type;
                path = Path;
                devHandle = Devhandle;
                connected = false;                
                fwUpgradeSema = new SemaphoreSlim(0);
                prevfirmwareVersion = "";
            }

            /// <summary>
            /// Same ordering rule as CodeUtil.CodeDevice.CompareTo: the number after the first
            /// three characters, with ties giving 1.
            /// </summary>
            public int CompareTo(CodeDevice dev)
            {
                if (long.Parse(this.path.Substring(3)) >= long.Parse(dev.path.Substring(3)))
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }

        }
        public enum Code_FileType
        {
            CodeFile_none = -1,       // not set
            CodeFile_Firmware,       // l100 firmware
            CodeFile_License,        // license file
            CodeFile_byFileType,     // dll determines type of file it is based on extension
            Num_CodeFileTypes    // total number of file types
        };
        public enum CodeFileDownloadStatus
        {
            Code_FileDownloadError = -1,
            Code_DeviceInvalidHandle = -1,
            Code_FileDownloading = 0,
            Code_FileInstalling = 1,
            Code_DeviceRebooting = 2,
            Code_DeviceDisconnected = 3,
            Code_DeviceConnected = 4,
            Code_FileComplete = 5,
            Code_FileUploading = 6,
        };
        public enum Code_DataType
        {
            Code_CommandPacket, Code_MessagePacket,
            CodeData_Packet,           // Image Data or Text Data 
            CodeData_NonPacket,      // Image Data 
            CodeData_Message,        // Text Data (everything else)
            Num_CodeDataTypes
        };
        /// <summary>
        /// Status type used by the status property of both device record classes.
        /// </summary>
        public enum Code_DeviceStatus
        {
            status_ready,
            status_modeChange,
            status_open,
            status_upgrade,
            status_upgrade_failure,
            status_upgrade_canceled
        }
        /// <summary>
        /// CodeDevice_None follows the last explicit value, so it is 8244.
        /// </summary>
        public enum Code_DeviceType
        {
            CodeDevice_Serial = 0,
            CodeDevice_UsbKb,
            CodeDevice_UsbVendor,
            CodeDevice_UsbVcom,
            CodeDevice_UsbCdc,
            CodeDevice_UsbKbBaseStation = 8241,
            CodeDevice_UsbBaseStation = 8242,
            CodeDevice_UsbBaseStationDevice = 8243,
            CodeDevice_None
        };
        public enum Code_Errors
        {
            ERR_NOERR,
            ERR_INVALID,
            ERR_NODEV,
            ERR_NOMEM,
            ERR_NODATA,
            ERR_DEVIO,
            ERR_BUSY,
            ERR_NOTCONNECTED,
            ERR_NOSUPP
        };

        #endregion
        /// <summary>
        /// Value stored in DeviceType; the constructor picks it from the native kind, and the
        /// download and refresh paths branch on it.
        /// </summary>
        public enum CommunicationMode
        {
            Unknown, //Communication with reader is unknown (no reader communication)                    
            SerialPort,  //Reader connected by serial cable
            VcomPort,    //Serial over USB
            UsbHid,  //USB HID device
            UsbKeyboard, //USB Keyboard emulation
            UsbBt,   //USB device in BT module mode
            UsbBtNoBulk, // USB device in BT mode, with Bulk IN disabled
            SocketPort,  //Reader connected by socket
            SerialPort8200,  //Reader connected by serial cable (8200)                    
            UsbKeyboardBaseStation, //USB Keyboard emulation base station
            UsbHidBaseStation, // USB HID base station
            UsbHideBaseStationDevice //Base station and device connected over BT
        };        

        public delegate void DeviceDataEventHandler(object sender, DeviceDataArgs e);
        public delegate void DeviceNameChange(object sender, bool FirmwareChange);
        public delegate void DeviceStatusHandler(object sender, DeviceStatusArgs e);

        /// <summary>
        /// The status enum that DeviceStatus, DeviceStatusArgs and downloadprogress actually use
        /// within this class.
        /// </summary>
        public enum DeviceStatusOptions
        {
            Unknown,
            Error,
            Ready,
            DownloadingFile,
            InstallingFile,
            Rebooting,
            SuccessfulFileDownload,
            FailedFileDownload,
            UploadingConfiguration,
            SuccessfulConfigurationUpload,
            FailedConfigurationUpload,
            DownloadingConfiguration,
            SuccessfulConfigurationDownload,
            FailedConfigurationDownload,
            UploadingImage,
            SuccessfulImageUpload,
            FailedImageUpload,
            UploadingFile,
            SuccessfulFileUpload,
            FailedFileUpload,
            TerminalConnected,
            TerminalDisconnected,
            TerminalSendingCommand,
            TerminalCommandSuccessful,
            TerminalCommandFailed,
            TerminalUploadingFile,
            RetrievingFileList,
            FailedToRetrieveFileList,
            ErasingFiles,
            FailedFileErase,
            SuccessfulFileErase,
        }
        /// <summary>
        /// Uses native-sized integers, unlike CodeUtil.OnProgressCallback, whose progress parameter
        /// is an int.
        /// </summary>
        public delegate nint OnProgressCallback(nint handle, nint progress);    
        public enum retCode { CODE_FAILURE, CODE_SUCCESS };
    }
}
