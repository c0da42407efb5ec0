/*
 * Loads and saves the camera configuration page: a two-line camera address file with a "default"
 * marker, the extended laser settings JSON, the flash light JSON, and the UI language. The
 * constructor calls init, which fills the controls, picks the default camera and updates
 * Common.CAMERA_IP, isAreaCamera and FTP_FOLDER. The settings field carries the loaded laser JSON
 * from init to btnSaveSetting_Click, which edits it and writes it back. The language choice swaps
 * the application's merged resource dictionaries and is kept across runs by the existence of a
 * marker file, which the constructor checks.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace _01B_DemoWindows
{
    /// <summary>
    /// Interaction logic for PageConfig.xaml
    /// </summary>
    public partial class PageConfig : Page
    {
        /// <summary>
        /// btnSaveSetting_Click changes this same object in place, so keys in the loaded file that
        /// this page does not edit are written back unchanged.
        /// </summary>
        JObject settings;
        public PageConfig()
        {
            InitializeComponent();

            // This has to run after InitializeComponent because init writes into the named
            // controls.
            init(Common.SETTING_FOLDER + Common.CAMERA_IP_FILENAME);
            // rbLanguage_Checked creates or deletes the marker file. Only whether it exists
            // matters.
            if (File.Exists(LANGUAGE_JP_FILENAME))
                rbLanguageJapanese.IsChecked = true;
            else
                rbLanguageEnglish.IsChecked = true;
        }

        public int currentLanguage = (int)Common.Language.ENGLISH;

        /// <summary>
        /// With isNew false, the existing object keeps its other keys and only these five are set
        /// to their defaults. init calls it that way when despecleKx alone is missing.
        /// </summary>
        void initJson(bool isNew)
        {
            if (isNew)
                settings = new JObject();

            settings["despecleKx"] = new JValue(1);
            settings["despecleKy"] = new JValue(1);
            settings["laserDyMin"] = new JValue(0);
            settings["laserDyMax"] = new JValue(0);
            settings["bgSubKy"] = new JValue(0);
        }

        /// <summary>
        /// A relative path, so it resolves against the working directory. The file content is never
        /// read.
        /// </summary>
        private const string LANGUAGE_JP_FILENAME = "japanese.language";

        public void init(string configFile)
        {
            try
            {
                // The default file marks the area line as default. The laser line ends in ", " so
                // it still has a second field after Split.
                if (!File.Exists(configFile))
                {
                    StreamWriter writer = File.CreateText(configFile);
                    writer.WriteLine("192.168.3.16,default");
                    writer.WriteLine("192.168.3.15, ");
                    writer.Dispose();
                }

                // Each line must be "address,marker". A file with fewer than two lines, or a line
                // without a comma, throws IndexOutOfRangeException, which the catch below reports.
                string[] lines = File.ReadAllLines(configFile);
                txtIPAreaCamera.Text = lines[0].Split(',')[0];
                txtIPLaserCamera.Text = lines[1].Split(',')[0];
                // The area line is tested first, so it wins if both lines say default. For
                // "a,default" and "b, ", CAMERA_IP becomes "a". If neither line matches, CAMERA_IP
                // and isAreaCamera keep their previous values.
                if ("default" == lines[0].Split(',')[1])
                {
                    Common.isAreaCamera = true;
                    rbAreaDefault.IsChecked = true;
                    Common.CAMERA_IP = txtIPAreaCamera.Text;
                }
                else if ("default" == lines[1].Split(',')[1])
                {
                    Common.isAreaCamera = false;
                    rbLaserDefault.IsChecked = true;
                    Common.CAMERA_IP = txtIPLaserCamera.Text;
                }
                // Rebuilt here because Common computed FTP_FOLDER from the address it had at
                // startup.
                Common.FTP_FOLDER = "ftp://" + Common.CAMERA_IP + (Common.IS_DRAVIVIA_SIMULATION ? "" : "/ftp");

                // A missing file gives a fresh object with defaults. The presence of despecleKx is
                // the only check that the file already has the page's keys.
                settings = Common.ReadSettings(Common.SETTING_EXTEND_LASER_CAM_FILENAME);
                if (settings == null)
                    initJson(true);
                else if (settings["despecleKx"] == null)
                    initJson(false);

                txtDespecleKx.Text = settings["despecleKx"].ToString();
                txtDespecleKy.Text = settings["despecleKy"].ToString();
                txtLaserDyMin.Text = settings["laserDyMin"].ToString();
                txtLaserDyMax.Text = settings["laserDyMax"].ToString();
                txtBgSubKy.Text = settings["bgSubKy"].ToString();

                JObject flashSettings = Common.ReadSettings(Common.SETTING_FLASH_SETTING_FILENAME);
                // A missing flash file selects "no light". Otherwise the keys are tested in this
                // order, and the first one equal to "1" picks the radio.
                if (flashSettings == null || flashSettings["NoIntegratedLight"].ToString() == "1")
                    rbNoLight.IsChecked = true;
                else if (flashSettings["VCNanoZLED"].ToString() == "1")
                    rbNanoLED.IsChecked = true;
                else if (flashSettings["VCProZLED"].ToString() == "1")
                    rbProLED.IsChecked = true;
            }
            catch (Exception ex)
            {
                // Every step in the try ends here, including the laser and flash loads, so the
                // steps after the one that failed leave their controls unfilled.
                Console.Out.WriteLine("[FENRALOR_ERROR] Can not read camera_ip.txt config: " + ex.ToString());
                MessageBox.Show(string.Format("Can not read camera_ip.txt config.\nYou need go to the \"Config\" tab on the menu then edit and click \"SAVE CONFIG\" button to create new camera_ip.txt file\nError code:\"{0}\"", ex.Message), "Load camera config", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Only one line gets the "default" marker. The other ends with a bare comma, so
        /// Split(',')[1] is an empty string and init can still read index 1.
        /// </summary>
        public void saveConfig(string configFile)
        {
            string areaLine = txtIPAreaCamera.Text + ",";
            string laserLine = txtIPLaserCamera.Text + ",";
            if (rbAreaDefault.IsChecked.Value)
                areaLine = txtIPAreaCamera.Text + ",default";
            else if (rbLaserDefault.IsChecked.Value)
                laserLine = txtIPLaserCamera.Text + ",default";

            StreamWriter writer = File.CreateText(configFile);
            writer.WriteLine(areaLine);
            writer.WriteLine(laserLine);
            writer.Dispose();
        }

        private void btnSaveIP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StreamWriter writer = File.CreateText(Common.SETTING_FOLDER + Common.CAMERA_IP_FILENAME);
                writer.WriteLine(txtIPAreaCamera.Text);
                writer.WriteLine(txtIPLaserCamera.Text);
                writer.Dispose();

                // The laser address is used whenever the area radio is unchecked, including when
                // neither radio is checked.
                if (rbAreaDefault.IsChecked.Value)
                    Common.CAMERA_IP = txtIPAreaCamera.Text;
                else
                    Common.CAMERA_IP = txtIPLaserCamera.Text;

                // Writes the same file again, this time with the marker that init reads at the
                // next start.
                saveConfig(Common.SETTING_FOLDER + Common.CAMERA_IP_FILENAME);
                Common.isAreaCamera = rbAreaDefault.IsChecked.Value;
                // Must follow the CAMERA_IP update above so the FTP path points at the newly
                // chosen camera.
                Common.FTP_FOLDER = "ftp://" + Common.CAMERA_IP + (Common.IS_DRAVIVIA_SIMULATION ? "" : "/ftp");
                MessageBox.Show("Save configuration successful", "Save config", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR] Can not save camera ip: " + ex.ToString());
                MessageBox.Show(string.Format("Can not save camera ip.\nError code:\"{0}\"", ex.Message), "Save Config", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// int.Parse throws on empty, non-numeric or out-of-range text, and then nothing is written
        /// to disk. Fields parsed before the failure are still changed in the in-memory object.
        /// </summary>
        private void btnSaveSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                settings["despecleKx"] = new JValue(int.Parse(txtDespecleKx.Text));
                settings["despecleKy"] = new JValue(int.Parse(txtDespecleKy.Text));
                settings["laserDyMin"] = new JValue(int.Parse(txtLaserDyMin.Text));
                settings["laserDyMax"] = new JValue(int.Parse(txtLaserDyMax.Text));
                settings["bgSubKy"] = new JValue(int.Parse(txtBgSubKy.Text));
                Common.WriteSettings(Common.SETTING_EXTEND_LASER_CAM_FILENAME, settings);
                MessageBox.Show("Save laser setting successful", "Save laser setting", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR] Can not save laser setting: " + ex.ToString());
                MessageBox.Show(string.Format("Can not save laser setting.\nError code:\"{0}\"", ex.Message), "Save laser setting", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Every key starts at 0 and the checked radio sets its own key to 1. The file therefore
        /// always holds the three keys that init reads.
        /// </summary>
        private void btnSaveSettingFlash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject flashSettings = new JObject();
                flashSettings["NoIntegratedLight"] = new JValue(0);
                flashSettings["VCNanoZLED"] = new JValue(0);
                flashSettings["VCProZLED"] = new JValue(0);
                if (rbNoLight.IsChecked.Value)
                    flashSettings["NoIntegratedLight"] = new JValue(1);
                if (rbNanoLED.IsChecked.Value)
                    flashSettings["VCNanoZLED"] = new JValue(1);
                if (rbProLED.IsChecked.Value)
                    flashSettings["VCProZLED"] = new JValue(1);
                Common.WriteSettings(Common.SETTING_FLASH_SETTING_FILENAME, flashSettings);
                MessageBox.Show("Save flash setting successful", "Save flash setting", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("[FENRALOR_ERROR] Can not save flash setting: " + ex.ToString());
                MessageBox.Show(string.Format("Can not save flash setting.\nError code:\"{0}\"", ex.Message), "Save flash setting", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The handler ignores its arguments, so passing nulls is enough to trigger the same save
        /// as the button.
        /// </summary>
        private void txtSetting_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                btnSaveSetting_Click(null, null);
        }

        /// <summary>
        /// Rejects any typed text that contains a non-digit. For example "7" passes, but "-" or "a"
        /// is blocked, so only non-negative integers can be typed.
        /// </summary>
        private void textBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
        }

        private void input_Changed(object sender, RoutedEventArgs e)
        {
            // Sets the shared static flag on PageMain.
            PageMain.gIsChangeInput = true;
        }

        /// <summary>
        /// The null check lets the handler return if it fires before the other radio's field is
        /// assigned. It clears the other radio so that only one camera is marked default.
        /// </summary>
        private void rbAreaDefault_Checked(object sender, RoutedEventArgs e)
        {
            if (rbLaserDefault == null)
                return;
            rbLaserDefault.IsChecked = false;
        }

        private void rbLaserDefault_Checked(object sender, RoutedEventArgs e)
        {
            if (rbAreaDefault == null)
                return;
            rbAreaDefault.IsChecked = false;
        }

        /// <summary>
        /// Replaces every merged dictionary, adding the language dictionary first and the style
        /// dictionary last. For duplicate keys the later dictionary takes precedence, so style
        /// resources override language ones.
        /// </summary>
        private void rbLanguage_Checked(object sender, RoutedEventArgs e)
        {
            if (rbLanguageEnglish == null)
                return;

            ResourceDictionary styleDictionary = new ResourceDictionary();
            styleDictionary.Source = new Uri("FenralorStyle.xaml", UriKind.Relative);
            ResourceDictionary languageDictionary = new ResourceDictionary();
            if (rbLanguageEnglish.IsChecked.Value)
                languageDictionary.Source = new Uri("Language.en.xaml", UriKind.Relative);
            else if (rbLanguageJapanese.IsChecked.Value)
                languageDictionary.Source = new Uri("Language.jp.xaml", UriKind.Relative);

            Application.Current.Resources.MergedDictionaries.Clear();
            Application.Current.Resources.MergedDictionaries.Add(languageDictionary);
            Application.Current.Resources.MergedDictionaries.Add(styleDictionary);

            if (rbLanguageEnglish.IsChecked.Value)
            {
                currentLanguage = (int)Common.Language.ENGLISH;
                if (File.Exists(LANGUAGE_JP_FILENAME))
                    File.Delete(LANGUAGE_JP_FILENAME);
            }
            else
            {
                currentLanguage = (int)Common.Language.JAPANESE;
                // File.Create returns an open stream, which is disposed at once so the empty
                // marker file is not left locked.
                File.Create(LANGUAGE_JP_FILENAME).Dispose();
            }
        }
    }
}
