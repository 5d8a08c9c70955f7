using Serilog;
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Datev.Sdd.Data.ClientPlugIn;

namespace RaldaLia
{
    public static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            StringBuilder path = new StringBuilder(260);
            WinAPI.SHGetSpecialFolderPath(IntPtr.Zero, path, (int)WinAPI.CSIDL.APPDATA, false);
            path.Append("\\Talrira\\DatevIntegration\\");
            string homePath = path.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(homePath));
            Log.Logger = new LoggerConfiguration()
                        .MinimumLevel
                        .Information()
                        .WriteTo.Console()
                        .WriteTo.File(homePath + "raldalialog.txt", Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 10 * 1024 * 1024, retainedFileCountLimit: 1)
                        .CreateLogger();
            Log.Information("----------------------");

            // BrataTor starts this program again when the mutex named after the user is missing,
            // so it is held for the life of the process.
            string userName = WindowsIdentity.GetCurrent().Name;
            userName = userName.Substring(userName.LastIndexOf('\\') + 1);
            using (Mutex mutex = new Mutex(false, (userName + "RaldaLia").ToUpper()))
            {
                // ContactsList reads the plug-in's Proxy.Instance.
                ClientPlugInStartup.Start();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new fmRaldaLia());
            }
            Log.CloseAndFlush();
        }
    }
}
