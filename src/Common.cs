/*
 * Holds process-wide static state shared by the pages: the current camera address and the FTP
 * location built from it, port numbers, folder and file names, and enums for commands, statuses,
 * triggers and modes. CAMERA_IP, isAreaCamera and FTP_FOLDER are mutable, so the config page
 * overwrites them at runtime. ReadSettings and WriteSettings put SETTING_FOLDER in front of a bare
 * file name, so callers pass only names such as SETTING_FLASH_SETTING_FILENAME. showResponseStatus
 * turns a response code into a message box.
 */
using System.Windows;
using System.IO;
using Newtonsoft.Json.Linq;

namespace _01B_DemoWindows
{
    class Common
    {
        public static bool IS_DRAVIVIA_SIMULATION = false;

        //Param and filename
        public static string CAMERA_IP = "192.168.3.15";
        /// <summary>
        /// Starts as true and is replaced by the config page from the default marker in the camera
        /// address file.
        /// </summary>
        public static bool isAreaCamera = true;
        /// <summary>
        /// Static initializers run in textual order, so this uses the simulation flag and address
        /// declared above. It is computed once, and assigning CAMERA_IP later does not update it,
        /// so any code that changes the camera must rebuild this string the same way.
        /// </summary>
        public static string FTP_FOLDER = "ftp://" + CAMERA_IP + (IS_DRAVIVIA_SIMULATION ? "" : "/ftp");
        public const int COMMAND_PORT = 3678;
        public const int OPERATION_PORT = 3679;
        /// <summary>
        /// The trailing slash is required because file names are appended to this folder directly.
        /// The path is relative to the working directory.
        /// </summary>
        public const string SETTING_FOLDER = "setting/";
        public const string IMAGE_FOLDER = "save_image/";
        public const string PROFILE_FOLDER = "save_profile/";
        public const string SETTING_FILENAME = "current_snap_param.json";
        public const string CAMERA_IP_FILENAME = "camera_ip.txt";
        public const string SETTING_AREA_CAM_FILENAME = "area_snap_param.json";
        public const string SETTING_LASER_CAM_FILENAME = "laser_param.json";
        public const string SETTING_EXTEND_LASER_CAM_FILENAME = "extend_laser_param.json";
        public const string SETTING_FLASH_SETTING_FILENAME = "flash_param_area_camera.json";
        public const string SETTING_MAXVALUE_FILENAME = "interface.json";
        public const string FTP_USERNAME = "user";
        public const string FTP_PASSWORD = "user";
        public enum PcCommand
        {
            CMD_STOP,
            CMD_REQUEST_STATUS,
            CMD_LIVE,
            CMD_MOVE_SETTING_FILE,
            CMD_STOP_CAMERA,
        }
        public enum CameraStatus
        {
            STATUS_READY = 100,
            STATUS_LIVE = 200,
        }

        /// <summary>
        /// Implicit values 0 and 1 are compared as ints in showResponseStatus, so reordering these
        /// members changes how codes are shown.
        /// </summary>
        public enum ResponseStatus
        {
            CMD_SUCCESS,
            CMD_FAIL
        }
        public enum TriggerConfig
        {
            TRGCFG_IMMEDIATE_START = 0,
            TRGCFG_PLC_IN_START = 1,
        }

        public enum TriggerSource
        {
            TRGSRC_UNSET = 0,
            TRGSRC_IMM = 1,
            TRGSRC_EXT = 2
        }
        public enum TriggerMode
        {
            TRGMODE_UNSET = 0,
            TRGMODE_EDGE = 1,
            TRGMODE_LEVEL = 2
        }

        public enum RunLive
        {
            FAIL = -1,
            CONTINUE = 0,
            SUCCESS = 1,
        }

        public enum SettingCameraLive
        {
            RAW_IMAGE = 1,
            BINARY_IMAGE = 2,
            BLOB_IMAGE = 3,
            LINE_IMAGE = 4
        }

        public enum SettingCameraMode
        {
            AREA_CAMERA = 1,
            LASER_CAMERA_LIVE = 2,
            LASER_CAMERA_IMAGE = 3
        }
        
        public enum Language
        {
            ENGLISH,
            JAPANESE,
        }

        /// <summary>
        /// Returns null when the file is missing, so callers must check for null. A malformed file
        /// makes JObject.Parse throw to the caller.
        /// </summary>
        public static JObject ReadSettings(string jsonFileName)
        {
            jsonFileName = SETTING_FOLDER + jsonFileName;

            if (!File.Exists(jsonFileName))
                return null;

            return JObject.Parse(File.ReadAllText(jsonFileName));
        }

        /// <summary>
        /// File.CreateText creates the file or truncates an existing one, and throws if the setting
        /// folder does not exist.
        /// </summary>
        public static void WriteSettings(string jsonFileName, JObject settings)
        {
            jsonFileName = SETTING_FOLDER + jsonFileName;
            StreamWriter stream = File.CreateText(jsonFileName);
            stream.Write(settings.ToString());
            stream.Close();
        }


        /// <summary>
        /// Any code other than the two ResponseStatus values, for example 5, shows "Failed".
        /// </summary>
        public static void showResponseStatus(int status)
        {
            switch (status)
            {
                case (int)ResponseStatus.CMD_SUCCESS:
                    MessageBox.Show("Response CMD_SUCCESS", "Response status", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case (int)ResponseStatus.CMD_FAIL:
                    MessageBox.Show("Response CMD_FAIL", "Response status", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                default:
                    MessageBox.Show("Failed", "Response status", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }
    }
}
