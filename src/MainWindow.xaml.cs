/*
 * Hosts three pages in the MainNav frame and switches between them from menu buttons. The
 * constructor may turn on a simulation mode, then shows the main page and initialises it with the
 * area- or laser-camera settings file according to Common.isAreaCamera. Returning to the main page
 * re-runs that initialisation only when the camera type or the config page's language differs from
 * the snapshot kept in this window.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Resources;

namespace _01B_DemoWindows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        PageMain pageMain = new PageMain();
        PageConfig pageConfig = new PageConfig();
        PageAbout pageAbout = new PageAbout();
        /// <summary>
        /// Snapshot of the camera type and language at the last main-page init, compared on each
        /// return from other pages.
        /// </summary>
        bool currentCamera = Common.isAreaCamera;
        int currentLanguage = (int)Common.Language.ENGLISH;


        public MainWindow()
        {
            if (File.Exists("is_dravivia_simulation.txt"))
            {
                // The marker file's presence in the working directory enables simulation; the
                // folder is rebuilt so that, with the flag now true, the ternary adds no "/ftp"
                // suffix.
                Common.IS_DRAVIVIA_SIMULATION = true;
                Common.FTP_FOLDER = "ftp://" + Common.CAMERA_IP + (Common.IS_DRAVIVIA_SIMULATION ? "" : "/ftp");
            }

            InitializeComponent();

            MainNav.Content = pageMain;

            if (Common.isAreaCamera)
                pageMain.init(Common.SETTING_AREA_CAM_FILENAME);
            else
                pageMain.init(Common.SETTING_LASER_CAM_FILENAME);

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set Flag to false when Page closing to let Thread in PageMain stop loop
            pageMain.bLive = false;
        }

        #region MENU EVENTS

        private void btnGotoPageMain(object sender, RoutedEventArgs e)
        {
            MainNav.Content = pageMain;
            
            // If camera or language has changed -> reload param
            if (currentCamera != Common.isAreaCamera || currentLanguage != pageConfig.currentLanguage)
            {
                if (Common.isAreaCamera)
                    pageMain.init(Common.SETTING_AREA_CAM_FILENAME);
                else
                    pageMain.init(Common.SETTING_LASER_CAM_FILENAME);

                // Update the snapshot only after reloading, so the next return skips init unless
                // something changes again.
                currentCamera = Common.isAreaCamera;
                currentLanguage = pageConfig.currentLanguage;
            }
        }

        private void btnGotoConfigPage(object sender, RoutedEventArgs e)
        {
            // The config page is reachable only while live mode is off.
            if (pageMain.bLive)
                MessageBox.Show("You must stop live to go to the config page", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            else
                MainNav.Content = pageConfig;
        }

        private void btnGotoConfigAbout(object sender, RoutedEventArgs e)
        {
            MainNav.Content = pageAbout;
        }
        #endregion
    }
}
