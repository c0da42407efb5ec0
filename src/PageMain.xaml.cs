/*
 * Drives a WPF page that configures a networked camera, starts and stops its live stream, and
 * shows the returned images, laser profiles, blob boxes and color-coded 3D height maps. Settings
 * move from JSON files into the controls in init. The send and save handlers copy them back from
 * the controls into the settings object, and sending reaches the camera by FTP upload plus a
 * one-byte command on the command port. Live mode starts a worker thread running RunLive, which
 * reads each frame from the operation port in stages and hands every UI update to the Dispatcher.
 * The worker and the UI thread share gProfiles, gBmp24, gMinVal/gMaxVal and the mode flags; the
 * loop ends when bLive is cleared, a stage returns FAIL, or a single line-image snap completes.
 * Saved .dat files use the same layout that btnLoadProfile_Click reads back.
 */
namespace _01B_DemoWindows
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using ImageFormat = System.Drawing.Imaging.ImageFormat;
    using System.IO;
    using System.Threading.Tasks;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;
    using OxyPlot;
    using OxyPlot.Series;
    using OxyPlot.Axes;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using System.Net.Sockets;
    using System.Net;
    using System.Threading;

    public partial class PageMain : Page
    {
        // Global
        private const int RECEIVE_BUFF_SIZE = 50688000;
        /// <summary>
        /// Working copy of the camera configuration: init loads it from a file, and both settings
        /// handlers overwrite its keys from the controls before writing it to disk, so it holds
        /// whichever values were last loaded or submitted.
        /// </summary>
        private JObject settings;
        /// <summary>
        /// Most recent 24-bit frame or rendered 3D map, owned by this page, so each replacement
        /// first disposes the previous bitmap. Saving and the profile marker line in slGraphChanged
        /// read its size and pixels.
        /// </summary>
        private Bitmap gBmp24;

        /// <summary>
        /// Loop condition of RunLive: set true when the worker starts and cleared only by a
        /// CMD_SUCCESS reply to a stop command; sliderValueChanged also refuses to redraw while it
        /// is true.
        /// </summary>
        public bool bLive = false;

        // For statistical
        private int gCount = 0;

        // Binding image
        private double gScrollHeight = 0, gScrollWidth = 0, gImageHeight = 0, gImageWidth = 0;

        // 3d image
        private double gMinVal = 0, gMaxVal = 0;

        // Thread
        private bool gIsLaser = true, gIsBlob = true, gIs3dImage = false, gAreaLineImage = false, gAreaContinuous = false, gProfileOnly = false, g3DContinuous = false, gbLoadProfileFromFile = false;

        // For gProfile
        System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();

        #region Load profile
        /// <summary>
        /// Each array is one profile and becomes one column of the 3D map; the arrays are expected
        /// to share the length of the first, which display3DImage uses as the image height. Filled
        /// either from a .dat file or by runLiveProfiles in 3D mode.
        /// </summary>
        private List<Double[]> gProfiles = new List<Double[]>();
        #endregion

        /// <summary>
        /// True until the first successful live start; while true, btnLive_Click insists on the
        /// immediate trigger source and edge trigger mode.
        /// </summary>
        private bool isFirstRun = true;

        #region Constructor

        /// <summary>
        /// Captures the scroll viewer's height before layout, loads the area-camera configuration,
        /// and creates the max-value file with defaults on first use. ActualWidth is still zero at
        /// this point, which is why rb_ImageView_checked falls back to a fixed width. The stored
        /// values cap the three 3D sliders.
        /// </summary>
        public PageMain()
        {
            this.InitializeComponent();

            gScrollHeight = this.scroll.Height;
            gScrollWidth = this.scroll.ActualWidth;

            this.init(Common.SETTING_AREA_CAM_FILENAME);
            if (!Directory.Exists(Common.SETTING_FOLDER)) Directory.CreateDirectory(Common.SETTING_FOLDER);
            var jsonInterface = Common.ReadSettings(Common.SETTING_MAXVALUE_FILENAME);
            if (null == jsonInterface)
            {
                jsonInterface = new JObject();
                jsonInterface.Add("enablex0y0", false);
                jsonInterface.Add("nProfile", 1000);
                jsonInterface.Add("minValue", 1000);
                jsonInterface.Add("maxValue", 1000);
                Common.WriteSettings(Common.SETTING_MAXVALUE_FILENAME, jsonInterface);
            }
            // Stored values are read back through ToString and parsed with the culture-neutral
            // provider, so a stored 1000 becomes 1000.0 regardless of the machine's decimal
            // separator.
            this.settingX0Y0.IsEnabled = bool.Parse(jsonInterface["enablex0y0"].ToString());
            this.slProfile.Maximum = double.Parse(jsonInterface["nProfile"].ToString(), provider);
            this.slMinValue.Maximum = double.Parse(jsonInterface["minValue"].ToString(), provider);
            this.slMaxValue.Maximum = double.Parse(jsonInterface["maxValue"].ToString(), provider);
        }

        #endregion Constructor

        #region Init

        /// <summary>
        /// Adds a default for every key that init reads. With isNew false it appends to the
        /// existing object, and JObject.Add throws if a key already exists, so that path needs an
        /// object holding none of these keys; init takes it when the file lacks "gain".
        /// </summary>
        private void initJson(bool isNew)
        {
            if (isNew) settings = new JObject();
            settings.Add("gain", new JValue(200.00));
            settings.Add("shutter", new JValue(1000));
            settings.Add("roiX", new JValue(0));
            settings.Add("roiY", new JValue(0));
            settings.Add("roiWidth", new JValue(2048));
            settings.Add("roiHeight", new JValue(1536));
            settings.Add("threshold", new JValue(100));
            settings.Add("currentFlash", new JValue(1500));
            settings.Add("maxFlash", new JValue(10000));
            settings.Add("triggerSource", new JValue(Common.TriggerSource.TRGSRC_IMM.ToString("D")));
            settings.Add("triggerMode", new JValue(Common.TriggerMode.TRGMODE_EDGE.ToString("D")));
            settings.Add("triggerConfig", new JValue(Common.TriggerConfig.TRGCFG_IMMEDIATE_START.ToString("D")));
            settings.Add("flashID", new JValue(1));
            // The camera mode default follows the global camera type: area cameras start in area
            // mode, others in live laser mode. Enums are stored as their numeric strings via
            // ToString("D").
            if (Common.isAreaCamera) settings.Add("areaCameraMode", new JValue(Common.SettingCameraMode.AREA_CAMERA.ToString("D")));
            else settings.Add("areaCameraMode", new JValue(Common.SettingCameraMode.LASER_CAMERA_LIVE.ToString("D")));
            settings.Add("areaCameraLive", new JValue(Common.SettingCameraLive.RAW_IMAGE.ToString("D")));
            settings.Add("profileOnly", new JValue(0));
            settings.Add("areaContinuous", new JValue(0));
            settings.Add("areaNoLines", new JValue(1024));

            // The 3D scale keys exist only for laser cameras, matching init, which reads them only
            // when loading the laser file.
            if (!Common.isAreaCamera)
            {
                settings.Add("3dNoProfile", new JValue(1000));
                settings.Add("3dMinValue", new JValue(0));
                settings.Add("3dMaxValue", new JValue(1000));
            }
        }

        /// <summary>
        /// Repopulates every control from the given file, falling back to defaults, then derives
        /// gIsBlob, gIsLaser and gProfileOnly from the stored modes and draws a placeholder image
        /// and the color palette. It is called from the constructor and when the user discards
        /// unsent edits in btnLive_Click.
        /// </summary>
        public void init(string configFile)
        {
            isFirstRun = true;
            // Laser or area
            settings = Common.ReadSettings(configFile);

            // A missing file yields a fresh default object; a file that exists but lacks "gain"
            // gets the defaults added to it.
            if (null == settings) initJson(true);
            if (null == settings["gain"]) initJson(false);

            this.txtGain.Text = settings["gain"].ToString();
            this.txtShutter.Text = settings["shutter"].ToString();
            this.txtRoiX.Text = settings["roiX"].ToString();
            this.txtRoiY.Text = settings["roiY"].ToString();
            this.txtRoiWidth.Text = settings["roiWidth"].ToString();
            this.txtRoiHeight.Text = settings["roiHeight"].ToString();
            this.txtThreshold.Text = settings["threshold"].ToString();
            this.txtCurFlash.Text = settings["currentFlash"].ToString();
            this.txtMaxFlash.Text = settings["maxFlash"].ToString();
            this.chkContinuousArea.IsChecked = settings["areaContinuous"].ToString() != "0";
            this.txtNoLines.Text = settings["areaNoLines"].ToString();

            if (configFile == Common.SETTING_LASER_CAM_FILENAME)
            {
                this.txt3DNoProfile.Text = settings["3dNoProfile"].ToString();
                this.txt3DMinValue.Text = settings["3dMinValue"].ToString();
                this.txt3DMaxValue.Text = settings["3dMaxValue"].ToString();
                // The sliders and gMinVal/gMaxVal start from the stored 3D values. Replacing ','
                // with '.' lets a value written with a comma separator parse under the provider,
                // e.g. "12,5" becomes 12.5.
                this.slProfile.Value = int.Parse(settings["3dNoProfile"].ToString());
                this.slMinValue.Value = Double.Parse(settings["3dMinValue"].ToString().Replace(',', '.'), provider);
                this.slMaxValue.Value = Double.Parse(settings["3dMaxValue"].ToString().Replace(',', '.'), provider);
                this.gMinVal = slMinValue.Value;
                this.gMaxVal = slMaxValue.Value;
            }

            // Combo box indices are the numeric enum values stored in the file, so the item order
            // in each list must match the enum order.
            this.cbTriggerSource.SelectedIndex = int.Parse(settings["triggerSource"].ToString());
            this.cbTriggerMode.SelectedIndex = int.Parse(settings["triggerMode"].ToString());
            this.cbFlash.SelectedIndex = int.Parse(settings["flashID"].ToString());
            this.cbTriggerConfig.SelectedIndex = int.Parse(settings["triggerConfig"].ToString());

            // ImageView
            gIsBlob = false;
            // Only the blob view turns blob reception on. gIsBlob was reset to false just above,
            // so the choice from a previous load does not persist.
            if (settings["areaCameraLive"].ToString() == Common.SettingCameraLive.RAW_IMAGE.ToString("D")) this.rbRawImage.IsChecked = true;
            else if (settings["areaCameraLive"].ToString() == Common.SettingCameraLive.BINARY_IMAGE.ToString("D")) this.rbBinaryImage.IsChecked = true;
            else if (settings["areaCameraLive"].ToString() == Common.SettingCameraLive.BLOB_IMAGE.ToString("D"))
            {
                this.rbBlobImage.IsChecked = true;
                this.gIsBlob = true;
            }
            else if (settings["areaCameraLive"].ToString() == Common.SettingCameraLive.LINE_IMAGE.ToString("D")) this.rbLineImage.IsChecked = true;

            // gIsLaser defaults to true and is cleared only for area mode, so both laser modes and
            // any unmatched value keep laser profile reception on.
            gIsLaser = true;
            if (settings["areaCameraMode"].ToString() == Common.SettingCameraMode.AREA_CAMERA.ToString("D"))
            {
                this.lblSetting.Content = this.FindResource("main.settingAreaCamera").ToString();
                this.lblSelection.Content = this.FindResource("main.selectionArea").ToString();
                this.lblMode.Content = this.FindResource("main.modeArea").ToString();
                this.rbAreaCamera.IsChecked = true;
                this.gIsLaser = false;
            }
            else if (settings["areaCameraMode"].ToString() == Common.SettingCameraMode.LASER_CAMERA_LIVE.ToString("D"))
            {
                this.lblSetting.Content = this.FindResource("main.settingLaserCamera").ToString();
                this.lblSelection.Content = this.FindResource("main.selectionLaser").ToString();
                this.lblMode.Content = this.FindResource("main.modeLaser").ToString();
                this.rbLaserCameraLive.IsChecked = true;
            }
            else if (settings["areaCameraMode"].ToString() == Common.SettingCameraMode.LASER_CAMERA_IMAGE.ToString("D"))
            {
                this.lblSetting.Content = this.FindResource("main.settingLaserCamera").ToString();
                this.lblSelection.Content = this.FindResource("main.selectionLaser").ToString();
                this.lblMode.Content = this.FindResource("main.modeLaser").ToString();
                this.rbLaserCameraImage.IsChecked = true;
            }

            // Profile only
            this.chkProfileOnly.IsChecked = settings["profileOnly"].ToString() != "0";
            // gProfileOnly makes RunLive skip the pixel block and show a text placard instead of a
            // camera image.
            gProfileOnly = this.chkProfileOnly.IsChecked.Value;

            // The placeholder is drawn with GDI+, encoded as BMP into memory and loaded into a WPF
            // BitmapImage. OnLoad makes EndInit read the whole stream, so the using block may
            // dispose it, and Freeze lets the image be used from the UI thread.
            using (var bmpStream = new MemoryStream())
            {
                Bitmap myBitmap = new Bitmap(1366, 768);

                using (Graphics graph = Graphics.FromImage(myBitmap))
                {
                    graph.Clear(System.Drawing.Color.White);
                    graph.DrawLine(new System.Drawing.Pen(System.Drawing.Brushes.Black, 5), new System.Drawing.Point(0, 0), new System.Drawing.Point(0, myBitmap.Height));
                    graph.DrawLine(new System.Drawing.Pen(System.Drawing.Brushes.Black, 5), new System.Drawing.Point(0, 0), new System.Drawing.Point(myBitmap.Width, 0));
                    graph.DrawLine(new System.Drawing.Pen(System.Drawing.Brushes.Black, 5), new System.Drawing.Point(0, myBitmap.Height), new System.Drawing.Point(myBitmap.Width, myBitmap.Height));
                    graph.DrawLine(new System.Drawing.Pen(System.Drawing.Brushes.Black, 5), new System.Drawing.Point(myBitmap.Width, 0), new System.Drawing.Point(myBitmap.Width, myBitmap.Height));

                    StringFormat stringFormat = new StringFormat();
                    stringFormat.Alignment = StringAlignment.Center;
                    stringFormat.LineAlignment = StringAlignment.Center;

                    graph.DrawString(this.FindResource("main.bitmapH1").ToString(), new System.Drawing.Font("Calibri", 50, System.Drawing.FontStyle.Bold), System.Drawing.Brushes.Black, myBitmap.Width / 2, myBitmap.Height / 2 - 80, stringFormat);
                    graph.DrawString(this.FindResource("main.bitmapH2").ToString(), new System.Drawing.Font("Calibri", 14), System.Drawing.Brushes.Black, myBitmap.Width / 2, myBitmap.Height / 2 + 30, stringFormat);
                    graph.DrawString(this.FindResource("main.bitmapH3").ToString(), new System.Drawing.Font("Calibri", 18), System.Drawing.Brushes.Blue, myBitmap.Width / 2, myBitmap.Height / 2 + 60, stringFormat);
                }

                myBitmap.Save(bmpStream, ImageFormat.Bmp);
                bmpStream.Position = 0;

                var bmpImage = new BitmapImage();
                bmpImage.BeginInit();
                bmpImage.StreamSource = bmpStream;
                bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                bmpImage.EndInit();
                bmpImage.Freeze();

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.img.Stretch = System.Windows.Media.Stretch.Fill;
                    this.img.Source = bmpImage;
                    // The GDI+ bitmap is disposed inside the callback, after the frozen
                    // BitmapImage has already decoded its pixels with OnLoad.
                    myBitmap.Dispose();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }

            // Palette
            using (var bmpStream = new MemoryStream())
            {
                // The vertical color legend from generateBitmapPalette takes the same
                // encode-and-freeze route as the placeholder above.
                Bitmap bmp = generateBitmapPalette();
                bmp.Save(bmpStream, ImageFormat.Bmp);
                bmpStream.Position = 0;

                var bmpImage = new BitmapImage();
                bmpImage.BeginInit();
                bmpImage.StreamSource = bmpStream;
                bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                bmpImage.EndInit();
                bmpImage.Freeze();

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.imgColor.Stretch = System.Windows.Media.Stretch.Fill;
                    this.imgColor.Source = bmpImage;
                    bmp.Dispose();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }

            // Cleared last, after every control has been filled, so loading values does not leave
            // the page marked as having unsent edits.
            gIsChangeInput = false;
        }
        #endregion Init

        #region General function

        #region get status values
        /// <summary>
        /// Queries status over the command port and shows the current time with READY, LIVE or
        /// UNKNOW. A failed connection makes sendRequestCommand return -1, which lands in UNKNOW.
        /// </summary>
        private void btnRequestStatus_Click(object sender, RoutedEventArgs e)
        {
            int response_status = sendRequestCommand((byte)Common.PcCommand.CMD_REQUEST_STATUS);
            Console.Out.WriteLine("Click: " + response_status);
            switch (response_status)
            {
                case (int)Common.CameraStatus.STATUS_READY: lblStatus.Content = DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine + "READY"; break;
                case (int)Common.CameraStatus.STATUS_LIVE: lblStatus.Content = DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine + "LIVE"; break;
                default: lblStatus.Content = DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine + "UNKNOW"; break;
            }
        }
        #endregion get status values

        #region btnStop
        /// <summary>
        /// Sends CMD_STOP on a fresh command-port connection and waits for a one-byte reply. Only a
        /// CMD_SUCCESS reply clears bLive, which is what ends RunLive's loop. Whatever happens, the
        /// finally block re-enables every control that a live start or RunLive disabled. RunLive
        /// also calls this handler through the Dispatcher with null arguments when a 3D capture or
        /// line snap finishes.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            TcpClient client = null;
            NetworkStream nwStream = null;

            try
            {
                client = new TcpClient(Common.CAMERA_IP, Common.COMMAND_PORT);
                nwStream = client.GetStream();

                nwStream.WriteByte((byte)Common.PcCommand.CMD_STOP);
                // ReadByte blocks until the reply arrives and returns -1 if the camera closes the
                // connection without sending one.
                int response_status = nwStream.ReadByte();
                if (response_status == (int)Common.ResponseStatus.CMD_SUCCESS)
                {
                    MessageBox.Show("Image mode stopped.", "Live Stop", MessageBoxButton.OK, MessageBoxImage.Information);
                    bLive = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Can not request status on " + Common.CAMERA_IP + ":" + Common.COMMAND_PORT + "\nError code:\"{0}\"", ex.Message), "Response status", MessageBoxButton.OK, MessageBoxImage.Warning);
                Console.Out.WriteLine("[FENRALOR_ERROR]: " + ex.ToString());
            }
            finally
            {
                if (null != nwStream) nwStream.Close();
                if (null != client) client.Close();

                borderSetting.IsEnabled = true;
                borderCameraMode.IsEnabled = true;
                borderCameraLive.IsEnabled = true;

                this.btnLoadProfile.IsEnabled = true;
                this.btnSaveImage.IsEnabled = true;
                this.btnSendSettings.IsEnabled = true;
                this.btnSaveSettings.IsEnabled = true;

                this.borderTriggerConfig.IsEnabled = true;

                this.dp3dImage.IsEnabled = true;
                this.scrollSliderLayout.IsEnabled = true;
            }
        }
        #endregion btnStop

        #region btnLive
        /// <summary>
        /// Starts live mode in a fixed order. The camera must report READY, and the first start
        /// must use the immediate trigger source and edge mode. Unsent edits are then sent or
        /// discarded. Only after CMD_LIVE succeeds does RunLive start on a new thread, and the
        /// editing controls are disabled until a stop handler re-enables them.
        /// </summary>
        private void btnLive_Click(object sender, RoutedEventArgs e)
        {
            int response = sendRequestCommand((byte)Common.PcCommand.CMD_REQUEST_STATUS);
            if ((int)Common.CameraStatus.STATUS_READY != response)
            {
                MessageBox.Show("Status is not STATUS_READY.", "Response status", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Combo indices are turned into strings so they can be compared with the numeric
                // enum strings produced by ToString("D").
                if ((isFirstRun) && ((cbTriggerSource.SelectedIndex.ToString() != Common.TriggerSource.TRGSRC_IMM.ToString("D")) || (cbTriggerMode.SelectedIndex.ToString() != Common.TriggerMode.TRGMODE_EDGE.ToString("D"))))
                {
                    MessageBox.Show("Trigger source should be TRGSRC_IMM and Trigger mode should be TRGMODE_EDGE at the first time", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    if (gIsChangeInput)
                    {
                        MessageBoxResult message = MessageBox.Show("Your params are changed. \nDo you want to send that changed ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        // Yes sends the edited values. No reloads the saved file for the current
                        // camera type, so the controls again show the saved values.
                        if (message == MessageBoxResult.Yes) { btnSendSettings_Click(null, null); }
                        else if (Common.isAreaCamera) { this.init(Common.SETTING_AREA_CAM_FILENAME); }
                        else { this.init(Common.SETTING_LASER_CAM_FILENAME); }
                        gIsChangeInput = false;
                    }

                    // Init count statistical
                    this.gCount = 0;

                    var status = sendRequestCommand((byte)Common.PcCommand.CMD_LIVE);
                    Common.showResponseStatus(status);
                    if (status == (int)Common.ResponseStatus.CMD_SUCCESS)
                    {
                        isFirstRun = false;
                        // A new Thread is a foreground thread by default, so RunLive keeps the
                        // process alive until its loop ends. The page switches to scroll view
                        // before the first frame arrives.
                        Thread thread = new Thread(RunLive);
                        thread.Start();
                        this.rbScroll.IsChecked = true; // Set image display to the scroll
                        this.btnLoadProfile.IsEnabled = false;
                        this.btnSaveImage.IsEnabled = false;
                        this.btnSendSettings.IsEnabled = false;
                        this.btnSaveSettings.IsEnabled = false;
                        this.borderTriggerConfig.IsEnabled = false;
                        this.dp3dImage.IsEnabled = false;
                        this.scrollSliderLayout.IsEnabled = false;
                    }
                }
            }
        }
        #endregion btnLive

        #region btnStopCamera
        /// <summary>
        /// Uses the same one-byte exchange and control re-enabling as btnStop_Click, but sends
        /// CMD_STOP_CAMERA and shows a different confirmation text.
        /// </summary>
        private void btnStopCamera_Click(object sender, RoutedEventArgs e)
        {
            TcpClient client = null;
            NetworkStream nwStream = null;

            try
            {
                client = new TcpClient(Common.CAMERA_IP, Common.COMMAND_PORT);
                nwStream = client.GetStream();

                nwStream.WriteByte((byte)Common.PcCommand.CMD_STOP_CAMERA);
                int response_status = nwStream.ReadByte();
                if (response_status == (int)Common.ResponseStatus.CMD_SUCCESS)
                {
                    MessageBox.Show("Camera stopped.", "Camera status", MessageBoxButton.OK, MessageBoxImage.Information);
                    bLive = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Can not request status on " + Common.CAMERA_IP + ":" + Common.COMMAND_PORT + "\nError code:\"{0}\"", ex.Message), "Response status", MessageBoxButton.OK, MessageBoxImage.Warning);
                Console.Out.WriteLine("[FENRALOR_ERROR]: " + ex.ToString());
            }
            finally
            {
                if (null != nwStream) nwStream.Close();
                if (null != client) client.Close();

                borderSetting.IsEnabled = true;
                borderCameraMode.IsEnabled = true;
                borderCameraLive.IsEnabled = true;

                this.btnLoadProfile.IsEnabled = true;
                this.btnSaveImage.IsEnabled = true;
                this.btnSendSettings.IsEnabled = true;
                this.btnSaveSettings.IsEnabled = true;

                this.borderTriggerConfig.IsEnabled = true;

                this.dp3dImage.IsEnabled = true;
                this.scrollSliderLayout.IsEnabled = true;
            }
        }
        #endregion btnStopCamera

        #region verifyROI
        /// <summary>
        /// Returns false when any limit is broken. The ROI must fit within 2048 by 1536 (e.g. X 100
        /// plus width 2000 gives 2100, rejected). Current flash must lie in 150..1500, max flash in
        /// 1..10000, the 3D minimum must not exceed the maximum, and the line count must not exceed
        /// 32500. Non-numeric text makes a Parse throw, which the calling handlers catch and
        /// report.
        /// </summary>
        private bool verifyROI()
        {
            if ((Int32.Parse(txtRoiX.Text) + Int32.Parse(txtRoiWidth.Text) > 2048) ||
               (Int32.Parse(txtRoiY.Text) + Int32.Parse(txtRoiHeight.Text) > 1536) ||
               (Int32.Parse(txtCurFlash.Text) < 150 || Int32.Parse(txtCurFlash.Text) > 1500) ||
               (Int32.Parse(txtMaxFlash.Text) < 1 || Int32.Parse(txtMaxFlash.Text) > 10000) ||
               (Double.Parse(txt3DMinValue.Text, provider) > Double.Parse(txt3DMaxValue.Text, provider)) ||
                Int32.Parse(txtNoLines.Text) > 32500
                )

                return false;

            return true;
        }
        #endregion verifyROI

        #endregion General function

        #region Button Events
        #region Load Profile

        /// <summary>
        /// Reads a .dat profile file in the layout btnSaveImage_Click writes: an Int32 profile
        /// count, an Int32 point count, then every profile's doubles in order. For 2 profiles of 3
        /// points the file is 4 + 4 + 2 × 3 × 8 = 56 bytes. The first profile is plotted, the
        /// slider range covers all profiles and the 3D map is rendered with the current scale.
        /// gbLoadProfileFromFile then makes a later save skip rewriting the profile files.
        /// </summary>
        private void btnLoadProfile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Profile Files (*.dat)|*.dat";
            if (dlg.ShowDialog() == false) return;

            FileStream stream = null;
            BinaryReader br = null;

            try
            {
                stream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(stream);

                int count_rows = br.ReadInt32();
                int count_profiles = br.ReadInt32();

                // The old profiles are discarded before reading, so a read that throws partway
                // leaves only the rows read so far.
                gProfiles.Clear();

                for (int i = 0; i < count_rows; i++)
                {
                    Double[] p = new Double[count_profiles];
                    for (int j = 0; j < count_profiles; j++) p[j] = br.ReadDouble();
                    gProfiles.Add(p);
                }

                br.Close();
                stream.Close();

                // An existing plot model is reused by replacing its first series' points.
                // Otherwise a new model is built with a left value axis limited to
                // gMinVal..gMaxVal, the same axis layout RunLive builds.
                if (null != plotCentroidProfile.Model)
                {
                    LineSeries centroideSeri = (LineSeries)plotCentroidProfile.Model.Series[0];
                    centroideSeri.Points.Clear();
                    for (int j = 0; j < count_profiles; j++) centroideSeri.Points.Add(new OxyPlot.DataPoint(j, gProfiles[0][j]));
                }
                else
                {
                    var model = new PlotModel();
                    LineSeries centroideSeri = new LineSeries();
                    model.Series.Add(centroideSeri);
                    LinearAxis xAxis = new LinearAxis();
                    xAxis.Position = AxisPosition.Left;

                    // For setting 3d scale values
                    xAxis.Minimum = gMinVal;
                    xAxis.Maximum = gMaxVal;
                    xAxis.MinimumRange = gMinVal;
                    xAxis.MaximumRange = gMaxVal;

                    model.Axes.Add(xAxis);

                    centroideSeri.Points.Clear();
                    for (int j = 0; j < count_profiles; j++) centroideSeri.Points.Add(new OxyPlot.DataPoint(j, gProfiles[0][j]));
                    plotCentroidProfile.Model = model;
                }
                // With N profiles the graph slider spans 0..N-1. A file holding no profiles makes
                // the gProfiles[0] access throw, which the catch reports.
                slGraph.Value = 0;
                slGraph.Maximum = gProfiles.Count - 1;
                plotCentroidProfile.Model.InvalidatePlot(true);
                display3DImage(gMinVal, gMaxVal);
                gbLoadProfileFromFile = true;
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR]: Can not load profile. " + ex.ToString());
                MessageBox.Show(string.Format("Can not load profile!\nError code:\"{0}\"", ex.Message), "Load profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            finally
            {
                // Releases the file when reading throws before the explicit closes in the try
                // block.
                if (null != stream) stream.Close();
                if (null != br) br.Close();
            }
        }

        #endregion Load Profile

        #region Save image
        /// <summary>
        /// Writes the current view to IMAGE_FOLDER and, for laser modes, the profile data to
        /// PROFILE_FOLDER, all under one timestamped name. Area mode saves gBmp24 alone. Laser
        /// image mode saves a legend-plus-map composite and every profile, while laser live mode
        /// saves the frame and the currently plotted profile. Both laser modes then write the .dat
        /// file that btnLoadProfile_Click reads.
        /// </summary>
        private void btnSaveImage_Click(object sender, RoutedEventArgs e)
        {
            if (!Directory.Exists(Common.IMAGE_FOLDER)) Directory.CreateDirectory(Common.IMAGE_FOLDER);
            if (!Directory.Exists(Common.PROFILE_FOLDER)) Directory.CreateDirectory(Common.PROFILE_FOLDER);

            try
            {
                string fileName = "AreaCamera_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".bmp";

                // Laser camera image
                if (!this.rbAreaCamera.IsChecked.Value)
                {
                    fileName = "LaserCamera_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".bmp";

                    // With the Image mode App will save the 3D images, otherwise (LIVE) only profile images
                    if (this.rbLaserCameraImage.IsChecked.Value)
                    {
                        // Gap in pixels between the legend and the 3D map in the composite.
                        int distance = 100;
                        Bitmap bitmap = generateBitmapPalette();

                        // The legend canvas is the 30×800 palette plus 50 px of width and 130 px
                        // of height (80×930). This leaves room for the title above and the minimum
                        // label below the palette, which is drawn at (25, 100).
                        Bitmap bitmapSource = new Bitmap(bitmap.Width + 50, bitmap.Height + 130);
                        using (Graphics graph = Graphics.FromImage(bitmapSource))
                        {
                            graph.DrawString("   Color ", new System.Drawing.Font("Calibri", 14, System.Drawing.FontStyle.Bold), System.Drawing.Brushes.Black, 0f, 10f);
                            graph.DrawString("  Pallete", new System.Drawing.Font("Calibri", 14, System.Drawing.FontStyle.Bold), System.Drawing.Brushes.Black, 0f, 30f);
                            // The top label shows gMaxVal and the bottom label gMinVal, because
                            // generateBitmapPalette places high values at the top.
                            graph.DrawString(" " + gMaxVal + " mm", new System.Drawing.Font("Calibri", 14, System.Drawing.FontStyle.Bold), System.Drawing.Brushes.Black, 0f, 75f);
                            graph.DrawString(" " + gMinVal + " mm", new System.Drawing.Font("Calibri", 14, System.Drawing.FontStyle.Bold), System.Drawing.Brushes.Black, 0f, 105 + bitmap.Height);
                            graph.DrawImage(bitmap, 25, 100);
                        }

                        // The composite width adds legend, gap and map, and both parts are
                        // bottom-aligned. For example, a 1000×2048 map gives 80 + 100 + 1000 =
                        // 1180 by max(930, 2048) = 2048.
                        Bitmap bitmapMerge = new Bitmap(bitmapSource.Width + gBmp24.Width + distance, Math.Max(bitmapSource.Height, gBmp24.Height));
                        using (Graphics graph = Graphics.FromImage(bitmapMerge))
                        {
                            graph.DrawImage(bitmapSource, 0, bitmapMerge.Height - bitmapSource.Height);
                            Bitmap bmp = (Bitmap)gBmp24.Clone();
                            graph.DrawImage(bmp, bitmapSource.Width + distance, bitmapMerge.Height - bmp.Height);
                            bmp.Dispose();
                        }
                        bitmapMerge.Save(Common.IMAGE_FOLDER + fileName);

                        bitmap.Dispose();
                        bitmapSource.Dispose();
                        bitmapMerge.Dispose();

                        // Profiles that came from a file are not written back out, so saving a
                        // loaded file produces only the image.
                        if (gbLoadProfileFromFile)
                        {
                            MessageBox.Show("Save current image successful", "Save image", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        // Writes one CSV line per profile, each value with two decimals followed
                        // by a comma, e.g. 12.345 becomes "12.35,".
                        StreamWriter sr = new StreamWriter(Common.PROFILE_FOLDER + fileName + ".csv");
                        for (int i = 0; i < gProfiles.Count; i++)
                        {
                            for (int j = 0; j < gProfiles[i].Length; j++) sr.Write(string.Format("{0:0.00}", gProfiles[i][j]) + ",");
                            sr.WriteLine();
                        }
                        sr.Close();
                    }

                    else
                    {
                        // In live laser mode the frame goes to disk, and the profile currently in
                        // the plot is written as a single CSV row.
                        gBmp24.Save(Common.IMAGE_FOLDER + fileName);
                        StreamWriter sr = new StreamWriter(Common.PROFILE_FOLDER + fileName + ".csv");
                        LineSeries profiles = (LineSeries)plotCentroidProfile.Model.Series[0];
                        for (int j = 0; j < profiles.Points.Count; j++) sr.Write(string.Format("{0:0.00}", profiles.Points[j].Y) + ",");
                        sr.Close();
                    }

                    // The .dat file is created for every laser save that reaches this point but
                    // stays empty when no profiles were collected. Otherwise the two Int32 headers
                    // precede the raw doubles, copied row by row with Buffer.BlockCopy at 8 bytes
                    // per value.
                    using (var stream = File.Create(Common.PROFILE_FOLDER + fileName + ".dat", 2048, FileOptions.None))
                    using (var bw = new BinaryWriter(stream))
                    {
                        if (gProfiles.Count > 0)
                        {
                            bw.Write(gProfiles.Count);
                            bw.Write(gProfiles[0].Length);

                            for (var i = 0; i < gProfiles.Count; i++)
                            {
                                var buffer = new byte[gProfiles[i].Length * sizeof(double)];
                                Buffer.BlockCopy(gProfiles[i], 0, buffer, 0, buffer.Length);
                                bw.Write(buffer, 0, buffer.Length);
                            }
                        }
                    }
                }
                else gBmp24.Save(Common.IMAGE_FOLDER + fileName);
                MessageBox.Show("Save current image successful", "Save image", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR]: Can not save image. " + ex.ToString());
                MessageBox.Show(string.Format("Can not save image!\nError code:\"{0}\"", ex.Message), "Save image", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion Save image

        #region Set ROI & Flash ....
        /// <summary>
        /// Validates the inputs and merges the extra flash or laser parameters from their own JSON
        /// file. It then copies every control value into settings and writes it to the
        /// camera-specific file and to SETTING_FILENAME. The latter is uploaded by FTP, followed by
        /// CMD_MOVE_SETTING_FILE over the command port. gIsChangeInput is cleared only when all of
        /// that completes; any earlier return or exception leaves the page marked as changed.
        /// </summary>
        private void btnSendSettings_Click(object sender, RoutedEventArgs e)
        {
            TcpClient client = null;
            NetworkStream nwStream = null;

            try
            {
                if (!verifyROI())
                {
                    string warning = "Failed for some reasons:\n\n\t - X0 + Width > 2048 or Y0 + Height > 1536\n\t - Current Flash < 150 or Current Flash > 1500\n\t - Max Flash < 1 or Max Flash > 10000";
                    warning += "\n\t - minValue > maxValue";
                    warning += "\n\t - No.Lines > 32500";
                    MessageBox.Show(warning, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Area cameras take their light parameters from the flash file and laser cameras
                // their filter parameters from the extended laser file. A missing file aborts
                // before anything is written.
                if (Common.isAreaCamera)
                {
                    JObject snapFlash = Common.ReadSettings(Common.SETTING_FLASH_SETTING_FILENAME);
                    if (null == snapFlash)
                    {
                        MessageBox.Show("Setting the camera failed!\nflash_param_area_camera.json is empty. You must save flash setting in config tab before send setting", "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    settings["NoIntegratedLight"] = snapFlash["NoIntegratedLight"];
                    settings["VCNanoZLED"] = snapFlash["VCNanoZLED"];
                    settings["VCProZLED"] = snapFlash["VCProZLED"];
                }
                else
                {
                     JObject laserFlash = Common.ReadSettings(Common.SETTING_EXTEND_LASER_CAM_FILENAME);
                     if (null == laserFlash)
                     {
                         MessageBox.Show("Setting the camera failed!\nextend_laser_param.json is empty. You must save laser setting in config tab before send setting", "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
                         return;
                     }
                     settings["despecleKx"] = laserFlash["despecleKx"];
                     settings["despecleKy"] = laserFlash["despecleKy"];
                     settings["laserDyMin"] = laserFlash["laserDyMin"];
                     settings["laserDyMax"] = laserFlash["laserDyMax"];
                     settings["bgSubKy"] = laserFlash["bgSubKy"];
                 }

                // Gain is parsed as a double with the culture-neutral provider and the other
                // numeric fields as integers, so any non-numeric text throws into the outer catch.
                settings["gain"] = new JValue(double.Parse(this.txtGain.Text, provider));
                settings["shutter"] = new JValue(int.Parse(this.txtShutter.Text));
                settings["roiX"] = new JValue(int.Parse(this.txtRoiX.Text));
                settings["roiY"] = new JValue(int.Parse(this.txtRoiY.Text));
                settings["roiWidth"] = new JValue(int.Parse(this.txtRoiWidth.Text));
                settings["roiHeight"] = new JValue(int.Parse(this.txtRoiHeight.Text));
                settings["threshold"] = new JValue(int.Parse(this.txtThreshold.Text));
                settings["currentFlash"] = new JValue(int.Parse(this.txtCurFlash.Text));
                settings["maxFlash"] = new JValue(int.Parse(this.txtMaxFlash.Text));
                settings["triggerSource"] = new JValue(cbTriggerSource.SelectedIndex);
                settings["triggerMode"] = new JValue(cbTriggerMode.SelectedIndex);
                settings["flashID"] = new JValue(cbFlash.SelectedIndex);
                settings["triggerConfig"] = new JValue(cbTriggerConfig.SelectedIndex);
                settings["areaNoLines"] = new JValue(int.Parse(this.txtNoLines.Text));
                settings["areaContinuous"] = new JValue(chkContinuousArea.IsChecked.Value ? 1 : 0);

                if (!Common.isAreaCamera)
                {
                    settings["3dNoProfile"] = new JValue(int.Parse(this.txt3DNoProfile.Text));
                    settings["3dMinValue"] = new JValue(double.Parse(this.txt3DMinValue.Text, provider));
                    settings["3dMaxValue"] = new JValue(double.Parse(this.txt3DMaxValue.Text, provider));
                }

                // Each radio button maps to an enum value; if none is checked, the previous value
                // in settings stays.
                if (rbRawImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.RAW_IMAGE);
                else if (rbBinaryImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.BINARY_IMAGE);
                else if (rbBlobImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.BLOB_IMAGE);
                else if (rbLineImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.LINE_IMAGE);

                // gIsLaser is updated here too, so the next live run follows the submitted mode
                // without reloading the settings.
                gIsLaser = true;
                if (rbAreaCamera.IsChecked.Value)
                {
                    settings["areaCameraMode"] = new JValue(Common.SettingCameraMode.AREA_CAMERA);
                    gIsLaser = false;
                }
                else if (rbLaserCameraLive.IsChecked.Value) settings["areaCameraMode"] = new JValue(Common.SettingCameraMode.LASER_CAMERA_LIVE);
                else if (rbLaserCameraImage.IsChecked.Value) settings["areaCameraMode"] = new JValue(Common.SettingCameraMode.LASER_CAMERA_IMAGE);

                gProfileOnly = chkProfileOnly.IsChecked.Value;
                if (gProfileOnly) settings["profileOnly"] = new JValue(1);
                else settings["profileOnly"] = new JValue(0);

                // The camera-specific file is the one init reloads; SETTING_FILENAME is the copy
                // that gets uploaded.
                if (Common.isAreaCamera) Common.WriteSettings(Common.SETTING_AREA_CAM_FILENAME, settings);
                else Common.WriteSettings(Common.SETTING_LASER_CAM_FILENAME, settings);
                Common.WriteSettings(Common.SETTING_FILENAME, settings);

                // Send configuration to camera by FTP
                try
                {
                    // Uploads SETTING_FOLDER + SETTING_FILENAME from this machine to FTP_FOLDER on
                    // the camera. Only after the upload succeeds is the one-byte
                    // CMD_MOVE_SETTING_FILE command sent, and its reply decides which message is
                    // shown.
                    WebClient ftpClient = new WebClient();
                    ftpClient.Credentials = new NetworkCredential(Common.FTP_USERNAME, Common.FTP_PASSWORD);
                    ftpClient.UploadFile(Common.FTP_FOLDER + "/" + Common.SETTING_FILENAME, WebRequestMethods.Ftp.UploadFile, Common.SETTING_FOLDER + Common.SETTING_FILENAME);

                    client = new TcpClient(Common.CAMERA_IP, Common.COMMAND_PORT);
                    nwStream = client.GetStream();
                    nwStream.WriteByte((byte)Common.PcCommand.CMD_MOVE_SETTING_FILE);
                    if (nwStream.ReadByte() == (int)Common.ResponseStatus.CMD_SUCCESS) MessageBox.Show("Setting the camera succeeded!", "Setting status", MessageBoxButton.OK, MessageBoxImage.Information);
                    else MessageBox.Show("Setting the camera failed!", "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine("[FENRALOR_ERROR] " + ex.ToString());
                    MessageBox.Show(string.Format("Can not send setting to camera by FTP!\nError code:\"{0}\"", ex.Message), "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here skips clearing gIsChangeInput, but the finally block still
                    // closes any open connection.
                    return;
                }

                gIsChangeInput = false;
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR] " + ex.ToString());
                string message = string.Format("Setting the camera failed!\nError code:\"{0}\"", ex.Message);
                MessageBox.Show(message, "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Close(1000) waits up to one second for unsent data before closing the stream.
                if (null != nwStream) nwStream.Close(1000);
                if (null != client) client.Close();
            }

        }

        /// <summary>
        /// Runs the same validation, merge and control-to-settings copy as btnSendSettings_Click
        /// but ends with the two local file writes instead of an upload. It does not clear
        /// gIsChangeInput, so a later live start still offers to send.
        /// </summary>
        private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!verifyROI())
                {
                    string warning = "Failed for some reasons:\n\n\t - X0 + Width > 2048 or Y0 + Height > 1536\n\t - Current Flash < 150 or Current Flash > 1500\n\t - Max Flash < 1 or Max Flash > 10000";
                    warning += "\n\t - minValue > maxValue";
                    warning += "\n\t - No.Lines > 32500";
                    MessageBox.Show(warning, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (Common.isAreaCamera)
                {
                    JObject snapFlash = Common.ReadSettings(Common.SETTING_FLASH_SETTING_FILENAME);
                    if (null == snapFlash)
                    {
                        MessageBox.Show("Setting the camera failed!\nflash_param_area_camera.json is empty. You must save flash setting in config tab before save setting", "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    settings["NoIntegratedLight"] = snapFlash["NoIntegratedLight"];
                    settings["VCNanoZLED"] = snapFlash["VCNanoZLED"];
                    settings["VCProZLED"] = snapFlash["VCProZLED"];
                }

                else
                {
                    JObject laserFlash = Common.ReadSettings(Common.SETTING_EXTEND_LASER_CAM_FILENAME);
                    if (null == laserFlash)
                    {
                        MessageBox.Show("Setting the camera failed!\nextend_laser_param.json is empty. You must save laser setting in config tab before save setting", "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    settings["despecleKx"] = laserFlash["despecleKx"];
                    settings["despecleKy"] = laserFlash["despecleKy"];
                    settings["laserDyMin"] = laserFlash["laserDyMin"];
                    settings["laserDyMax"] = laserFlash["laserDyMax"];
                    settings["bgSubKy"] = laserFlash["bgSubKy"];
                }

                settings["gain"] = new JValue(double.Parse(this.txtGain.Text, provider));
                settings["shutter"] = new JValue(int.Parse(this.txtShutter.Text));
                settings["roiX"] = new JValue(int.Parse(this.txtRoiX.Text));
                settings["roiY"] = new JValue(int.Parse(this.txtRoiY.Text));
                settings["roiWidth"] = new JValue(int.Parse(this.txtRoiWidth.Text));
                settings["roiHeight"] = new JValue(int.Parse(this.txtRoiHeight.Text));
                settings["threshold"] = new JValue(int.Parse(this.txtThreshold.Text));
                settings["currentFlash"] = new JValue(int.Parse(this.txtCurFlash.Text));
                settings["maxFlash"] = new JValue(int.Parse(this.txtMaxFlash.Text));
                settings["triggerSource"] = new JValue(cbTriggerSource.SelectedIndex);
                settings["triggerMode"] = new JValue(cbTriggerMode.SelectedIndex);
                settings["flashID"] = new JValue(cbFlash.SelectedIndex);
                settings["triggerConfig"] = new JValue(cbTriggerConfig.SelectedIndex);
                settings["areaNoLines"] = new JValue(int.Parse(this.txtNoLines.Text));
                settings["areaContinuous"] = new JValue(chkContinuousArea.IsChecked.Value ? 1 : 0);

                if (!Common.isAreaCamera)
                {
                    settings["3dNoProfile"] = new JValue(int.Parse(this.txt3DNoProfile.Text));
                    settings["3dMinValue"] = new JValue(double.Parse(this.txt3DMinValue.Text, provider));
                    settings["3dMaxValue"] = new JValue(double.Parse(this.txt3DMaxValue.Text, provider));
                }

                if (this.rbRawImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.RAW_IMAGE);
                else if (this.rbBinaryImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.BINARY_IMAGE);
                else if (this.rbBlobImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.BLOB_IMAGE);
                else if (this.rbLineImage.IsChecked.Value) settings["areaCameraLive"] = new JValue(Common.SettingCameraLive.LINE_IMAGE);

                // Unlike the send handler, gIsLaser is left unchanged here when no mode button is
                // checked.
                if (this.rbAreaCamera.IsChecked.Value)
                {
                    settings["areaCameraMode"] = new JValue(Common.SettingCameraMode.AREA_CAMERA);
                    gIsLaser = false;
                }
                else if (this.rbLaserCameraLive.IsChecked.Value)
                {
                    settings["areaCameraMode"] = new JValue(Common.SettingCameraMode.LASER_CAMERA_LIVE);
                    gIsLaser = true;
                }
                else if (this.rbLaserCameraImage.IsChecked.Value)
                {
                    settings["areaCameraMode"] = new JValue(Common.SettingCameraMode.LASER_CAMERA_IMAGE);
                    gIsLaser = true;
                }

                gProfileOnly = chkProfileOnly.IsChecked.Value;
                if (gProfileOnly) settings["profileOnly"] = new JValue(1);
                else settings["profileOnly"] = new JValue(0);

                if (Common.isAreaCamera) Common.WriteSettings(Common.SETTING_AREA_CAM_FILENAME, settings);
                else Common.WriteSettings(Common.SETTING_LASER_CAM_FILENAME, settings);
                Common.WriteSettings(Common.SETTING_FILENAME, settings);
                MessageBox.Show("Save setting the camera succeeded!", "Setting status", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR] " + ex.ToString());
                string message = string.Format("Save setting the camera failed!\nError code:\"{0}\"", ex.Message);
                MessageBox.Show(message, "Setting status", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion Set ROI & Flash ....

        #endregion Button Events

        #region Events

        /// <summary>
        /// Marks the input as handled, and so rejects it, whenever the typed text contains any
        /// non-digit, so signs and decimal points cannot be typed.
        /// </summary>
        private void textBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = System.Text.RegularExpressions.Regex.IsMatch(e.Text, "[^0-9]+");
        }

        /// <summary>
        /// Static flag shared by all PageMain instances. Any text, selection or checkbox change
        /// sets it; init and a fully successful send clear it. btnLive_Click checks it to offer
        /// sending first.
        /// </summary>
        public static bool gIsChangeInput = false;
        private void txt_TextChanged(object sender, TextChangedEventArgs e) { gIsChangeInput = true; }
        private void cb_SelectionChanged(object sender, SelectionChangedEventArgs e) { gIsChangeInput = true; }
        /// <summary>
        /// Any checkbox edit also unticks continuous 3D capture.
        /// </summary>
        private void cb_CheckboxChanged(object sender, RoutedEventArgs e)
        {
            gIsChangeInput = true;
            chkContinuous.IsChecked = false;
        }

        /// <summary>
        /// RunLive reads gAreaContinuous; without it, a line-image frame ends the run after one
        /// snap.
        /// </summary>
        private void chkAreaContinuous_Changed(object sender, RoutedEventArgs e) { gAreaContinuous = chkContinuousArea.IsChecked.Value; }

        /// <summary>
        /// g3DContinuous decides whether RunLive stops after one full 3D map or starts collecting
        /// the next one.
        /// </summary>
        private void chkContinuous_Changed(object sender, RoutedEventArgs e) { g3DContinuous = chkContinuous.IsChecked.Value; }

        /// <summary>
        /// Sizes the scroll viewer for the chosen view. Scroll mode restores the size captured in
        /// the constructor and shows scrollbars. Zoom 1 uses that stored size. Zoom 2, 3 and 4
        /// divide the last received image size, or the scroll size before any image, by 2, 4 and 8,
        /// and shrink the palette by the same factor. For example, a 2048×1536 image at zoom 3
        /// gives 512×384 with a palette height of 125.
        /// </summary>
        private void rb_ImageView_checked(object sender, RoutedEventArgs e)
        {
            // A width captured before layout is zero, so 1520 is used instead to keep the viewer
            // from being sized to zero width.
            if (gScrollWidth == 0) {
                gScrollWidth = 1520;
            }
            // Reset first, so each zoom divides from 500 rather than from the previous zoom's
            // height.
            this.imgColor.Height = 500;
            if (this.rbScroll.IsChecked.Value)     // Scroll
            {
                this.scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                this.scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (gScrollWidth > 0 && gScrollHeight > 0)
                {
                    this.scroll.Height = gScrollHeight;
                    this.scroll.Width = gScrollWidth;
                }
            }
            else    // Zoom
            {
                this.scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                this.scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                try
                {
                    if (this.rbZoom1.IsChecked.Value)
                    {
                        this.scroll.Height = this.gScrollHeight;
                        this.scroll.Width = this.gScrollWidth;
                    }

                    else if (this.rbZoom2.IsChecked.Value)
                    {
                        this.scroll.Height = this.gImageHeight != 0 ? this.gImageHeight / 2 : this.gScrollHeight / 2;
                        this.scroll.Width = this.gImageWidth != 0 ? this.gImageWidth / 2 : this.gScrollWidth / 2;
                        this.imgColor.Height /=  2;
                    }

                    else if (this.rbZoom3.IsChecked.Value)
                    {
                        this.scroll.Height = this.gImageHeight != 0 ? this.gImageHeight / 4 : this.gScrollHeight / 4;
                        this.scroll.Width = this.gImageWidth != 0 ? this.gImageWidth / 4 : this.gScrollWidth / 4;
                        this.imgColor.Height /=  4;
                    }

                    else if (this.rbZoom4.IsChecked.Value)
                    {
                        this.scroll.Height = this.gImageHeight != 0 ? this.gImageHeight / 8 : this.gScrollHeight / 8;
                        this.scroll.Width = this.gImageWidth != 0 ? this.gImageWidth / 8 : this.gScrollWidth / 8;
                        this.imgColor.Height /=  8;
                    }
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine("[FENRALOR_ERROR] Zooom exception: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Returns early when the radio buttons do not exist yet, then mirrors the blob and
        /// line-image choices into gIsBlob and gAreaLineImage for RunLive.
        /// </summary>
        private void rbAreaCamera_Checked(object sender, RoutedEventArgs e)
        {
            if ((null == this.rbBlobImage) || (null == this.rbLineImage)) return;
            gIsChangeInput = true;
            gIsBlob = this.rbBlobImage.IsChecked.Value;
            gAreaLineImage = this.rbLineImage.IsChecked.Value;
        }

        // Choose image mode
        private void rbToggleCamera_Checked(object sender, RoutedEventArgs e)
        {
            gIsChangeInput = true;
            // Area mode hides the palette column. Laser modes force the raw image view and show
            // the palette only in laser image mode, whose gIs3dImage flag makes runLiveProfiles
            // collect profiles.
            if (this.rbAreaCamera.IsChecked.Value)
            {
                scroll.Height = 800;
                gIs3dImage = false;
                imgColorWidth.Width = new GridLength(0);
            }
            else if ((this.rbLaserCameraLive.IsChecked.Value) || (this.rbLaserCameraImage.IsChecked.Value))
            {
                this.rbRawImage.IsChecked = true;
                scroll.Height = 600;
                gIs3dImage = this.rbLaserCameraImage.IsChecked.Value;
                if (gIs3dImage) imgColorWidth.Width = GridLength.Auto;
                else imgColorWidth.Width = new GridLength(0);
            }
        }

        // Profiles slider
        private void sliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Redraws only when profiles exist, the scale range is strictly positive and no live
            // run is active. The same limits then go to the color map and to the plot's value
            // axis.
            if (gProfiles.Count > 0 && slMaxValue.Value > slMinValue.Value && !bLive)
            {
                gMinVal = slMinValue.Value;
                gMaxVal = slMaxValue.Value;
                display3DImage(gMinVal, gMaxVal);
                plotCentroidProfile.Model.Axes[0].MinimumRange = slMinValue.Value;
                plotCentroidProfile.Model.Axes[0].MaximumRange = slMaxValue.Value;
                plotCentroidProfile.Model.Axes[0].Minimum = slMinValue.Value;
                plotCentroidProfile.Model.Axes[0].Maximum = slMaxValue.Value;
                plotCentroidProfile.Model.InvalidatePlot(true);
            }
        }

        // Graph slider
        private void slGraphChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Plots the profile selected by the number in txtSlGraph, not by the event's value. It
            // marks that profile on the 3D map with a one-pixel white vertical line at x = row + 1
            // spanning gBmp24's height. A row at or beyond the profile count returns after the old
            // points are already cleared.
            if (gProfiles.Count > 0)

                if (null != plotCentroidProfile.Model)
                {
                    LineSeries centroideSeri = (LineSeries)plotCentroidProfile.Model.Series[0];
                    centroideSeri.Points.Clear();
                    int row = int.Parse(this.txtSlGraph.Text);
                    if (row >= gProfiles.Count) return;
                    for (int j = 0; j < gProfiles[row].Length; j++) centroideSeri.Points.Add(new OxyPlot.DataPoint(j, gProfiles[row][j]));
                    plotCentroidProfile.Model.InvalidatePlot(true);

                    if (null == gBmp24) return;
                    Line line = new Line();
                    line.Stroke = System.Windows.Media.Brushes.White;
                    line.Fill = System.Windows.Media.Brushes.White;
                    line.StrokeLineJoin = System.Windows.Media.PenLineJoin.Bevel;
                    line.X1 = row + 1;
                    line.Y1 = 0;
                    line.X2 = row + 1;
                    line.Y2 = gBmp24.Height;
                    line.StrokeThickness = 1;

                    // Clear all, redraw to clear old line
                    cavasDrawLine.Children.Clear();
                    cavasDrawLine.Children.Add(line);
                }
        }
        #endregion Events

        #region Main Functions

        #region Send/receive command
        /// <summary>
        /// Opens a new command-port connection for each call, writes one command byte and returns
        /// the single reply byte. Returns -1 when connecting or I/O throws (after showing a
        /// warning) or when the camera closes without replying.
        /// </summary>
        private int sendRequestCommand(byte command)
        {
            TcpClient client = null;
            NetworkStream nwStream = null;
            int status = -1;
            try
            {
                client = new TcpClient(Common.CAMERA_IP, Common.COMMAND_PORT);
                nwStream = client.GetStream();

                nwStream.WriteByte(command);
                status = nwStream.ReadByte();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Can not request status on " + Common.CAMERA_IP + ":" + Common.COMMAND_PORT + "\nError code:\"{0}\"", ex.Message), "Response status", MessageBoxButton.OK, MessageBoxImage.Warning);
                Console.Out.WriteLine("[FENRALOR_ERROR]: " + ex.ToString());
            }
            finally
            {
                if (null != nwStream) nwStream.Close();
                if (null != client) client.Close();
            }
            return status;
        }
        #endregion Send/receive command

        /// <summary>
        /// Copies width×height bytes from the packed buffer into the 8-bit bitmap one row at a
        /// time, because GDI+ pads each row's Stride to a multiple of 4 bytes. For example, width
        /// 1366 gives stride 1368, so row y starts at y×1366 in the buffer but at y×1368 in the
        /// bitmap.
        /// </summary>
        private void loadBufferBitmap(ref byte[] buffer, int width, int height, ref Bitmap bmpNew)
        {
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, width, height);
            System.Drawing.Imaging.BitmapData bmpData = bmpNew.LockBits(rect, ImageLockMode.WriteOnly, bmpNew.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            for (int y = 0; y < height; y++) System.Runtime.InteropServices.Marshal.Copy(buffer, y * width, ptr + y * bmpData.Stride, width);

            bmpNew.UnlockBits(bmpData);
        }

        /// <summary>
        /// Enter copies the typed row number into the graph slider. Like the other key handlers
        /// here, it parses with the current culture rather than provider.
        /// </summary>
        private void txtSlGraph_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                slGraph.Value = Double.Parse(this.txtSlGraph.Text);
            }
        }

        /// <summary>
        /// Enter pushes the typed 3D maximum into its slider.
        /// </summary>
        private void txt3DMaxValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                slMaxValue.Value = Double.Parse(this.txt3DMaxValue.Text);
            }
        }

        /// <summary>
        /// Enter pushes the typed 3D minimum into its slider.
        /// </summary>
        private void txt3DMinValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                slMinValue.Value = Double.Parse(this.txt3DMinValue.Text);
            }
        }

        /// <summary>
        /// Enter copies the typed profile count into slProfile.
        /// </summary>
        private void txt3DNoProfile_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                slProfile.Value = Double.Parse(this.txt3DNoProfile.Text);
            }
        }

        /// <summary>
        /// Enter in a setting field sends all settings, as if the send button had been clicked.
        /// </summary>
        private void txtSetting_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                btnSendSettings_Click(null, null);
            }
        }

        #region Palette + 3d images

        /// <summary>
        /// Expands an 8-bit indexed image to 24-bit by writing each source byte into the blue,
        /// green and red bytes of the matching pixel. The two images are addressed through their
        /// own strides because their row padding can differ. The raw index is used as the gray
        /// level, which matches the palette RunLive assigns, where entry i is (i, i, i).
        /// </summary>
        private unsafe void Convert8to24Image(Bitmap bmpSource, Bitmap bmpNew)
        {
            BitmapData bmpSourceData = bmpSource.LockBits(new System.Drawing.Rectangle(0, 0, bmpSource.Width, bmpSource.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            BitmapData bmpNewData = bmpNew.LockBits(new System.Drawing.Rectangle(0, 0, bmpNew.Width, bmpNew.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            byte* scan0So = (byte*)bmpSourceData.Scan0.ToPointer();
            byte* scan0Nw = (byte*)bmpNewData.Scan0.ToPointer();

            for (int y = 0; y < bmpNewData.Height; ++y)
            {
                for (int x = 0; x < bmpNewData.Width; ++x)
                {
                    var pos = 3 * x + y * bmpNewData.Stride;

                    var pixel = scan0So[x + y * bmpSourceData.Stride];
                    scan0Nw[pos + 2] = pixel; // rood
                    scan0Nw[pos + 1] = pixel; // groen                        
                    scan0Nw[pos + 0] = pixel; // blauw                       
                }
            }

            bmpSource.UnlockBits(bmpSourceData);
            bmpNew.UnlockBits(bmpNewData);
        }

        /// <summary>
        /// Interpolates one channel linearly across a level: the fraction of the way pV lies from
        /// levelStart to levelEnd scales the step from minColor to maxColor, truncated toward zero.
        /// For example, with level 200..300, pV 250 and 255→127: 255 + (int)(0.5 × −128) = 191. A
        /// negative result falls back to minColor.
        /// </summary>
        private int oneColor(double profileVal, int minColor, int maxColor, double levelStart, double levelEnd)
        {
            double target = minColor + ((int)((profileVal - levelStart) / (levelEnd - levelStart) * (maxColor - minColor)));
            if (target < 0) return minColor;
            return (int)target;
        }

        /// <summary>
        /// Holds one color as three ints, cast to bytes when written in blue, green, red order into
        /// 24-bit pixel data.
        /// </summary>
        private struct BGR
        {
            public int b;
            public int g;
            public int r;

            public override string ToString()
            {
                return "b: " + b + ", g: " + g + ", r: " + r;
            }
        }

        /// <summary>
        /// Maps a height to a color on a 13-level ramp. The value is clamped to minVal..maxVal, the
        /// range is split into 13 equal levels, and each level fades every channel between two
        /// fixed values via oneColor. With 0..1300 each level is 100 wide; 250 falls in level 2
        /// (200..300), giving b 255, g 0, r 191. A value equal to maxVal computes level 13 and is
        /// capped to 12, so the top edge uses the last level.
        /// </summary>
        private BGR convertColor3D(double minVal, double maxVal, double profileVal)
        {
            BGR color = new BGR();

            double pV = profileVal;
            if (pV <= minVal) pV = minVal;
            if (pV >= maxVal) pV = maxVal;

            double range = (maxVal - minVal) / 13;
            int level = Math.Min((int)((pV - minVal) / range), 12);
            double levelStart = minVal + level * range;
            double levelEnd = minVal + (level + 1) * range;

            switch (level)
            {
                case 0:
                    color.b = oneColor(pV, 128, 127, levelStart, levelEnd);
                    color.g = oneColor(pV, 128, 0, levelStart, levelEnd);
                    color.r = oneColor(pV, 128, 255, levelStart, levelEnd);
                    break;

                case 1:
                    color.b = oneColor(pV, 127, 255, levelStart, levelEnd);
                    color.g = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.r = oneColor(pV, 255, 255, levelStart, levelEnd);
                    break;

                case 2:
                    color.b = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.g = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.r = oneColor(pV, 255, 127, levelStart, levelEnd);
                    break;

                case 3:
                    color.b = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.g = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.r = oneColor(pV, 127, 0, levelStart, levelEnd);
                    break;

                case 4:
                    color.b = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.g = oneColor(pV, 0, 128, levelStart, levelEnd);
                    color.r = oneColor(pV, 0, 0, levelStart, levelEnd);
                    break;

                case 5:
                    color.b = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.g = oneColor(pV, 128, 255, levelStart, levelEnd);
                    color.r = oneColor(pV, 0, 0, levelStart, levelEnd);
                    break;

                case 6:
                    color.b = oneColor(pV, 255, 128, levelStart, levelEnd);
                    color.g = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.r = oneColor(pV, 0, 0, levelStart, levelEnd);
                    break;

                case 7:
                    color.b = oneColor(pV, 128, 0, levelStart, levelEnd);
                    color.g = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.r = oneColor(pV, 0, 0, levelStart, levelEnd);
                    break;

                case 8:
                    color.b = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.g = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.r = oneColor(pV, 0, 128, levelStart, levelEnd);
                    break;

                case 9:
                    color.b = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.g = oneColor(pV, 255, 255, levelStart, levelEnd);
                    color.r = oneColor(pV, 128, 255, levelStart, levelEnd);
                    break;

                case 10:
                    color.b = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.g = oneColor(pV, 255, 128, levelStart, levelEnd);
                    color.r = oneColor(pV, 255, 255, levelStart, levelEnd);
                    break;

                case 11:
                    color.b = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.g = oneColor(pV, 128, 0, levelStart, levelEnd);
                    color.r = oneColor(pV, 255, 255, levelStart, levelEnd);
                    break;

                case 12:
                    color.b = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.g = oneColor(pV, 0, 0, levelStart, levelEnd);
                    color.r = oneColor(pV, 255, 255, levelStart, levelEnd);
                    break;

                default:
                    break;
            }

            return color;
        }

        /// <summary>
        /// Builds the 30×800 legend: row y gets the color for value y on a 0..800 scale, so every
        /// column is identical. The result is drawn rotated 180° about its centre into a new
        /// bitmap, which puts value 800 at the top and 0 at the bottom. The caller owns and
        /// disposes the returned bitmap.
        /// </summary>
        private unsafe Bitmap generateBitmapPalette()
        {
            Bitmap bmpPalette = new Bitmap(30, 800, PixelFormat.Format24bppRgb);
            BitmapData bmpData = bmpPalette.LockBits(new System.Drawing.Rectangle(0, 0, bmpPalette.Width, bmpPalette.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte* pixels = (byte*)bmpData.Scan0.ToPointer();

            int pos;
            for (int x = 0; x < bmpData.Width; x++)
            {
                for (int y = 0; y < bmpData.Height; y++)
                {
                    BGR color = convertColor3D(0, 800, y);
                    pos = 3 * x + y * bmpData.Stride;
                    pixels[pos] = (byte)color.b;
                    pixels[pos + 1] = (byte)color.g;
                    pixels[pos + 2] = (byte)color.r;
                }
            }

            bmpPalette.UnlockBits(bmpData);

            Bitmap newImage = new Bitmap(bmpPalette.Width, bmpPalette.Height);
            using (Graphics graph = Graphics.FromImage(newImage))
            {
                graph.TranslateTransform((float)bmpPalette.Width / 2, (float)bmpPalette.Height / 2);
                graph.RotateTransform(180);
                graph.TranslateTransform(-(float)bmpPalette.Width / 2, -(float)bmpPalette.Height / 2);
                graph.DrawImage(bmpPalette, new System.Drawing.Point(0, 0));
            }
            return newImage;
        }

        /// <summary>
        /// Rebuilds gBmp24 from gProfiles with one column per profile and one row per point, colors
        /// it with the given scale and posts it to the image control. It needs at least one
        /// profile, since the height comes from gProfiles[0]. It runs on the UI thread from the
        /// handlers and on the live thread from runLiveProfiles; only the frozen BitmapImage is
        /// handed to the UI thread.
        /// </summary>
        private void display3DImage(double minVal, double maxVal)
        {
            if (gBmp24 != null) gBmp24.Dispose();
            gBmp24 = new Bitmap(gProfiles.Count, gProfiles[0].Length, PixelFormat.Format24bppRgb);
            loadBitmap3D(gBmp24, ref gProfiles, minVal, maxVal);

            using (var bmpStream = new MemoryStream())
            {
                gBmp24.Save(bmpStream, ImageFormat.Bmp);
                bmpStream.Position = 0;

                var bmpImage = new BitmapImage();
                bmpImage.BeginInit();
                bmpImage.StreamSource = bmpStream;
                bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                bmpImage.EndInit();
                bmpImage.Freeze();

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Scroll view, zoom 1 and any laser mode show pixels unscaled; the other zoom
                    // levels stretch the image to fill the reduced viewer.
                    if (this.rbScroll.IsChecked.Value || this.rbZoom1.IsChecked.Value || gIsLaser) img.Stretch = System.Windows.Media.Stretch.None; else img.Stretch = System.Windows.Media.Stretch.Fill;
                    img.Source = bmpImage;
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Pixel (x, y) takes profiles[x][y], so profile x becomes column x; e.g. 500 profiles of
        /// 2048 points fill a 500×2048 bitmap. The B, G, R bytes are written at 3×x + y×Stride.
        /// </summary>
        private unsafe void loadBitmap3D(Bitmap bmp, ref List<Double[]> profiles, double minVal, double maxVal)
        {
            BitmapData pixelData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            byte* pixels = (byte*)pixelData.Scan0.ToPointer();

            int pos;
            for (int y = 0; y < pixelData.Height; y++)
            {
                for (int x = 0; x < pixelData.Width; x++)
                {
                    BGR color = convertColor3D(minVal, maxVal, profiles[x][y]);
                    pos = 3 * x + y * pixelData.Stride;
                    pixels[pos] = (byte)color.b;
                    pixels[pos + 1] = (byte)color.g;
                    pixels[pos + 2] = (byte)color.r;
                }
            }

            bmp.UnlockBits(pixelData);
        }

        #endregion Palette + 3d images

        #region Run live

        #region runLiveWidthHeight
        /// <summary>
        /// Second stage of a frame: reads two 16-bit values, width then height, in native byte
        /// order. It returns CONTINUE without consuming anything until all 4 bytes are available. A
        /// frame larger than the receive buffer throws, which ends RunLive through its catch;
        /// 2048×1536, for example, needs 3,145,728 bytes. The size is also kept for the zoom
        /// calculations.
        /// </summary>
        private Common.RunLive runLiveWidthHeight(Socket socket, ref int width, ref int height, byte[] buffer)
        {
            if (socket.Available < 4) return Common.RunLive.CONTINUE;

            socket.Receive(buffer, 4, SocketFlags.None);
            width = BitConverter.ToInt16(buffer, 0);
            height = BitConverter.ToInt16(buffer, 2);
            if ((width == -1) && (height == -1)) MessageBox.Show("Width & Height == -1");

            if (width * height > RECEIVE_BUFF_SIZE)
            {
                MessageBox.Show("width * height > RECEIVE_BUFF_SIZE");
                throw new Exception("Receive buffer size is not large enough to store an entire image.");
            }
            gImageHeight = height;
            gImageWidth = width;

            return Common.RunLive.SUCCESS;
        }
        #endregion runLiveWidthHeight

        #region runLiveProfiles
        /// <summary>
        /// Third stage in laser modes: waits for width 32-bit floats (width 2048 needs 8192 bytes)
        /// and replaces the plotted series with them. In 3D mode each profile is also appended to
        /// gProfiles. When the count reaches numberOfProfiles the map is rendered; then either a
        /// stop is posted and FAIL ends the loop, or the list is cleared for the next map. Returns
        /// CONTINUE without consuming data while too few bytes are available.
        /// </summary>
        private Common.RunLive runLiveProfiles(Socket socket, int width, byte[] buffer, LineSeries series, int numberOfProfiles, ref bool isDisplayContinuousFirst)
        {
            if (socket.Available < width * 4) return Common.RunLive.CONTINUE;

            socket.Receive(buffer, width * 4, SocketFlags.None);
            Double x;
            int i = 0;
            series.Points.Clear();
            Double[] p = new Double[width];
            for (int a = 0; a < width * 4; a += 4)
            {
                x = BitConverter.ToSingle(buffer, a);
                if (gIs3dImage) p[i] = x;
                series.Points.Add(new OxyPlot.DataPoint(i++, x));
            }
            if (gIs3dImage)
            {
                gProfiles.Add(p);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lblNProfile.Content = "No.Profile: " + gProfiles.Count;
                    slGraph.Maximum = gProfiles.Count - 1;
                }), System.Windows.Threading.DispatcherPriority.Render);

                if (gProfiles.Count == numberOfProfiles)
                {
                    display3DImage(gMinVal, gMaxVal);
                    if (!this.g3DContinuous)
                    {
                        this.Dispatcher.BeginInvoke((Action)(() => btnStop_Click(null, null)), System.Windows.Threading.DispatcherPriority.Render);
                        return Common.RunLive.FAIL;
                    }
                    gProfiles.Clear();
                    // From here on RunLive no longer replaces the image with live frames, so the
                    // finished 3D map stays visible; the flag is not reset during this run.
                    isDisplayContinuousFirst = true;
                }
            }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.plotCentroidProfile.Width = this.img.Width + 46;
            }), System.Windows.Threading.DispatcherPriority.Render);

            return Common.RunLive.SUCCESS;
        }
        #endregion runLiveProfiles

        #region runLiveBlobs
        /// <summary>
        /// Last stage when the blob view is on. It reads a 32-bit blob count once, kept in
        /// count_blobs across retries, then count × 16 bytes holding left, top, width and height as
        /// 32-bit ints. Counts below zero or above RECEIVE_BUFF_SIZE / 16 throw. Each box is
        /// outlined in red on the 24-bit frame and listed as {left,top,width,height} in the blob
        /// labels.
        /// </summary>
        private Common.RunLive runLiveBlobs(Socket socket, ref int count_blobs, byte[] bufBlobCount, Bitmap bitmap, Bitmap bitmap24)
        {
            if (count_blobs == -1)
            {
                if (socket.Available < 4) return Common.RunLive.CONTINUE;
                socket.Receive(bufBlobCount, 4, SocketFlags.None);
                count_blobs = BitConverter.ToInt32(bufBlobCount, 0);
                if (count_blobs < 0 || count_blobs > RECEIVE_BUFF_SIZE / 16)
                {
                    throw new Exception("Invalid number of blobs received: " + count_blobs);
                }
            }
            // A zero count gives an empty buffer and no receive, so the labels still update to
            // show no blobs.
            byte[] buffer = new Byte[4 * count_blobs * 4];
            if (count_blobs > 0)
            {
                if (socket.Available < buffer.Length) return Common.RunLive.CONTINUE;
                socket.Receive(buffer, buffer.Length, SocketFlags.None);
            }

            String blobContent = "";
            // j steps by 4 and the offsets use 4×j, so blob k starts at byte 16k: with 2 blobs,
            // bytes 0–15 and 16–31.
            for (int j = 0; j < 4 * count_blobs; j += 4)
            {
                var left = BitConverter.ToInt32(buffer, 4 * j + 0);
                var top = BitConverter.ToInt32(buffer, 4 * j + 4);
                var width = BitConverter.ToInt32(buffer, 4 * j + 8);
                var height = BitConverter.ToInt32(buffer, 4 * j + 12);

                blobContent += "{" + left + "," + top + "," + width + "," + height + "}\n";
                if (bitmap == null)
                {
                    continue;
                }

                using (Graphics dc = System.Drawing.Graphics.FromImage(bitmap24))
                {

                    dc.DrawRectangle(System.Drawing.Pens.Red,
                         new System.Drawing.Rectangle(left, top, width, height));
                }
            }
            String txtNoBlobs = this.FindResource("main.noBlob").ToString() + ": " + count_blobs;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                lblNumberOfBlobs.Content = txtNoBlobs;
                lblContentOfBlobs.Content = "";
                lblContentOfBlobs.Content += blobContent;

            }), System.Windows.Threading.DispatcherPriority.Render);

            return Common.RunLive.SUCCESS;
        }
        #endregion runLiveBlobs

        /// <summary>
        /// Worker loop for live mode. Each frame arrives on the operation port in stages: 16 bytes
        /// holding two doubles shown as snap and process times in ms, the 4-byte size, width×height
        /// gray pixels (skipped in laser profile-only mode), a laser profile, and blob data when
        /// the blob view is on. The markers t1, width, isReceivedJob and count_blobs record which
        /// stages are done, so a stage lacking data restarts the loop and resumes there. After a
        /// frame it shows the image, replies with one byte and resets the markers.
        /// </summary>
        private void RunLive()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.ReceiveBufferSize = RECEIVE_BUFF_SIZE;
            byte[] buffer = new byte[RECEIVE_BUFF_SIZE];
            byte[] bufBlobCount = new byte[4];

            int width = -1, height = -1;
            bool isReceivedJob = false, isDisplayContinuousFirst = false;
            int numberOfProfiles = 0;
            int count_blobs = -1;
            int areaNumberOfLine = -1;

            double t1 = -1, t2 = -1;
            string profileText = this.FindResource("main.profileOnly").ToString();
            string snapText = this.FindResource("main.snap").ToString();
            string processText = this.FindResource("main.process").ToString();

            bLive = true;
            gbLoadProfileFromFile = false;
            gProfiles.Clear();

            // ColorPalette has no public constructor, so one is taken from a throwaway 8-bit
            // bitmap and filled with a gray ramp where entry i is (i, i, i).
            System.Drawing.Imaging.ColorPalette pal = new Bitmap(1, 1, PixelFormat.Format8bppIndexed).Palette;
            for (int i = 0; i < 256; i++) pal.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);

            PlotModel model = new PlotModel();
            LineSeries series = new LineSeries();
            model.Series.Add(series);
            LinearAxis xAxis = new LinearAxis();
            xAxis.Position = AxisPosition.Left;
            xAxis.Minimum = gMinVal;
            xAxis.Maximum = gMaxVal;
            xAxis.MinimumRange = gMinVal;
            xAxis.MaximumRange = gMaxVal;
            model.Axes.Add(xAxis);
            // Controls are touched only through the Dispatcher, so the plot model and the profile
            // and line counts are set later, asynchronously, on the UI thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                borderSetting.IsEnabled = false;
                borderCameraMode.IsEnabled = false;
                borderCameraLive.IsEnabled = false;
                plotCentroidProfile.Model = model;
                numberOfProfiles = Int32.Parse(this.txt3DNoProfile.Text);
                areaNumberOfLine = Int32.Parse(this.txtNoLines.Text);
                slGraph.Value = 0;
            }), null);

            try
            {
                socket.Connect(Common.CAMERA_IP, Common.OPERATION_PORT);
                Bitmap bitmap = null;
                // Each pass polls Available and restarts whenever a stage lacks data, so the
                // thread keeps looping until bytes arrive or bLive is cleared.
                while (bLive)
                {
                    // t1 == -1 means the timing header of the current frame has not been read yet.
                    if (t1 == -1)
                    {
                        if (socket.Available < 16)
                        {
                            continue;
                        }
                        socket.Receive(buffer, 16, SocketFlags.None);
                        t1 = BitConverter.ToDouble(buffer, 0);
                        t2 = BitConverter.ToDouble(buffer, 8);
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            lblSnapTime.Content = snapText + "   : " + t1.ToString("#0.00") + " ms";
                            lblProcessTime.Content = processText + ": " + t2.ToString("#0.00") + " ms";
                        }), System.Windows.Threading.DispatcherPriority.Render);
                    }

                    if (width == -1)
                    {
                        Common.RunLive status = runLiveWidthHeight(socket, ref width, ref height, buffer);
                        if (status == Common.RunLive.CONTINUE)
                        {
                            continue;
                        }
                    }

                    if (!isReceivedJob)
                    {
                        if (null != bitmap) bitmap.Dispose();
                        // Profile-only laser mode receives no pixel block, so an empty 8-bit
                        // bitmap of the reported size stands behind the rest of the frame.
                        if (gIsLaser && gProfileOnly) bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
                        else {
                            if (socket.Available < width * height)
                            {
                                continue;
                            }
                            socket.Receive(buffer, width * height, SocketFlags.None);
                            bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
                            // Bitmap.Palette returns a copy, so the gray ramp must be assigned
                            // back for it to take effect.
                            bitmap.Palette = pal;
                            this.loadBufferBitmap(ref buffer, width, height, ref bitmap);
                        }

                        gCount += 1;
                        isReceivedJob = true;
                    }


                    if (gIsLaser)
                    {
                        Common.RunLive status = runLiveProfiles(socket, width, buffer, series, numberOfProfiles, ref isDisplayContinuousFirst);
                        if (status == Common.RunLive.CONTINUE)
                        {
                            continue;
                        }
                        else if (status == Common.RunLive.FAIL)
                        {
                            break;
                        }
                        model.InvalidatePlot(true);
                    }

                    // bitmap24 is rebuilt on every pass that reaches here, including retries after
                    // the blob stage returns CONTINUE, which is why that path disposes it.
                    Bitmap bitmap24 = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                    Convert8to24Image(bitmap, bitmap24);


                    if (gIsBlob)
                    {
                        Common.RunLive status = runLiveBlobs(socket, ref count_blobs, bufBlobCount, bitmap, bitmap24);
                        if (status == Common.RunLive.CONTINUE)
                        {
                            bitmap24.Dispose();
                            continue;
                        }
                        else if (status == Common.RunLive.FAIL)
                        {
                            break;
                        }
                    }

                    if (gIsLaser && gProfileOnly)
                    {
                        using (Graphics graph = Graphics.FromImage(bitmap24))
                        {
                            StringFormat stringFormat = new StringFormat();
                            stringFormat.Alignment = StringAlignment.Center;
                            stringFormat.LineAlignment = StringAlignment.Center;
                            graph.Clear(System.Drawing.Color.White);
                            graph.DrawString(profileText, new System.Drawing.Font("Calibri", 46, System.Drawing.FontStyle.Bold), System.Drawing.Brushes.Black, bitmap24.Width / 2, bitmap24.Height / 4, stringFormat);
                        }
                    }

                    // Once a continuous 3D map has been shown, live frames are no longer pushed to
                    // the image control.
                    if (!isDisplayContinuousFirst)
                    {
                        using (var bmpStream = new MemoryStream())
                        {
                            bitmap24.Save(bmpStream, ImageFormat.Bmp);
                            bmpStream.Position = 0;

                            var bmpImage = new BitmapImage();
                            bmpImage.BeginInit();
                            bmpImage.StreamSource = bmpStream;
                            bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                            bmpImage.EndInit();
                            bmpImage.Freeze();

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (this.rbScroll.IsChecked.Value || this.rbZoom1.IsChecked.Value || gIsLaser) img.Stretch = System.Windows.Media.Stretch.None; else img.Stretch = System.Windows.Media.Stretch.Fill;
                                img.Source = bmpImage;
                            }), System.Windows.Threading.DispatcherPriority.Render);
                        }
                    }

                    // Auto stop if continuous FALSE (for camera snap button)
                    if ((!gAreaContinuous) && (gAreaLineImage))
                    {
                        // In single-snap line-image mode the frame becomes gBmp24 so it can be
                        // saved, and the loop ends after posting a stop request.
                        if (gBmp24 != null) gBmp24.Dispose();
                        gBmp24 = bitmap24;
                        this.Dispatcher.BeginInvoke((Action)(() => btnStop_Click(null, null)), null);
                        break;
                    }

                    // Send one-byte length message to resume receiving (if continuous TRUE)
                    byte[] bufSend = new byte[1];
                    bufSend[0] = 0;
                    socket.Send(bufSend, 1, SocketFlags.None);

                    // A displayed frame becomes gBmp24, disposing the previous one, so saving and
                    // the profile marker use it; frames that were not displayed are dropped.
                    if (!isDisplayContinuousFirst)
                    {
                        if (gBmp24 != null) gBmp24.Dispose();
                        gBmp24 = bitmap24;
                    }
                    else bitmap24.Dispose();

                    // Resetting the markers makes the next pass start again at the timing header.
                    width = height = -1;
                    count_blobs = -1;
                    t1 = -1;
                    isReceivedJob = false;
                }
                if (null != bitmap) bitmap.Dispose();
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR]: TaskCanceledException " + ex.ToString());
                // Any exception while bLive is still true, such as a failed connect or an
                // oversized frame, posts btnStop_Click so CMD_STOP is sent and the controls are
                // re-enabled.
                if (bLive) this.Dispatcher.BeginInvoke((Action)(() => btnStop_Click(null, null)), null);
            }

            Console.Out.WriteLine("[FENRALOR_INFO]: socket.Shutdown bLive = " + bLive + ";");
            // Shutdown is attempted only on a connected socket; Close runs in every case as the
            // thread's last step.
            if (socket.Connected) socket.Shutdown(SocketShutdown.Both);
            socket.Close();
        }
        #endregion Run live

        #endregion Main functions
    }
}
