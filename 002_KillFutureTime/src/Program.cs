/*
 * Starts the application. Main first registers a resolver that loads referenced assemblies from
 * embedded "lib" resources. Main2 then configures log4net and runs MainWindow. If no .config file
 * sits beside the executable, the embedded app.config configures logging and is copied there.
 */
using log4net;
using log4net.Config;
using System;
using System.Windows.Forms;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace KillFutureTime
{
    static class Program
    {
        static ILog log;

        [DllImport("kernel32", SetLastError = true)]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        private static void ConfigureLogger()
        {
            // Sets a StartTime value formatted "HH_mm_ss", which the log4net configuration can
            // read.
            log4net.GlobalContext.Properties["StartTime"] = DateTime.Now.ToString("HH_mm_ss");

            string config = Application.ExecutablePath + ".config";
            if (!File.Exists(config))
            {
                // Copy logger config file out into the app root.
                var assembly = Assembly.GetExecutingAssembly();
                assembly.GetManifestResourceNames();
                var name = assembly.GetName().Name + ".app.config";

                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    // Configure reads the stream to its end, so the stream must be rewound before
                    // it is copied.
                    XmlConfigurator.Configure(stream);

                    // Save the EXE config beside exe
                    stream.Position = 0;
                    try
                    {
                        // CreateNew fails if the file already exists. The empty catch swallows
                        // that and any other write failure, so startup continues with logging
                        // already configured.
                        using (var outstream = new FileStream(config, FileMode.CreateNew, FileAccess.Write))
                        {
                            var ba = new byte[stream.Length];
                            stream.Read(ba, 0, ba.Length);
                            outstream.Write(ba, 0, ba.Length);
                        }
                    }
                    catch { }

                }
            }

            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            log.InfoFormat("**  KillFutureTimes Version: {0}  **\n", Application.ProductVersion);
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] argss)
        {
            // Registered before Main2 runs, because Main2's references to log4net and MainWindow
            // are resolved only when that method is first compiled.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                // Trims the requested name at its first comma, e.g. "log4net, Version=..." gives
                // "<assembly>.lib.log4net.dll". A name without a comma would make IndexOf return
                // -1 and Substring throw.
                string resourceName = thisAssembly.GetName().Name + ".lib." + args.Name.Substring(0, args.Name.IndexOf(',')) + ".dll";
                Stream stream = thisAssembly.GetManifestResourceStream(resourceName);
                Assembly ass = null;
                if (stream != null)
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, (int)stream.Length);
                    ass = Assembly.Load(data);
                }
                // Returns null when no such resource exists, and the runtime then reports the
                // assembly as not found.
                return ass;
            };
            Main2();
        }

        [STAThread]
        static void Main2()
        {
            ConfigureLogger();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new MainWindow());
        }
    }
}
