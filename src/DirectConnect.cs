/*
 * Runs a tray-resident window that connects a barcode reader to the PC in one of three ways,
 * chosen from a per-user registry value: Bluetooth keyboard, BLE UART, or a USB base station. For
 * the two Bluetooth modes it makes a random device name and shows it in a QR code for the reader
 * to scan. It then watches BLE advertisements for a name containing it, pairs with confirm-only,
 * and polls the connection to recover from drops. For base station mode it registers a
 * hardware-change callback with the device library, reads the device list as XML, opens each
 * device and shows a QR code built from the station's radio address. Public flags such as
 * devConec, checking, isDisconnected and switchedToKeyboard carry state between button handlers,
 * Bluetooth callbacks and device-library callbacks, so control updates go through InvokeIfRequired
 * or Invoke; a background loop also polls the registry each second for a close request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Xml;
using DirectConnect.Properties;
using System.Text;
using System.Runtime.InteropServices;
using static DirectConnect.CodeDevice8200;
using static DirectConnect.CodeDevice8200.CodeUtil;
using static DirectConnect.CodeDevice8200.CodeUtil.NativeMethods;

namespace DirectConnect
{
    /// <summary>
    /// One form holds every connection path and all its state; its fields are read and written from
    /// the UI thread, Bluetooth event threads and device-library callbacks alike.
    /// </summary>
    public class DirectConnect : Form
    {
        //Bluetooth
        public BluetoothLEDevice readerDevice;
        /// <summary>
        /// Set once pairing succeeds or a base-station reader attaches; RefreshPage reads it to
        /// decide whether to offer the Refresh button.
        /// </summary>
        public bool devConec;
        /// <summary>
        /// True means really exit: Form1_FormClosing then lets the window close instead of hiding
        /// it, and the CheckIfDisconnect and CloseProgramAsync loops stop on their next pass.
        /// </summary>
        public bool close;
        /// <summary>
        /// The three mode flags are set by the constructor; disconnectbtn_Click tests each one on
        /// its own, and StartKeyboard and StartUART clear only each other, never BaseStationMode.
        /// </summary>
        public bool keyboardMode;
        public bool UARTMode;
        public bool BaseStationMode;
        public int count = 0;
        public bool isBaseStation = false;
        /// <summary>
        /// Set by the Disconnect button in base station mode, so that the next enumeration of the
        /// station device sends a command instead of switching to keyboard, and
        /// HardwareNotification skips its "Connecting" message.
        /// </summary>
        public bool isDisconnected = false;
        /// <summary>
        /// Records that the switchToKeyboard commands were sent, so that a later
        /// keyboard-base-station enumeration counts as the reader being attached rather than being
        /// switched back to vendor HID.
        /// </summary>
        public bool switchedToKeyboard = false;
        public string baseName;
        public string baseAddr;
        /// <summary>
        /// Last string taken from the device-library data callback.
        /// </summary>
        public string buffer;

        public string readerName = "";
        /// <summary>
        /// Name the advertisement watcher looks for; in base station mode it is overwritten with
        /// the reader's DeviceName, so that the connected label can show it.
        /// </summary>
        public string deviceNewName = "";

        public string dataMessage = "";
        /// <summary>
        /// True while no connection has been confirmed; CheckIfDisconnect sets it false on seeing
        /// Connected, and only a Disconnected status seen while it is false starts recovery, so a
        /// device that never connected is not treated as dropped.
        /// </summary>
        public bool checking = true;
        /// <summary>
        /// Ensures only one CheckIfDisconnect loop is started across repeated pairings, since each
        /// loop runs until close.
        /// </summary>
        public bool isFirstTime = true;

        
        //Wired
        private static CodeDevice8200.CodeUtil.deviceNotification _deviceNotification;
        /// <summary>
        /// Kept in static fields so that the delegates handed to the device library stay reachable
        /// for as long as it may call them.
        /// </summary>
        private static CodeDevice8200.CodeUtil.ReceiveDataNotification _receiveData;
        /// <summary>
        /// Holds HardwareNotification once UsbBaseStation registers it through Code_Init2.
        /// </summary>
        private static CodeDevice8200.CodeUtil.HWChange _changeNotification;
        private static CodeDevice8200.CodeUtil.ImageUploadProgessNotification _imageUploadData;
        /// <summary>
        /// Devices opened so far; it is created in UsbBaseStation and must exist before
        /// HardwareNotification, UpdateDeviceList or HandleReader run.
        /// </summary>
        private static List<CodeDevice8200> DeviceList;
        public bool disconnectBaseStation;
        /// <summary>
        /// The base-station reader last enumerated; the Disconnect button uses its handle to switch
        /// it back to vendor HID.
        /// </summary>
        private static CodeDevice8200 readerCR2700;

        public string installerVersionName;

        /// <summary>
        /// Only one watcher exists at a time, because Scan stops the previous one before making a
        /// new one.
        /// </summary>
        private BluetoothLEAdvertisementWatcher watcher;

        /// <summary>
        /// Replaced in CloseProgram and cancelled in OnClosing to end the registry poll.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label scanlabel;
        private System.Windows.Forms.Panel imagePanel;
        private System.Windows.Forms.Button disconnectBtn;
        private System.Windows.Forms.Label connectedLabel;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip2;
        private System.Windows.Forms.Button refreshBtn;
        private System.Windows.Forms.Label problemlabel;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label infoLabel;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.NotifyIcon notifyIcon1;


        /// <summary>
        /// Order matters here: the controls must exist before any start method touches them, the
        /// single-instance check must run before anything starts scanning, and the close poll
        /// starts before the mode is chosen.
        /// </summary>
        public DirectConnect()
        {
            
            InitializeComponent();

            //Check if the app is open already
            OpenInstance();
            // When another instance is running, no scanning, pairing or device-library setup is
            // started for this one.
            if (close) return;

            //Check if it has to close the app
            CloseProgram();

            //Wired
            _receiveData = _receiveDataNotification;


            string productType;
            // A missing key falls back to keyboard mode below.
            RegistryKey productName = Registry.CurrentUser.OpenSubKey("Software\\Code Corporation\\DirectConnect");
            if (productName == null)
            {
                StartKeyboard();
                keyboardMode = true;
            }
            else
            {
                try
                {
                    // A missing ProductType value gives null here, which matches none of the names
                    // and so falls to keyboard mode.
                    productType = productName.GetValue("ProductType")?.ToString();
                    Console.WriteLine("Type: " + productType);
                    if (productType == "CDC_UART")
                    {
                        StartUART();
                        UARTMode = true;
                    }
                    else if (productType == "CDC_Keyboard")
                    {
                        StartKeyboard();
                        keyboardMode = true;
                    }
                    else if (productType == "CDC_BaseStation")
                    {
                        UsbBaseStation();
                        BaseStationMode = true;
                    }
                    else
                    {
                        StartKeyboard();
                        keyboardMode = true;
                    }
                }
                catch (Exception e)
                {
                    // Any failure while reading the value also falls back to keyboard mode.
                    Console.WriteLine("Error reading registry key: " + e.Message);
                    StartKeyboard();
                    keyboardMode = true;
                }
            }
            // The null-conditional call covers the missing-key path, so the key is closed on every
            // path that opened it.
            productName?.Close();
            
        }

        /// <summary>
        /// The count includes this process, so more than one process with the same name means
        /// another copy is already running. close is set before Close, so that Form1_FormClosing
        /// lets the form close instead of hiding it.
        /// </summary>
        private void OpenInstance()
        {
            string thisprocessName = Process.GetCurrentProcess().ProcessName;
            if (Process.GetProcesses().Count(p => p.ProcessName == thisprocessName) > 1)
            {
                MessageBox.Show("The app is already running, please look in the toolbar and click on the icon to open CodeDirectConnect");
                close = true;
                Close();
            }
        }

        /// <summary>
        /// Stopping and replacing the watcher keeps repeated calls from StartKeyboard, RefreshPage
        /// and reconnect from stacking handlers on one watcher. Active mode requests scan responses
        /// as well as plain advertisements.
        /// </summary>
        private void Scan()
        {
            watcher?.Stop();
            watcher = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += OnAdvertisementReceived;
            watcher.Start();

        }


        /// <summary>
        /// Raised on a watcher thread for every advertisement received, so it can fire many times
        /// before the match below stops the watcher.
        /// </summary>
        private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {

            var bluetoothAddress = eventArgs.BluetoothAddress;
            var deviceName = eventArgs.Advertisement.LocalName;

            
            
            Console.WriteLine($"Bluetooth Devices:");
            Console.WriteLine($"  Bluetooth Address: {bluetoothAddress}");
            Console.WriteLine($"  Bluetooth Device Name: {deviceName}");

            Console.WriteLine();
            
            // The advertised name only has to contain the generated one: with deviceNewName
            // "Code4821", an advertised "Code4821" matches.
            if (deviceName.Contains(deviceNewName) == true)
            {
                // This stops the watcher that raised the event, which is the parameter and not the
                // field of the same name.
                watcher.Stop();

                // The address is turned into a device object only to get its DeviceId, which
                // ConnectDevice uses to open the device again.
                var device = await BluetoothLEDevice.FromBluetoothAddressAsync(eventArgs.BluetoothAddress);

                string deviceId = device.DeviceId;

                Console.WriteLine(deviceId);

                Console.WriteLine("---------------------- " + eventArgs.Advertisement.LocalName + " ----------------------");


    
                watcher.Stop();
                await ConnectDevice(deviceId);
            }
        }

    

        /// <summary>
        /// Stores the device in readerDevice, which the Disconnect button and CheckIfDisconnect use
        /// later. It removes any existing pairing, then runs a confirm-only custom pairing whose
        /// handler accepts the request; only a Paired result updates the UI.
        /// </summary>
        public async Task ConnectDevice(string deviceId)
        {
            BluetoothLEDevice device = await BluetoothLEDevice.FromIdAsync(deviceId);
            
            if (device == null)
            {
                throw new ArgumentNullException("error");
            }
            
            readerDevice = device;

            // Unpairing first ensures the custom pairing below starts from an unpaired device.
            if (device.DeviceInformation.Pairing.IsPaired == true)
            {
                await device.DeviceInformation.Pairing.UnpairAsync();
            }


            //Once we are positive that the device isn't paired then:


            void CustomPairing_PairingRequested(DeviceInformationCustomPairing Sender, DevicePairingRequestedEventArgs args)
            {
                // Custom pairing completes only after the handler accepts the request.
                args.Accept();
                // The first accepted pairing starts the connection poll; later pairings reuse that
                // loop, which reads readerDevice afresh on each pass.
                if (isFirstTime)
                {
                    CheckIfDisconnect(deviceId);
                    isFirstTime = false;
                }
                
            }

            // Subscribed before PairAsync so the request raised during pairing is not missed.
            device.DeviceInformation.Pairing.Custom.PairingRequested += CustomPairing_PairingRequested;

            DevicePairingResult result = await device.DeviceInformation.Pairing.Custom.PairAsync(DevicePairingKinds.ConfirmOnly);

            Console.WriteLine(result.Status);            
            // Any other status is only logged, and the Refresh button offered by RefreshPage
            // becomes the way to retry.
            if (result.Status == DevicePairingResultStatus.Paired) DeviceIsConnected();
            Console.WriteLine(device.ConnectionStatus);

        }


        /// <summary>
        /// Called from the pairing continuation, which may not be on the UI thread, so it re-enters
        /// itself on the UI thread through Invoke before touching controls.
        /// </summary>
        private void DeviceIsConnected()
        {
            try
            {
                //this updates the ui
                if (disconnectBtn.InvokeRequired)
                {
                    disconnectBtn.Invoke(new Action(DeviceIsConnected));
                }
                else
                {
                    disconnectBtn.Visible = true;

                    imagePanel.BackgroundImage = Resources.connectedpic;

                    connectedLabel.Text = "Connected to " + deviceNewName + " device.";

                    // With devConec set, RefreshPage will not show the Refresh prompt.
                    devConec = true;
                    

                    refreshBtn.Visible = false;
                    problemlabel.Text = null;

                }

            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());

            }

        }



        /// <summary>
        /// Resets the mode flags, makes a new random name, and shows a QR code carrying it. It then
        /// starts the watcher and schedules the Refresh check. It may run off the UI thread (from
        /// CheckIfDisconnect), hence InvokeIfRequired around each control change.
        /// </summary>
        private void StartKeyboard()
        {
            keyboardMode = true;
            UARTMode = false;

            refreshBtn.InvokeIfRequired(() =>
            {
                 refreshBtn.Visible = false;
            });


            problemlabel.InvokeIfRequired(() =>
            {
                problemlabel.Text = null;
            });



            //Code + 4 random char
            int randomNameCode = new Random().Next(1000, 9999);
            // Next(1000, 9999) returns 1000 to 9998, so the name is always "Code" plus four
            // digits, for example "Code4821".
            string newRandomName = "Code" + randomNameCode.ToString();

            // The new name sits inside double quotes after the fixed prefix, for example
            // BTRDSDN"Code4821".
            string deviceName = "BTRDSDN" + "\"" + newRandomName + "\"";
            string BTCBSA = "CMMOSCMBK";

            // Both commands travel in one payload, separated and ended by the control characters
            // shown, so a single scan carries the new name and the second command together.
            string barcodeConfiguration = "\u0001Y\u001D\u0002" + deviceName + "\u0003" + BTCBSA + "\u0003" + "\u0004";

            connectedLabel.InvokeIfRequired(() =>
            {
                connectedLabel.Text = "New device name: " + newRandomName + "\n Scanning...";
            });
            
            // Set before Scan starts, so the advertisement handler matches against this new name
            // and not a previous one.
            deviceNewName = newRandomName;
            Console.WriteLine(newRandomName);

            QrEncoder qrEncoder = new(ErrorCorrectionLevel.H);
            qrEncoder.TryEncode(barcodeConfiguration, out var qrCode);

            using var stream = new MemoryStream();
            // The code is drawn at a fixed 400 pixels with no quiet zone, then scaled to 200 by
            // 200, and the panel zooms it to fit.
            var renderer = new GraphicsRenderer(new FixedCodeSize(400, QuietZoneModules.Zero), Brushes.Black, Brushes.White);
            renderer.WriteToStream(qrCode.Matrix, ImageFormat.Png, stream);
            Bitmap imagen = new Bitmap(new Bitmap(stream), new Size(200, 200));

            imagePanel.InvokeIfRequired(() =>
            {
                imagePanel.BackgroundImage = imagen;
                imagePanel.BackgroundImageLayout = ImageLayout.Zoom;
            });

            infoLabel.InvokeIfRequired(() =>
            {
                infoLabel.Text = "Bluetooth Keyboard.";
            });
            scanlabel.InvokeIfRequired(() =>
            {
                scanlabel.Text = "Scan the barcode below to connect the SYRANEX Reader in\nBluetooth Keyboard Mode..";
            });
            // RefreshPage is not awaited; it runs on its own and later offers the Refresh button
            // if nothing has connected.
            Scan();

            RefreshPage();

        }

        /// <summary>
        /// Same flow as StartKeyboard with a different second command, but it sets several controls
        /// directly, so it must run on the UI thread, as its callers here do.
        /// </summary>
        private void StartUART()
        {
            UARTMode = true;
            keyboardMode = false;

            
            refreshBtn.Visible = false;
            problemlabel.Text = null;

               
            //Code + 4 random char
            int randomNameCode = new Random().Next(1000, 9999);
            string newRandomName = "Code" + randomNameCode.ToString();

            string deviceName = "BTRDSDN" + "\"" + newRandomName + "\"";

            string BTCBSA = "CMMOSCMBU";

            connectedLabel.Text = "New device name: " + newRandomName + "\n Scanning...";
            
            deviceNewName = newRandomName;
            Console.WriteLine(newRandomName);

            // Unlike the keyboard payload, this one has no leading control characters and starts
            // directly with the name command.
            string barcodeConfiguration = "" + deviceName + "\u0003" + BTCBSA + "\u0003" + "\u0004";

            QrEncoder qrEncoder = new QrEncoder(ErrorCorrectionLevel.H);
            QrCode qrCode = new QrCode();
            qrEncoder.TryEncode(barcodeConfiguration, out qrCode);
           
            var renderer = new GraphicsRenderer(new FixedCodeSize(400, QuietZoneModules.Zero), Brushes.Black, Brushes.White);
            using MemoryStream stream = new MemoryStream();
            renderer.WriteToStream(qrCode.Matrix, ImageFormat.Png, stream);
            Bitmap imagen = new Bitmap(new Bitmap(stream), new Size(200, 200));

            imagePanel.InvokeIfRequired(() =>
            {
                imagePanel.BackgroundImage = imagen;
                imagePanel.BackgroundImageLayout = ImageLayout.Zoom;
            });

            infoLabel.Text = "BLE App Mode.";

            scanlabel.Text = "Scan the barcode below to connect the BLE Reader in\nBLE App Mode.";
            Scan();
            RefreshPage();

        }


        /// <summary>
        /// DeviceList is created before the hardware callback is registered, because
        /// HardwareNotification reaches UpdateDeviceList, which uses the list. After the screen is
        /// set to its waiting state, it polls for devices for up to five seconds.
        /// </summary>
        private void UsbBaseStation()
        {


            DeviceList = new List<CodeDevice8200>();
            _changeNotification = HardwareNotification;
            Code_Init2(_changeNotification);

            connectedLabel.InvokeIfRequired(() =>
            {
                connectedLabel.Text = null;
            });

            scanlabel.InvokeIfRequired(() =>
            {
                scanlabel.Text = "Connect a SYRANEX Base Station to Generate\n QR Quick Connect Code.";
            });

            refreshBtn.InvokeIfRequired(() =>
            {
                refreshBtn.Visible = false;
            });

            problemlabel.InvokeIfRequired(() =>
            {
                problemlabel.Text = "Detecting SYRANEX Base Station..";
            });


            infoLabel.InvokeIfRequired(() =>
            {
                infoLabel.Text = "USB Base Station";
            });


            imagePanel.InvokeIfRequired(() =>
            {
                imagePanel.BackgroundImage = Resources.BasePic;
                imagePanel.BackgroundImageLayout = ImageLayout.Zoom;
            });

            

            UpdateDeviceListHelper();

        }


        /// <summary>
        /// The first rescan comes 5 seconds after the call and the check 17 seconds after it; the
        /// Refresh prompt appears only if nothing has connected by then.
        /// </summary>
        private async void RefreshPage()
        {
            await Task.Delay(5000);
            Scan();
            await Task.Delay(12000);
            {
                try
                {
                    if(refreshBtn.InvokeRequired)
                    {
                        refreshBtn.Invoke(new Action(RefreshPage));
                    }
                    else
                    {
                        if (!devConec)
                        {
                            refreshBtn.Visible = true;
                            problemlabel.Text = "Having problems? Press the Refresh button to try again";
                        }
                    }

                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString());

                }

            }



        }





        /// <summary>
        /// Each mode flag is tested separately. In the Bluetooth modes, checking is set first so
        /// the poll does not treat this intended drop as a lost connection; the device is then
        /// unpaired and the mode restarted with a new name. In base station mode the reader is
        /// switched to vendor HID, and its re-enumeration is handled through HardwareNotification.
        /// </summary>
        private async void disconnectbtn_Click(object sender, EventArgs e)
        {
            Console.WriteLine("Disconnected");
            disconnectBtn.Visible = false;
            devConec = false;

            if (keyboardMode)
            {
                checking = true;
                await readerDevice.DeviceInformation.Pairing.UnpairAsync();
                StartKeyboard();
            }

            if (UARTMode)
            {
                checking = true;
                await readerDevice.DeviceInformation.Pairing.UnpairAsync();
                StartUART();
            }

            if (BaseStationMode)
            {
                // isDisconnected makes InitAndAddReaderToList send its command, rather than switch
                // to keyboard, when the station device enumerates again.
                disconnectBaseStation = true;
                isDisconnected = true;

                void ShowDisconnecting()
                {
                    connectedLabel.Text = "Disconnecting from Base Station, please wait...";
                }

                connectedLabel.InvokeIfRequired(ShowDisconnecting);

                // The one-second pause lets the "Disconnecting" text appear before the switch
                // call.
                await Task.Delay(1000);
                Code_SwitchHidKeyboardToHidVendor(readerCR2700._deviceHandle);
            }

        }




        /// <summary>
        /// Polls readerDevice every 3 seconds until close. A drop after a confirmed connection
        /// unpairs the device, shows a "looking again" screen and rescans. If the device is still
        /// disconnected 10 seconds later, it unpairs again and restarts with StartKeyboard under a
        /// new random name.
        /// </summary>
        private async void CheckIfDisconnect(string deviceId)
        {
            do
            {
                await Task.Delay(3000);
                if (deviceId != null)
                {

                    var connectionStatus = readerDevice.ConnectionStatus;
                    var statusText = connectionStatus.ToString();
                    Console.WriteLine("here is: " + statusText);


                    // For example: Connected is seen, so checking becomes false; the link drops,
                    // and within 3 seconds the next pass finds Disconnected and enters here.
                    if (statusText == "Disconnected" && checking == false)
                    {
                        await readerDevice.DeviceInformation.Pairing.UnpairAsync();

                        // Setting checking back to true keeps the next passes from starting
                        // recovery again while this one waits.
                        checking = true;

                        void ShowLookingAgain()
                        {
                            connectedLabel.Text = "Looking for " + deviceNewName + " device \nto connect again";
                        }

                        void ShowDisconnectedPicture()
                        {
                            imagePanel.BackgroundImage = Resources.discPic;
                            Show();
                            checking = true;
                            Scan();
                        }

                        connectedLabel.InvokeIfRequired(ShowLookingAgain);
                        imagePanel.InvokeIfRequired(ShowDisconnectedPicture);

                        // The two waits give the rescan 10 seconds to reconnect before the device
                        // is given up on.
                        await Task.Delay(5000);
                        await Task.Delay(5000);
                        var connectionStatus2 = readerDevice.ConnectionStatus;
                        if (connectionStatus2.ToString() == "Disconnected")
                        {

                            await readerDevice.DeviceInformation.Pairing.UnpairAsync();

                            void HideDisconnectButton()
                            {
                                disconnectBtn.Visible = false;                        
                            }
                      

                            disconnectBtn.InvokeIfRequired(HideDisconnectButton);
                            devConec = false;
                            StartKeyboard();
                        }
                    }


                    // Only a confirmed Connected status arms the recovery branch above.
                    if (statusText == "Connected")
                    {
                        checking = false;
                    }

                }
                else
                {
                   Console.WriteLine("No device connected");
                }
            }
            while (!close);
                
        }

        /// <summary>
        /// Shows the base station's name and a QR code whose payload is a fixed command followed by
        /// the station's radio address; it is called from device enumeration and from the data
        /// callback.
        /// </summary>
        private void BaseScreen(string baseName, string baseAddr)
        {
            refreshBtn.InvokeIfRequired(() =>
            {
                refreshBtn.Visible = false;
            });

            problemlabel.InvokeIfRequired(() =>
            {
                problemlabel.Text = null;
            });

            connectedLabel.InvokeIfRequired(() =>
            {
                connectedLabel.Text = "Base Station name: " + baseName;
            });

            // The address is inserted just before the closing separators, so each station gets its
            // own code.
            string barcodeConfiguration = "\u0001Q\u001D\u0002CMMOSCMBT\u0003BTCMXCA" + baseAddr + "\u0003\u0004";
            Console.WriteLine(baseAddr);

            QrEncoder qrEncoder = new QrEncoder(ErrorCorrectionLevel.H);
            QrCode qrCode = new QrCode();
            qrEncoder.TryEncode(barcodeConfiguration, out qrCode);

            var renderer = new GraphicsRenderer(new FixedCodeSize(400, QuietZoneModules.Zero), Brushes.Black, Brushes.White);
            MemoryStream stream = new MemoryStream();
            renderer.WriteToStream(qrCode.Matrix, ImageFormat.Png, stream);
            Bitmap imagen = new Bitmap(new Bitmap(stream), new Size(200, 200));

            imagePanel.InvokeIfRequired(() =>
            {
                imagePanel.BackgroundImage = imagen;
            });

            infoLabel.InvokeIfRequired(() =>
            {
                infoLabel.Text = "USB Base Station";
            });
            scanlabel.InvokeIfRequired(() =>
            {
                scanlabel.Text = "Scan the barcode below to connect the BLE Reader \n to the USB Base Station";
            });
        }

        /// <summary>
        /// Any mode other than keyboard restarts UART; RefreshPage, which shows this button, is
        /// started only by the two Bluetooth start methods.
        /// </summary>
        private void btnrefresh_Click(object sender, EventArgs e)
        {
            if (keyboardMode)
            {
                StartKeyboard();
            }
            else
            {
                StartUART();
            }

            refreshBtn.Visible = false;
            problemlabel.Text = null;

        }




        /// <summary>
        /// Unless close is set, closing the window only hides it to the tray and shows a balloon,
        /// so scanning and polling keep running.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (close)
            {
                e.Cancel = false;
            }
            else
            {
                NotifyClose();

                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// The balloon is requested to stay for 2000 milliseconds.
        /// </summary>
        public void NotifyClose()
        {
            notifyIcon1.Text = "DirectConnect";
            notifyIcon1.BalloonTipTitle = "DirectConnect";
            notifyIcon1.BalloonTipText = "Running in Background";
            notifyIcon1.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon1.Visible = true;

            notifyIcon1.ShowBalloonTip(2000);
        }

        /// <summary>
        /// The tray menu's Exit item: setting close first lets Form1_FormClosing allow the real
        /// close.
        /// </summary>
        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            close = true;
            Close();

        }

        /// <summary>
        /// Polls the app's registry key each second. When CloseApp reads "true" it closes the app
        /// and writes "false" back, so the next launch is not closed at once. The key is opened
        /// writable only for that reset. Cancellation makes the delay throw, and since the task is
        /// not awaited, that simply ends the loop.
        /// </summary>
        private async Task CloseProgramAsync(CancellationToken cancellationToken)
        {
            while (!close)
            {
                RegistryKey checkCloseKey = Registry.CurrentUser.OpenSubKey("Software\\Code Corporation\\DirectConnect");
                if (checkCloseKey != null)
                {
                    var valueCheckClose = checkCloseKey.GetValue("CloseApp");
                    checkCloseKey.Close();
                    var checkCloseString = valueCheckClose?.ToString();

                    if (checkCloseString == "true")
                    {
                        close = true;
                        Close();

                        RegistryKey updateCloseKey = Registry.CurrentUser.OpenSubKey("Software\\Code Corporation\\DirectConnect", true);
                        if (updateCloseKey != null)
                        {
                            updateCloseKey.SetValue("CloseApp", "false");
                            updateCloseKey.Close();
                        }
                    }
                }
                await Task.Delay(1000, cancellationToken);
            }
        }



        /// <summary>
        /// The task is started and not awaited; it runs until close is set or the token is
        /// cancelled.
        /// </summary>
        private void CloseProgram()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            CloseProgramAsync(_cancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancels the poll only on a real close; hiding to the tray leaves it running. close must
        /// therefore be set before Close is called, as every caller here does.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (close) _cancellationTokenSource.Cancel();
            base.OnClosing(e);
        }





        //------------- Base Station -------------------------------------
        private bool UpdateDeviceListHelper()
        {
           
            // Keeps retrying while no device is known, for up to 5 seconds, and returns true as
            // soon as one attempt succeeds or the list fills from the hardware callback.
            Stopwatch sw = Stopwatch.StartNew();
            while (DeviceList.Count == 0 && sw.ElapsedMilliseconds < 5000)
            {

                if (FindAndUpdateDeviceList() == true)
                {
                    return true;
                }
                
            }
            sw.Stop();
            // False only when the time ran out; for example, an empty list and every attempt
            // failing loops for about 5 seconds and ends here.
            if (sw.ElapsedMilliseconds > 5000)
            {
                return false;
            }


            return true;

        }

        /// <summary>
        /// Asks the device library for the device list as XML in a 5000-character buffer. If that
        /// throws an SEHException, it falls back to Code_DetectDevices. A negative status still
        /// goes to UpdateDeviceList so that removed devices are pruned, but this method then
        /// returns false.
        /// </summary>
        private bool FindAndUpdateDeviceList()
        {

            bool bRes = true;

            int status;
            StringBuilder xmlString = new StringBuilder(5000);
           
            try
            {

                status = Code_GetDeviceList(xmlString, xmlString.Capacity);

            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                
                try
                {


                    status = Code_DetectDevices(xmlString, xmlString.Capacity, _deviceNotification);
                    
                }
                catch (Exception)
                {
                    return false;
                }
            }
            
            if (status < 0) // Handles devices being removed
            {       
                bRes = false;
                
            }

            UpdateDeviceList(status, xmlString.ToString(), false);
            

            return bRes;
        }

        /// <summary>
        /// A negative status removes known devices whose handle is missing from the new list.
        /// Otherwise each non-serial device is opened and handled. When HWChangeCall is true, the
        /// first such device is returned at once and the rest are skipped.
        /// </summary>
        public CodeDevice8200 UpdateDeviceList(int status, string xmlString, bool HWChangeCall)
        {
            List<CodeDevice8200> readers = new List<CodeDevice8200>();
            GetDeviceListFromXmlString(xmlString, ref readers);

            if (status < 0) // Handles devices being removed
            {

                // Iterates over a copy, because removing from DeviceList while enumerating it
                // would throw.
                foreach (CodeDevice8200 reader in DeviceList.ToList())
                {
                    if (readers.FindIndex(rd => rd._deviceHandle == reader._deviceHandle) == -1)
                    {

                        DeviceList.Remove(reader);
                        Console.WriteLine($"{DateTime.Now}: Disconnected from Device {reader.SerialNumber}");
                    }
                }

            }
            else // New device was added, or was running and found already
            {

                foreach (CodeDevice8200 reader in readers)
                {

                    if (reader.DeviceType != CommunicationMode.SerialPort8200 &&
                        reader.DeviceType != CommunicationMode.SerialPort &&
                        reader.DeviceType != CommunicationMode.VcomPort)
                    {

                        InitAndAddReaderToList(reader);

                        if (HWChangeCall == true)
                        {

                            return reader;

                        }
                    }

                }

            }

            return null;
        }



        /// <summary>
        /// Called by the device library when hardware changes, possibly off the UI thread. Status 0
        /// is ignored. Each of the four listed modes refreshes the list, and any other value does
        /// nothing.
        /// </summary>
        private void HardwareNotification(int status, StringBuilder xmlString, int xmlStringLength)
        {
            if (status == 0)
            {
                return;
            }
            
            if (status == (int)CommunicationMode.UsbHidBaseStation)
            {

                if (isDisconnected == false)
                {
                    problemlabel.InvokeIfRequired(() =>
                    {
                        problemlabel.Text = "Connecting with reader.. Please Wait..";
                    });
                }

                UpdateDeviceList(status, xmlString.ToString(), false);

            }


            if (status == (int)CommunicationMode.UsbKeyboardBaseStation)
            {
                UpdateDeviceList(status, xmlString.ToString(), false);


            }

            if (status == (int)CommunicationMode.UsbHideBaseStationDevice)
            {
                UpdateDeviceList(status, xmlString.ToString(), false);
            }

            if (status == (int)CommunicationMode.UsbKeyboard)
            {
                UpdateDeviceList(status, xmlString.ToString(), false);

            }
        }



        /// <summary>
        /// UsbHidBaseStation has no case, so it falls to default, and the -1 there routes it to
        /// BaseScreen below. The station's reader is either told to switch to keyboard or, after a
        /// Disconnect, sent a single command. A later keyboard-base-station enumeration is then
        /// either switched back to vendor HID or taken as the attached reader, depending on
        /// switchedToKeyboard.
        /// </summary>
        private void InitAndAddReaderToList(CodeDevice8200 reader)
        {
            int status = 0;
            int status2 = 0;

            switch (reader.DeviceType)
            {
                case CommunicationMode.UsbHid:
                    status = HandleReader(reader);
                    break;

                case CommunicationMode.UsbHideBaseStationDevice:
                    status = HandleReader(reader);

                    readerCR2700 = reader;

                    deviceNewName = reader.DeviceName;
                    if (isDisconnected == true)
                    {
                        string message = "BTRDXCC";
                        Code_SendCommand(reader._deviceHandle, message, message.Length);

                        switchedToKeyboard = false;
                        isDisconnected = false;
                    }
                    else
                    {
                        problemlabel.InvokeIfRequired(() =>
                        {
                            problemlabel.Text = "Connecting with reader.. Please Wait..";
                        });

                        switchedToKeyboard = true;
                        switchToKeyboard(reader);
                    }
                    break;

                case CommunicationMode.UsbKeyboard:

                    status = HandleReader(reader);
                    break;

                case CommunicationMode.UsbKeyboardBaseStation:

                    if (switchedToKeyboard == false)
                    {
                        status2 = Code_SwitchHidKeyboardToHidVendor(reader._deviceHandle);
                    }
                    else
                    {
                        readerCR2700 = reader;
                        ReaderAttached();
                    }

                    break;

                case CommunicationMode.VcomPort:
                    break;

                default:
                    status = -1;
                    status2 = -1;
                    break;
            }


            // A nonzero status from opening or switching, or an unhandled type, shows the
            // station's QR screen from the reader's name and radio address.
            if (status != 0 || status2 != 0)
            {
                baseName = reader.DeviceName;
                baseAddr = reader.RadioAddress;

                Console.WriteLine(baseAddr);

                BaseScreen(baseName, baseAddr);

            }
        }

        /// <summary>
        /// Shows the connected state for the base-station reader using deviceNewName, which the
        /// station-device case set earlier.
        /// </summary>
        private void ReaderAttached()
        {

            disconnectBtn.InvokeIfRequired(() =>
            {
                disconnectBtn.Visible = true;
            });

            imagePanel.InvokeIfRequired(() =>
            {
                imagePanel.BackgroundImage = Resources.connectedpic;
            });

            connectedLabel.InvokeIfRequired(() =>
            {
                connectedLabel.Text = "Connected to " + deviceNewName + " device.";
            });


            devConec = true;

            refreshBtn.InvokeIfRequired(() =>
            {
                refreshBtn.Visible = false;
            });
            problemlabel.InvokeIfRequired(() =>
            {
                problemlabel.Text = null;
            });


        }


        /// <summary>
        /// Sends three commands in this fixed order to the reader's handle, without checking the
        /// results.
        /// </summary>
        private void switchToKeyboard(CodeDevice8200 reader)
        {
            string message = "BTBRXCM[BTCMPRD1]";
            Code_SendCommand(reader._deviceHandle, message, message.Length);
            string message1 = "BTBRXCM[BTCMSCMUK]";
            Code_SendCommand(reader._deviceHandle, message1, message1.Length);
            string message2 = "BTBRXCM[BTCMPRD0]";
            Code_SendCommand(reader._deviceHandle, message2, message2.Length);

        }

        /// <summary>
        /// Opens the device with the data and image callbacks. On status 0 it marks the device
        /// Ready. An entry with the same DeviceName gets the new handle instead of a second entry;
        /// otherwise the device is added. Any exception returns -1.
        /// </summary>
        private static int HandleReader(CodeDevice8200 reader)
        {

            try
            {
                int status = Code_OpenDevice(reader._deviceHandle, _receiveData, _imageUploadData);

                

                if (status == 0)
                {
                    reader.DeviceStatus = CodeDevice8200.DeviceStatusOptions.Ready;

                    for (int idx = 0; idx < DeviceList.Count; ++idx)
                    {
                        

                        if (DeviceList[idx].DeviceName.Equals(reader.DeviceName))
                        {
                            DeviceList[idx]._deviceHandle = reader._deviceHandle;
                            DeviceList[idx].DeviceEnumerationInProgress = false;

                            return status;
                        }
                    }

                    DeviceList.Add(reader);
                }



                return status;
            }
            catch (Exception)
            {
                Console.WriteLine("Exception happened");

                // ignored
                return -1;
            }


            
        }
        
        /// <summary>
        /// Data callback from the device library. When the text contains the address field marker,
        /// the regex takes "000BEF" and the word characters after it; for example "x 000BEF1A2B y"
        /// gives "000BEF1A2B", because \w+ stops at the space. It always returns 0.
        /// </summary>
        public int _receiveDataNotification(IntPtr handle, CodeUtil.Code_DataType type, IntPtr bufferPtr, int buffsize)
        {
            buffer = receiveDataBufferHelper(bufferPtr, buffsize);
            
            string addressField = "BA";

            if (buffer != null && buffer.Contains(addressField) == true)
            {
                string pattern = "000BEF(\\w+)";
                // Value is an empty string when nothing matches, and BaseScreen is still called
                // with it.
                string address = Regex.Match(buffer, pattern).Value;
                Console.WriteLine(address);
                
                baseName = "A271 " + address;
                BaseScreen(baseName, address);


            }

            


            return 0;
        }

        private string receiveDataBufferHelper(IntPtr bufferData, int buffsize)
        {

  
            // Zero-length data yields null, which the caller's null check skips.
            if (buffsize == 0x00) { return null; } /// If data is empty return
            
            
            // Gets the data from the bufferPtr, then formats it with a NULL scalar value, producing a string
            string strData = Marshal.PtrToStringAnsi(bufferData, buffsize);
            if (string.IsNullOrEmpty(strData))
            {

                return null;
            }

            return strData;

        }

        /// <summary>
        /// Parses the device XML and adds one device per child of the root element, except
        /// SerialPort8200 devices. Malformed XML leaves the list unchanged. Info is queried into a
        /// 64K buffer, and a device whose query raises an access violation is skipped.
        /// </summary>
        private static void GetDeviceListFromXmlString(string xmlString, ref List<CodeDevice8200> devList)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // For example "A&B" becomes "A&amp;B", so that LoadXml accepts the name.
            xmlString = xmlString.Replace("&", "&amp;"); // character in Readers Device name not handled incorrectly on load.
            try
            {

                xmlDocument.LoadXml(xmlString);

            }
            catch (System.Xml.XmlException)
            {
                return;
            }
            
            foreach (XmlNode deviceNode in xmlDocument.SelectSingleNode("CodeDevices").ChildNodes)
            {

                CodeDevice8200 device = new CodeDevice8200(deviceNode.InnerXml);
                StringBuilder resultString = new StringBuilder(65536);


                try
                {
                    if (device.DeviceType == CommunicationMode.UsbHidBaseStation)
                    {
                        Code_GetBaseStationInfo(device._deviceHandle, resultString, resultString.Capacity);
                        Console.WriteLine(resultString);
                    }
                    else
                    {
                        Code_GetReaderInfo(device._deviceHandle, resultString, resultString.Capacity);
                    }
                }
                catch (AccessViolationException)
                {

                    continue;
                }

                if (device.DeviceType != CommunicationMode.SerialPort8200)
                {
                    device.RefreshReaderInfo(true, true);
                    devList.Add(device);
                    
                }
            }
        }


        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
        }




        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
        }

        private void showToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Show();

        }

        private void hideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private void notifyIcon1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only a left click reopens the window; the right click opens the tray menu with Exit.
        /// </summary>
        private void notifyIcon1_Click(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                Show();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Under Mono the tray icon is not added to components: let it go here, on the
                // window's thread, not in its finalizer at exit, which hangs or throws in X.
                notifyIcon1.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        
        /// <summary>
        /// Keeps only the text before the first plus sign, so the label shows the plain version
        /// number.
        /// </summary>
        private string GetVersion()
        {
            return "1.1.15+0ededa9047".Split(new[] { '+' }, 2).First() ?? "";
        }

        /// <summary>
        /// Builds the controls and the tray icon; the icon is read from a file in the application's
        /// startup folder when the form is constructed.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DirectConnect));
            this.scanlabel = new System.Windows.Forms.Label();
            this.imagePanel = new System.Windows.Forms.Panel();
            this.disconnectBtn = new System.Windows.Forms.Button();
            this.contextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.connectedLabel = new System.Windows.Forms.Label();
            this.refreshBtn = new System.Windows.Forms.Button();
            this.problemlabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.infoLabel = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // scanlabel
            // 
            this.scanlabel.AutoSize = true;
            this.scanlabel.Location = new System.Drawing.Point(75, 25);
            this.scanlabel.Name = "scanlabel";
            this.scanlabel.Size = new System.Drawing.Size(85, 20);
            this.scanlabel.TabIndex = 3;
            this.scanlabel.Text = "ScanLabel";
            // 
            // imagePanel
            // 
            this.imagePanel.Location = new System.Drawing.Point(104, 163);
            this.imagePanel.Name = "imagePanel";
            this.imagePanel.Size = new System.Drawing.Size(300, 300);
            this.imagePanel.TabIndex = 4;
            // 
            // disconnectBtn
            // 
            this.disconnectBtn.Location = new System.Drawing.Point(348, 506);
            this.disconnectBtn.Name = "disconnectBtn";
            this.disconnectBtn.Size = new System.Drawing.Size(118, 37);
            this.disconnectBtn.TabIndex = 6;
            this.disconnectBtn.Text = "Disconnect";
            this.disconnectBtn.UseVisualStyleBackColor = true;
            this.disconnectBtn.Visible = false;
            this.disconnectBtn.Click += new System.EventHandler(this.disconnectbtn_Click);
            // 
            // contextMenuStrip2
            // 
            this.contextMenuStrip2.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.contextMenuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.closeToolStripMenuItem});
            this.contextMenuStrip2.Name = "contextMenuStrip2";
            this.contextMenuStrip2.Size = new System.Drawing.Size(112, 36);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            this.closeToolStripMenuItem.Size = new System.Drawing.Size(111, 32);
            this.closeToolStripMenuItem.Text = "Exit";
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // connectedLabel
            // 
            this.connectedLabel.AutoSize = true;
            this.connectedLabel.Location = new System.Drawing.Point(111, 79);
            this.connectedLabel.Name = "connectedLabel";
            this.connectedLabel.Size = new System.Drawing.Size(123, 20);
            this.connectedLabel.TabIndex = 8;
            this.connectedLabel.Text = "connectedLabel";
            // 
            // refreshBtn
            // 
            this.refreshBtn.Location = new System.Drawing.Point(100, 502);
            this.refreshBtn.Name = "refreshBtn";
            this.refreshBtn.Size = new System.Drawing.Size(95, 37);
            this.refreshBtn.TabIndex = 10;
            this.refreshBtn.Text = "Refresh";
            this.refreshBtn.UseVisualStyleBackColor = true;
            this.refreshBtn.Visible = false;
            this.refreshBtn.Click += new System.EventHandler(this.btnrefresh_Click);
            // 
            // problemlabel
            // 
            this.problemlabel.AutoSize = true;
            this.problemlabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
            this.problemlabel.Location = new System.Drawing.Point(101, 130);
            this.problemlabel.Name = "problemlabel";
            this.problemlabel.Size = new System.Drawing.Size(95, 17);
            this.problemlabel.TabIndex = 11;
            this.problemlabel.Text = "ProblemLabel";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
            this.label3.ForeColor = System.Drawing.SystemColors.ActiveBorder;
            this.label3.Location = new System.Drawing.Point(12, 559);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(318, 51);
            this.label3.TabIndex = 12;
            this.label3.Text = "Version: " + GetVersion() + "\n"+"Sample Devices Ltd. utility for product management.\r\nCopyright©\u00A0, Sample Devices Ltd.\r\n";
            // 
            // infoLabel
            // 
            this.infoLabel.AutoSize = true;
            this.infoLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
            this.infoLabel.ForeColor = System.Drawing.SystemColors.ButtonShadow;
            this.infoLabel.Location = new System.Drawing.Point(101, 471);
            this.infoLabel.Name = "infoLabel";
            this.infoLabel.Size = new System.Drawing.Size(61, 17);
            this.infoLabel.TabIndex = 14;
            this.infoLabel.Text = "infolabel";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::DirectConnect.Properties.Resources.Syranex_Snip;
            this.pictureBox1.Location = new System.Drawing.Point(362, 559);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(161, 72);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 15;
            this.pictureBox1.TabStop = false;
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.notifyIcon1.BalloonTipText = "DirectConnect working";
            this.notifyIcon1.BalloonTipTitle = "DirectConnect";
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip2;
            this.notifyIcon1.Icon = new System.Drawing.Icon(Path.Combine(Application.StartupPath, "directconnectbradylogo.ico"));
            this.notifyIcon1.Text = "DirectConnect working";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_Click);
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            // 
            // DirectConnect
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(532, 632);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.infoLabel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.problemlabel);
            this.Controls.Add(this.refreshBtn);
            this.Controls.Add(this.connectedLabel);
            this.Controls.Add(this.disconnectBtn);
            this.Controls.Add(this.imagePanel);
            this.Controls.Add(this.scanlabel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DirectConnect";
            this.ShowIcon = false;
            this.Text = "DirectConnect";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.contextMenuStrip2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
