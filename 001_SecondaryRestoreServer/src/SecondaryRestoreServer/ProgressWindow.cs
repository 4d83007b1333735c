/*
 * Extracts embedded program files into a fixed temporary folder, installs the bundled runtime
 * redistributable, runs the extracted server program and waits for it and any running VVServer
 * processes to end, then deletes the extracted binaries. The window only shows progress. The
 * constructor builds a worker thread, OnLoad starts it, and DoInstall runs every step on that
 * thread, reaching the label and bar through Invoke. A timestamped log file in the same folder
 * records each step and any exception message. The done_ flag links the two threads, holding off a
 * user close until the worker has finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using SecondaryRestoreServer.Properties;

namespace SecondaryRestoreServer
{
    public partial class ProgressWindow : Form
    {
        /// <summary>
        /// Worker that runs DoInstall; created in the constructor and started once in OnLoad.
        /// </summary>
        private Thread thread_;
        /// <summary>
        /// Open only inside DoInstall's using block; AddToLog writes nothing while it is null.
        /// </summary>
        private StreamWriter log_;
        /// <summary>
        /// Set by the worker just before it closes the window, and read by OnFormClosing on the UI
        /// thread.
        /// </summary>
        private bool done_;

        public ProgressWindow()
        {
            InitializeComponent();
            progressBar1.Value = 0;
            progressBar1.Minimum = 0;
            // Thirteen steps: eleven files are always written, VaultDB.cfg is either written or
            // skipped with a matching increment, and one step follows the redistributable install,
            // so the bar ends full on success.
            progressBar1.Maximum = 13;
            // The install runs on this worker thread, so every control update in DoInstall and
            // below goes through Invoke to reach the UI thread. OnLoad starts it once the window
            // handle exists, which Invoke needs.
            thread_ = new Thread(new ThreadStart(this.DoInstall));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            thread_.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user's close is refused until the worker closes the window itself, since its
            // Invoke calls need the window until then.
            e.Cancel = e.CloseReason == CloseReason.UserClosing && !done_;
            base.OnFormClosing(e);
        }

        private void DoInstall()
        {
            string path;
            try
            {
                path = CreateTempPath();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create temporary folder.  " + ex.Message + " Setup will now exit.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                done_ = true;
                // done_ is set first so OnFormClosing lets this close through; Close runs on the
                // UI thread by way of Invoke.
                this.Invoke(new MethodInvoker(Close));
                return;
            }
            // The path ends in a separator, so the log lands inside the folder; AppendText keeps
            // lines from earlier runs, and the dashed line below marks where each run starts.
            using (log_ = File.AppendText(path + "RestoreServerInstall.log"))
            {
                AddToLog("-------------------------------------------");
                try
                {
                    ExtractFiles(ref progressBar1, path);
                    InstallVCRedist(path);
                    // The window is hidden while the server program runs and shown again for the
                    // wait and cleanup.
                    this.Invoke(new MethodInvoker(Hide));
                    LaunchSecondaryRestoreServer(path);
                    this.Invoke(new MethodInvoker(Show));
                    // Runs after the server program has closed and before cleanup deletes
                    // VVServer.exe.
                    WaitForVVServer(path);
                    CleanupTempFiles(path);
                }
                catch (Exception ex)
                {
                    // A failing step skips every later one, cleanup included, and its message goes
                    // to both the log and a message box before the window closes.
                    AddToLog(ex.Message);
                    MessageBox.Show(ex.Message, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            done_ = true;
            this.Invoke(new MethodInvoker(Close));
        }

        private string CreateTempPath()
        {
            string path = Path.GetTempPath();
            // The trailing separator lets callers build file names by plain concatenation.
            path = Path.Combine(path, "SecondaryRestoreServer") + Path.DirectorySeparatorChar;
            // CreateDirectory does nothing if the folder already exists, so repeated runs reuse
            // it.
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        private void ExtractFiles(ref ProgressBar progressBar, string path)
        {
            AddToLog("Extracting files");
            WriteBytesToFile(path + "VVServer.exe", Properties.Resources.VVServer);
            WriteBytesToFile(path + "SecondaryRestoreSrv.chm", Properties.Resources.SecondaryRestoreSrvHelp);
            WriteBytesToFile(path + "SecondaryRestoreSrv.exe", Properties.Resources.SecondaryRestoreSrv);
            WriteBytesToFile(path + "Shared.dll", Properties.Resources.Shared);
            WriteBytesToFile(path + "SharedMemDBLib.dll", Properties.Resources.SharedMemDBLib);
            WriteBytesToFile(path + "UNCStorage.dll", Properties.Resources.UNCStorage);
            WriteBytesToFile(path + "Pool.dll", Properties.Resources.Pool);
            WriteBytesToFile(path + "PoolV5.dll", Properties.Resources.PoolV5);
            WriteBytesToFile(path + "PoolManagement.dll", Properties.Resources.PoolManagement);
            WriteBytesToFile(path + "boost_thread-vc90-mt-1_43.dll", Properties.Resources.boost_thread_vc90_mt_1_43);
            WriteBytesToFile(path + "vcredist_x86.exe", Properties.Resources.vcredist_x86);
            // An existing VaultDB.cfg is kept across runs rather than overwritten, and
            // CleanupTempFiles does not delete it.
            if (!System.IO.File.Exists(path + "VaultDB.cfg"))
            {
                WriteBytesToFile(path + "VaultDB.cfg", Properties.Resources.VaultDB);
            }
            else
            {
                // Keeps the step count at thirteen when the file is skipped.
                IncrementProgress();
            }
        }

        private void WriteBytesToFile(string filename, byte[] bytes)
        {
            AddToLog("Extracting " + filename);
            // File.Create truncates any file of the same name left by an earlier run.
            using (BinaryWriter writer = new BinaryWriter(File.Create(filename)))
            {
                writer.Write(bytes);
            }
            IncrementProgress();
        }

        private void InstallVCRedist(string path)
        {
            SetTextCallback setLabelText = new SetTextCallback(SetLabelText);
            this.Invoke(setLabelText, new object[] { "Installing Visual C++ Redistributable..." });
            AddToLog("Installing Visual C++ Redistributable");
            ProcessStartInfo info = new ProcessStartInfo();
            info.CreateNoWindow = true;
            info.FileName = path + "vcredist_x86.exe";
            info.Arguments = "/q:a /c:\"msiexec /i vcredist.msi /qn\"";
            Process installer = Process.Start(info);
            // Blocks the worker, not the UI thread, until the installer exits; its exit code is
            // not checked.
            installer.WaitForExit();
            IncrementProgress();
        }

        private void LaunchSecondaryRestoreServer(string path)
        {
            SetTextCallback setLabelText = new SetTextCallback(SetLabelText);
            this.Invoke(setLabelText, new object[] { "Launching Secondary Restore Server..." });
            AddToLog("Launching SecondaryRestoreSrv.exe");
            Process srs = new Process();
            srs.StartInfo.FileName = path + "SecondaryRestoreSrv.exe";
            // Runs with the temp folder as its working directory, where VaultDB.cfg and the other
            // extracted files sit.
            srs.StartInfo.WorkingDirectory = path;
            srs.Start();
            srs.WaitForExit();
            AddToLog("SecondaryRestoreSrv.exe has closed");
        }

        private void WaitForVVServer(string path)
        {
            // Only processes running at this moment are collected; any started later are not
            // waited for.
            System.Diagnostics.Process[] procs = Process.GetProcessesByName("VVServer");
            if (procs.Length > 0)
            {
                SetTextCallback setLabelText = new SetTextCallback(SetLabelText);
                this.Invoke(setLabelText, new object[] { "Waiting for all instances of VVServer.exe to exit..." });
                AddToLog("Waiting for all instances of VVServer.exe to exit");
                foreach (Process proc in procs)
                {
                    // Mono's WaitForExit returns at once for a process that this one did not
                    // start, so the exit is polled.
                    while (!proc.HasExited)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private void CleanupTempFiles(string path)
        {
            SetTextCallback setLabelText = new SetTextCallback(SetLabelText);
            this.Invoke(setLabelText, new object[] { "Cleaning up temporary files..." });
            AddToLog("Cleaning up temporary files");
            // VaultDB.cfg and the log file stay in the folder after cleanup.
            File.Delete(path + "VVServer.exe");
            File.Delete(path + "SecondaryRestoreSrv.chm");
            File.Delete(path + "SecondaryRestoreSrv.exe");
            File.Delete(path + "Shared.dll");
            File.Delete(path + "boost_thread-vc90-mt-1_43.dll");
            File.Delete(path + "SharedMemDBLib.dll");
            File.Delete(path + "UNCStorage.dll");
            File.Delete(path + "Pool.dll");
            File.Delete(path + "PoolV5.dll");
            File.Delete(path + "PoolManagement.dll");
            File.Delete(path + "vcredist_x86.exe");
        }

        // This delegate enables thread-safe calls for setting
        // the form's status label text property.
        delegate void SetTextCallback(string text);
        private void SetLabelText(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.label1.InvokeRequired)
            {
                // From the worker thread the call is sent to the UI thread, where InvokeRequired
                // is false and the else branch sets the text.
                SetTextCallback d = new SetTextCallback(SetLabelText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.label1.Text = text;
            }
        }

        private void IncrementProgress()
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.progressBar1.InvokeRequired)
            {
                // Invoke blocks the worker until the UI thread has stepped the bar, so increments
                // happen in order.
                this.Invoke(new MethodInvoker(this.IncrementProgress));
            }
            else
            {
                this.progressBar1.Increment(1);
            }
        }

        private void AddToLog(string line)
        {
            // Lines are dropped until DoInstall has opened the log.
            if (log_ == null)
            {
                return;
            }
            DateTime now = System.DateTime.Now;
            // Each line is prefixed with the local short date and time in the current culture's
            // format, then two spaces.
            log_.Write(now.ToShortDateString() + " " + now.ToShortTimeString() + "  ");
            log_.WriteLine(line);
        }
    }
}
