// Stand-in for the smart camera, a device that is not rebuilt here. It serves on 127.0.0.1 what
// src/PageMain.xaml.cs expects of the camera: one-byte commands on port 3678, the settings file by
// FTP on port 21 and frames on port 3679, drawn from a scene of its own that moves from frame to
// frame. Point the program at it with the camera address 127.0.0.1 (Config page, SAVE CONFIG).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Camera
{
    /// <summary>
    /// Main starts the FTP server, then serves images on a background task and commands on the main
    /// thread. The two sides share only the volatile live flag and settings: command 2 sets live, 0
    /// and 4 clear it, and 3 loads the uploaded JSON over built-in defaults. An image connection
    /// opened while live is false closes at once; otherwise one frame goes out for each byte the
    /// client sends back. A frame is two double timings, short width and height, the pixels unless
    /// laser profileOnly is 1, laser floats per column, and in areaCameraLive 3 a blob count with
    /// four ints per blob.
    /// </summary>
    class Program
    {
        // The values of the program's Common: PcCommand, CameraStatus, ResponseStatus and the FTP login.
        const byte CMD_STOP = 0, CMD_REQUEST_STATUS = 1, CMD_LIVE = 2, CMD_MOVE_SETTING_FILE = 3, CMD_STOP_CAMERA = 4;
        const byte STATUS_READY = 100, STATUS_LIVE = 200;
        const byte CMD_SUCCESS = 0, CMD_FAIL = 1;
        const string FTP_USERNAME = "user";
        const string FTP_PASSWORD = "user";
        const string SETTING_FILENAME = "current_snap_param.json";

        static readonly string ftpRoot = Path.Combine(AppContext.BaseDirectory, "ftp_root");
        static volatile bool live = false;
        static volatile Settings settings = new Settings(new JObject());

        static void Main()
        {
            // The program uploads to ftp://<camera>/ftp/, or to the FTP root in simulation.
            Directory.CreateDirectory(Path.Combine(ftpRoot, "ftp"));

            var services = new ServiceCollection();
            services.Configure<DotNetFileSystemOptions>(opt => opt.RootPath = ftpRoot);
            services.AddFtpServer(builder => builder.UseDotNetFileSystem());
            services.AddSingleton<IMembershipProvider, CameraMembershipProvider>();
            services.Configure<FtpServerOptions>(opt => opt.ServerAddress = "127.0.0.1");
            using (var serviceProvider = services.BuildServiceProvider())
            {
                serviceProvider.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).Wait();

                var commands = new TcpListener(IPAddress.Loopback, 3678);
                var images = new TcpListener(IPAddress.Loopback, 3679);
                commands.Start();
                images.Start();
                Task.Run(() => Serve(images, SendFrames));
                Console.WriteLine("Camera stand-in on 127.0.0.1: commands 3678, images 3679, FTP 21 in " + ftpRoot);
                Serve(commands, AnswerCommand);
            }
        }

        static void Serve(TcpListener listener, Action<NetworkStream> handle)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() =>
                {
                    using (client)
                    using (NetworkStream stream = client.GetStream())
                    {
                        try { handle(stream); }
                        catch (IOException) { }
                    }
                });
            }
        }

        static void AnswerCommand(NetworkStream stream)
        {
            int command = stream.ReadByte();
            if (command < 0) return;
            byte answer = CMD_SUCCESS;
            switch (command)
            {
                case CMD_REQUEST_STATUS: answer = live ? STATUS_LIVE : STATUS_READY; break;
                case CMD_LIVE: live = true; break;
                case CMD_STOP:
                case CMD_STOP_CAMERA: live = false; break;
                case CMD_MOVE_SETTING_FILE: answer = MoveSettingFile() ? CMD_SUCCESS : CMD_FAIL; break;
                default: answer = CMD_FAIL; break;
            }
            Console.WriteLine("Command " + command + " -> " + answer);
            stream.WriteByte(answer);
        }

        /// <summary>
        /// Takes the uploaded settings file into use, false when it is missing or does not parse.
        /// </summary>
        static bool MoveSettingFile()
        {
            foreach (string file in new[] { Path.Combine(ftpRoot, "ftp", SETTING_FILENAME), Path.Combine(ftpRoot, SETTING_FILENAME) })
            {
                if (!File.Exists(file)) continue;
                try
                {
                    settings = new Settings(JObject.Parse(File.ReadAllText(file)));
                    File.Delete(file);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Can not take " + file + " into use: " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one frame, waits for the program's one byte, and goes on while image mode lasts.
        /// </summary>
        static void SendFrames(NetworkStream stream)
        {
            for (int frame = 0; live; frame++)
            {
                byte[] data = MakeFrame(settings, frame);
                stream.Write(data, 0, data.Length);
                if (stream.ReadByte() < 0) break;
            }
        }

        static byte[] MakeFrame(Settings s, int frame)
        {
            bool laser = s.areaCameraMode == 2 || s.areaCameraMode == 3;
            int width = s.roiWidth;
            int height = s.areaCameraLive == 4 ? s.areaNoLines : s.roiHeight;

            Stopwatch watch = Stopwatch.StartNew();
            byte[] image = new byte[width * height];
            float[] profile = laser ? DrawLaser(image, width, height, frame) : null;
            if (!laser) DrawScene(image, width, height, frame);
            double snapMs = watch.Elapsed.TotalMilliseconds;

            watch.Restart();
            if (s.areaCameraLive == 2)
                for (int i = 0; i < image.Length; i++) image[i] = (byte)(image[i] >= s.threshold ? 255 : 0);
            List<int[]> blobs = s.areaCameraLive == 3 ? FindBlobs(image, width, height, s.threshold) : null;
            double processMs = watch.Elapsed.TotalMilliseconds;

            var memory = new MemoryStream();
            var writer = new BinaryWriter(memory);
            writer.Write(snapMs);
            writer.Write(processMs);
            writer.Write((short)width);
            writer.Write((short)height);
            if (!(laser && s.profileOnly == 1)) writer.Write(image);
            if (laser) foreach (float value in profile) writer.Write(value);
            if (blobs != null)
            {
                writer.Write(blobs.Count);
                foreach (int[] blob in blobs) foreach (int value in blob) writer.Write(value);
            }
            writer.Flush();
            return memory.ToArray();
        }

        /// <summary>
        /// A dark gradient with three bright discs that move with the frame number.
        /// </summary>
        static void DrawScene(byte[] image, int width, int height, int frame)
        {
            int radius = Math.Max(1, Math.Min(width, height) / 10);
            var centres = new List<int[]>();
            for (int k = 0; k < 3; k++)
                centres.Add(new[] { (width / 6 + k * width / 3 + frame * 16) % Math.Max(1, width), (int)(height / 2 + height / 4 * Math.Sin(frame * 0.2 + k * 2)) });

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    byte value = (byte)((x + y + frame * 8) % 64);
                    foreach (int[] c in centres)
                        if ((x - c[0]) * (x - c[0]) + (y - c[1]) * (y - c[1]) <= radius * radius) value = 220;
                    image[y * width + x] = value;
                }
        }

        /// <summary>
        /// A bright laser line across a dark image; each column's profile value is the line's row in
        /// that column, scaled into 0 to 1000.
        /// </summary>
        static float[] DrawLaser(byte[] image, int width, int height, int frame)
        {
            float[] profile = new float[width];
            for (int i = 0; i < image.Length; i++) image[i] = 10;
            for (int x = 0; x < width; x++)
            {
                int row = (int)(height / 2 + height / 4 * Math.Sin(4 * Math.PI * x / width + frame * 0.3));
                row = Math.Min(Math.Max(row, 0), height - 1);
                for (int y = Math.Max(row - 1, 0); y <= Math.Min(row + 1, height - 1); y++) image[y * width + x] = 255;
                profile[x] = height > 1 ? row * 1000f / (height - 1) : 0;
            }
            return profile;
        }

        /// <summary>
        /// The bounding boxes (left, top, width, height) of the 4-connected regions at or above the
        /// threshold.
        /// </summary>
        static List<int[]> FindBlobs(byte[] image, int width, int height, int threshold)
        {
            var blobs = new List<int[]>();
            bool[] seen = new bool[image.Length];
            var stack = new Stack<int>();
            for (int start = 0; start < image.Length; start++)
            {
                if (seen[start] || image[start] < threshold) continue;
                int left = width, top = height, right = -1, bottom = -1;
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int p = stack.Pop(), x = p % width, y = p / width;
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    foreach (int q in new[] { x > 0 ? p - 1 : -1, x < width - 1 ? p + 1 : -1, y > 0 ? p - width : -1, y < height - 1 ? p + width : -1 })
                        if (q >= 0 && !seen[q] && image[q] >= threshold) { seen[q] = true; stack.Push(q); }
                }
                blobs.Add(new[] { left, top, right - left + 1, bottom - top + 1 });
            }
            return blobs;
        }

        /// <summary>
        /// The settings in use; what the program sends overrides PageMain's defaults.
        /// </summary>
        class Settings
        {
            public readonly int roiWidth, roiHeight, threshold, areaCameraMode, areaCameraLive, profileOnly, areaNoLines;

            public Settings(JObject uploaded)
            {
                var json = new JObject { ["roiWidth"] = 2048, ["roiHeight"] = 1536, ["threshold"] = 100, ["areaCameraMode"] = 1, ["areaCameraLive"] = 1, ["profileOnly"] = 0, ["areaNoLines"] = 1024 };
                json.Merge(uploaded);
                roiWidth = (int)json["roiWidth"];
                roiHeight = (int)json["roiHeight"];
                threshold = (int)json["threshold"];
                areaCameraMode = (int)json["areaCameraMode"];
                areaCameraLive = (int)json["areaCameraLive"];
                profileOnly = (int)json["profileOnly"];
                areaNoLines = (int)json["areaNoLines"];
            }
        }

        class CameraMembershipProvider : IMembershipProvider
        {
            public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
            {
                if (username != FTP_USERNAME || password != FTP_PASSWORD)
                    return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
                var identity = new ClaimsIdentity("camera");
                identity.AddClaim(new Claim(ClaimTypes.Name, username));
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
            }
        }
    }
}
