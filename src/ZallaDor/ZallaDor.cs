/*
 * Runs a borderless installer window that, once shown, downloads a release manifest and a version
 * string and fetches every archive the manifest lists into a download folder. It then extracts the
 * archives into a new, randomly named folder under the root directory and checks each extracted
 * file by SHA-1. After that it replaces the shortcuts, records the install in a serialized state
 * file and in the per-user uninstall registry entry, and starts the installed program. All of this
 * work runs on a background thread started by beginInstall, and every control change goes through
 * helpers that marshal to the UI thread with Invoke. The shared flags _ftprunning, _ftpdone,
 * _iscancelled and _error link that thread, the Cancel button and FTPDone, which puts up the retry
 * prompt after a failure. Run parameters can send the worker to a file-system uninstall or to a
 * rollback instead of an install.
 */
using ZallaDor.Base;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace ZallaDor
{
    public partial class ZallaDor : Form
    {
        // The environment variables ZALLADOR_CORE_CLOUD and ZALLADOR_EDGE_CLOUD point the downloads at another server.
        private static string _coreclouddomain = Environment.GetEnvironmentVariable("ZALLADOR_CORE_CLOUD") ?? "https://storage1.example/";
        /// <summary>
        /// The URLs built just below use this domain unless the "-c" switch replaces them with the
        /// core domain.
        /// </summary>
        private static string _edgeclouddomain = Environment.GetEnvironmentVariable("ZALLADOR_EDGE_CLOUD") ?? "https://edge-cache.example/";

        /// <summary>
        /// Every download call sends these credentials; the public setters further down can replace
        /// them.
        /// </summary>
        private string _ftpuser = "<FTP_USER>";
        private string _ftppassword = "<FTP_PASSWORD>";
        private string _ftppath = "ftp://ftp.example/setup.exe";

        /// <summary>
        /// These are the URLs of the manifest, of the release-version file, and the base URL that
        /// each archive path is appended to. They are built from the edge domain here, and the
        /// constructor rebuilds all three from the core domain when "-c" is given.
        /// </summary>
        private string _ftpproto = _edgeclouddomain + "releases/tempfile.bin";
        private string _ftprelbin = _edgeclouddomain + "releases/spqr.bin";
        private string _mimeRioCDN = _edgeclouddomain + "releases/";

        /// <summary>
        /// beginInstall sets this to the temp folder plus setup.exe, and runSetup checks that the
        /// file exists before launching it.
        /// </summary>
        private string _setupPath = "";

        /// <summary>
        /// This is true while a worker runs. beginInstall uses it to refuse a second start, the
        /// Cancel handler uses it to choose between waiting and closing, and DownloadFile's read
        /// loop stops as soon as it turns false.
        /// </summary>
        private bool _ftprunning = false;
        /// <summary>
        /// FTPDone and rollBack set this when the worker finishes, which ends the Cancel handler's
        /// wait loop early.
        /// </summary>
        private bool _ftpdone = false;
        /// <summary>
        /// The Cancel button sets this, and NewInstall checks it between stages. Only FTPDone and
        /// the start of NewInstall clear it again.
        /// </summary>
        private bool _iscancelled = false;
        /// <summary>
        /// setupRunningThread polls this flag. setupExited clears it, as does the five-minute
        /// timeout.
        /// </summary>
        private bool _setuprunning = false;
        /// <summary>
        /// This is set only by the "-u" switch, and the constructor then shows the uninstall
        /// choices dialog.
        /// </summary>
        private bool _uninstall = false;
        private string[] _args = null;

        /// <summary>
        /// Each delegate below matches the signature of one helper, so that the helper can pass
        /// itself to Invoke and run again on the UI thread.
        /// </summary>
        private delegate void delProgress(long current, long total);

        private delegate void delSetLabelText(Label l, string text);

        private delegate void delSetLabelVisible(Label l, bool visible);

        private delegate void delSetButtonText(Button b, string text);

        private delegate void delSetButtonEnabled(Button b, bool enabled);

        private delegate void delSetButtonVisible(Button b, bool visible);

        private delegate void delUpdateProgressBarPercent(WinForms.Controls.ProgressBarWithPercentage pb, int percent, string text);

        private delegate void delResetProgressBarPercent(WinForms.Controls.ProgressBarWithPercentage pb);

        private delegate void delSetProgressBarPercentStyle(WinForms.Controls.ProgressBarWithPercentage pb, ProgressBarStyle style, bool showtext);

        private delegate void delFormClose(Form f);

        private delegate void delFTPDone();

        /// <summary>
        /// The constructor assigns both delegates. DownloadFile calls them behind null checks, so
        /// it reports progress and completion only after construction.
        /// </summary>
        private delProgress _delProgress;
        private delFTPDone _delFTPDone;

        /// <summary>
        /// This starts at -1 so that the first progress call always draws, even when it computes 0
        /// percent.
        /// </summary>
        private int _lastpercent = -1;

        /// <summary>
        /// getTotalBytes fills this in, and DownloadFile uses it as the total when it reports
        /// progress.
        /// </summary>
        private long _bytes_total = 0;
        /// <summary>
        /// This is created on the first Ctrl+Shift+S and then reused for every later press.
        /// </summary>
        private FTPForm _ftpform = null;
        /// <summary>
        /// A null or empty value means no error. DownloadFile sets it once its retries run out,
        /// rollBackWithError sets it, and FTPDone shows its text in the status label.
        /// </summary>
        private string _error=null;

        /// <summary>
        /// The three public setters replace the path, user and password with no checks;
        /// NewInstall's downloads read the user and password each time they run.
        /// </summary>
        public void SetFTPPath(string s)
        {
            _ftppath = s;
        }

        public void SetFTPUser(string s)
        {
            _ftpuser = s;
        }

        public void SetFTPPassword(string s)
        {
            _ftppassword = s;
        }

        /// <summary>
        /// Clips the window to a rounded rectangle made of four 90-degree arcs, each drawn in a
        /// 20-pixel square at a corner, going clockwise from the top-left; CloseAllFigures joins
        /// them with straight edges. With the designer's borderless 379 by 381 size, the squares
        /// sit at (0,0), (359,0), (359,361) and (0,361).
        /// </summary>
        private void RoundBorderForm(Form frm)
        {
            Rectangle bounds = new Rectangle(0, 0, frm.Width, frm.Height);
            int radius = 20;

            GraphicsPath path = new GraphicsPath();
            // A start of 180 degrees with a sweep of 90 runs from the left edge to the top edge,
            // which forms the top-left corner.
            path.AddArc(bounds.X, bounds.Y, radius, radius, 180f, 90f);
            path.AddArc(bounds.X + bounds.Width - radius, bounds.Y, radius, radius, 270f, 90f);
            path.AddArc(bounds.X + bounds.Width - radius, bounds.Y + bounds.Height - radius, radius, radius, 0f, 90f);
            path.AddArc(bounds.X, bounds.Y + bounds.Height - radius, radius, radius, 90f, 90f);
            path.CloseAllFigures();

            // The region uses the size at the moment of the call, so this has to run after
            // InitializeComponent has sized the form.
            frm.Region = new Region(path);
        }

        /// <summary>
        /// Parses the switches, may show the uninstall dialog, shapes and positions the window,
        /// wires up the callbacks and runs any registered quiet uninstaller before the window
        /// appears. The install itself starts only on Shown.
        /// </summary>
        public ZallaDor()
        {
            InitializeComponent();

            // The first element is the program path, and it is compared against the switches like
            // any other argument.
            _args=Environment.GetCommandLineArgs();

            if (_args != null)
            {
                foreach (string a in _args)
                {
                    // "-c" is matched case-sensitively and "-u" case-insensitively. "-c" moves all
                    // three URLs to the core domain and to file names with a 10_ prefix.
                    if ("-c".Equals(a, StringComparison.InvariantCulture))
                    {
                        _ftpproto = _coreclouddomain + "releases/10_tempfile.bin";
                        _ftprelbin = _coreclouddomain + "releases/10_spqr.bin";
                        _mimeRioCDN = _coreclouddomain + "releases/";
                    }

                    if("-u".Equals(a,StringComparison.InvariantCultureIgnoreCase))
                    {
                        _uninstall=true;
                    }
                }
            }
            
            // ShowDialog is modal, so the constructor waits here until the dialog closes, before
            // the main window has ever appeared.
            if(_uninstall)
            {
                formUninstallChoices uc = new formUninstallChoices();
                uc.ShowDialog(this);
            }

            // The window is clipped here, once the designer has set its size.
            RoundBorderForm(this);
            this.KeyPreview = true;
            // Only the horizontal position changes, to half the screen width minus half the form
            // width. For example, a 1920-pixel screen and a 379-pixel form give 960 - 189 = 771.
            Rectangle r = Screen.FromControl(this).Bounds;
            int form_width = this.Width;
            int scrn_width = r.Width / 2;
            this.Left = scrn_width - (form_width / 2);

            // From here on, DownloadFile can report progress and completion through these
            // delegates.
            _delProgress = progress;
            _delFTPDone = FTPDone;

            // The percentage text stays hidden until the first progress update, because
            // updateProgressBarPercent turns it on.
            progBar1.PercentageVisible = false;
            progBar1.OverlayColor=Color.Black;

            // This runs synchronously on the UI thread before the window shows, so a slow
            // uninstaller can hold up startup for up to two minutes.
            tryUninstall();

            // The install thread starts once the window and its controls exist.
            Shown += (s, e) => beginInstall();
        }

        /// <summary>
        /// Reads QuietUninstallString from the application's per-user uninstall key and splits it
        /// at the first "--". The part before it becomes the program and the rest becomes the
        /// arguments; for example, "C:\x\tool.exe --remove -s" runs "C:\x\tool.exe" with "--remove
        /// -s". Without a "--" nothing runs, and any exception is only logged.
        /// </summary>
        protected void tryUninstall()
        {
            try
            {
                // A null result means no uninstall entry exists, so there is nothing to remove.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MimeRio");

                if (key == null)
                {
                    return;
                }

                object o = key.GetValue("QuietUninstallString");
                key.Close();

                if (o != null)
                {
                    string fn = (string)o;

                    // The arguments keep the leading "--" itself, because Substring starts exactly
                    // at the match.
                    int i = fn.IndexOf("--");

                    if (-1 == i)
                    {
                        return;
                    }

                    string command = fn.Substring(i);

                    fn = fn.Substring(0, i);

                    command = command.Trim();
                    fn = fn.Trim();

                    Process p = new Process();
                    p.StartInfo.FileName = fn;
                    p.StartInfo.Arguments = command;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    p.Start();

                    // The wait lasts at most 120,000 ms, after which the method returns even if
                    // the uninstaller is still running.
                    p.WaitForExit(120 * 1000);
                }
            }
            catch(Exception xx)
            {
                Program.Log("UNINSTALL");
                Program.Log(xx.Message);
            }
        }

        /// <summary>
        /// Handles the Exited event, which arrives on a thread-pool thread, so every control change
        /// goes through the Invoke helpers. Exit code 0 closes the window. Any other code,
        /// including the -1 used when sender is null, puts up the retry prompt and re-enables Begin
        /// and Cancel.
        /// </summary>
        private void setupExited(object sender, EventArgs e)
        {
            Program.Log("Setup done!");
            // Clearing the flag ends the polling loop in setupRunningThread.
            _setuprunning=false;

            int exitCode=-1;

            if(sender!=null)
            {
                exitCode=((Process)sender).ExitCode;
            }     
            
            Thread.Sleep(1000);

            Program.Log("SETUP EXIT CODE:"+exitCode.ToString());

            resetProgressBarPercent(progBar1);
            Thread.Sleep(1000);

            // Only an exit code of exactly 0 counts as success.
            if (exitCode==0)
            {           
                setLabelText(lbStatus, "MimeRio has been installed...");

                Program.Log("=============  CLOSING =================");          
                formClose(this);
            }
            else
            {            
                setLabelText(lbStatus, "Setup failed. See log for details.");
                setButtonEnabled(butNext, true);
                setLabelVisible(lblRetryInstall,true);
                resetProgressBarPercent(progBar1);
                setButtonVisible(butNext,true);
                setButtonEnabled(butCancel,true);
            }
        }

        /// <summary>
        /// Runs on its own thread: it shows a marquee bar, launches the setup program hidden, and
        /// then polls every 100 ms until setupExited clears _setuprunning. If five minutes pass
        /// first, it clears the flag and tries to kill the process. A killed process still raises
        /// Exited, so setupExited then reports the failure.
        /// </summary>
        private void setupRunningThread()
        {
            // Marquee style with the text hidden, because the setup program gives no progress to
            // show.
            setProgressBarPercentStyle(progBar1,ProgressBarStyle.Marquee,false);

            Process pp;

            ProcessStartInfo info = new ProcessStartInfo();
            info.CreateNoWindow = true;
            info.FileName = _setupPath;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            
            try
            {
                // If Start throws, the catch resets the bar, shows the message and clears
                // _setuprunning, so no polling happens.
                pp = Process.Start(info);
                pp.Exited += setupExited;
                // The handler is attached before events are enabled, so Exited cannot fire before
                // the handler is in place.
                pp.EnableRaisingEvents = true;
            }
            catch(Exception msg)
            {
                resetProgressBarPercent(progBar1);
                setLabelText(lbStatus, msg.Message);
                Program.Log(msg.Message);
                Program.Log(msg.StackTrace);
                _setuprunning = false;
                return;
            }

            // The timeout is measured from the moment the process started.
            DateTime dt = DateTime.Now;

            while (_setuprunning)
            {
                Thread.Sleep(100);

                // 5.0 minutes is the limit, and the check runs on each 100 ms tick.
                if (DateTime.Now.Subtract(dt).TotalMinutes > 5.0)
                {
                    _setuprunning = false;
                    Program.Log("SETUP.EXE TIMEOUT! TRYING TO KILL..");
                    
                    try
                    {
                        // Kill failures, such as a process that has already exited, are only
                        // logged.
                        pp.Kill();
                        Program.Log("KILLED!");
                    }
                    catch(Exception k)
                    {
                        Program.Log("KILL FAILED: "+k.Message);
                    }
                    
                }
            }   
        }

        /// <summary>
        /// Launches the setup program found at _setupPath. A missing file is only logged, and the
        /// controls stay as they were.
        /// </summary>
        private void runSetup()
        {
            Program.Log("Running: " + _setupPath);

            if (!File.Exists(_setupPath))
            {
                Program.Log("Did not find: " + _setupPath);
                return;
            }

            // Cancel stays disabled while setup runs; setupExited re-enables it only on failure.
            setButtonEnabled(butCancel, false);
            // The flag is set before the thread starts, so the polling loop's condition is already
            // true on its first check.
            _setuprunning =true;
            Thread t = new Thread(new ThreadStart(setupRunningThread));
            t.Start();           
        }

        /// <summary>
        /// Called at the end of a download or failed install, from the worker thread. It first
        /// marks the worker as finished. Then it returns quietly after a cancel, because the Cancel
        /// handler has already reset the controls, shows _error and the retry prompt if there is
        /// one, or otherwise only resets the bar.
        /// </summary>
        private void FTPDone()
        {
            _ftpdone = true;
            _ftprunning = false;

            // Clearing the flag here means the next start is not taken for a cancel.
            if(_iscancelled)
            {
                _iscancelled=false;
                return;
            }

            // The error text comes from DownloadFile or rollBackWithError, and the Begin button is
            // revealed so the user can retry.
            if (!String.IsNullOrEmpty(_error))
            {
                setLabelText(lbStatus, _error);
                setButtonEnabled(butNext, true);
                setLabelVisible(lblRetryInstall, true);
                setButtonVisible(butNext, true);
                resetProgressBarPercent(progBar1);
                return;
            }

            // Success path: only the bar is reset, and the status text stays as it was.
            resetProgressBarPercent(progBar1);           
        }

        /// <summary>
        /// Converts a count into a whole percentage and redraws the bar only when that whole number
        /// changes, which keeps Invoke calls down when there are many small steps.
        /// </summary>
        private void progress(long current, long total)
        {
            // The division is done in float and then truncated toward zero. For example, 7 of 12
            // gives 0.5833 × 100 = 58.33, which becomes 58, and 12 of 12 gives 100.
            int percent = (int)(((float)current / total) * 100.0);

            // Repeated percentages return early, so a 1024-byte read that doesn't move the integer
            // percent causes no redraw.
            if (_lastpercent == percent)
            {
                return;
            }

            _lastpercent = percent;

            updateProgressBarPercent(progBar1, percent,null);
        }

        /// <summary>
        /// Sets the bar value on the UI thread and shows the percentage text the first time a value
        /// arrives.
        /// </summary>
        private void updateProgressBarPercent(WinForms.Controls.ProgressBarWithPercentage pb, int percent,string s)
        {
            // Invoke is synchronous, so the calling worker waits until the UI thread has applied
            // the value.
            if (pb.InvokeRequired)
            {
                delUpdateProgressBarPercent d = new delUpdateProgressBarPercent(updateProgressBarPercent);
                this.Invoke(d, new object[] { pb, percent, s });
            }
            else
            {
                // The text was hidden by the constructor and by every reset, so it appears only
                // once real progress arrives.
                if(!pb.PercentageVisible)
                    pb.PercentageVisible=true;

                pb.Value = percent;
                // DoEvents handles pending paint messages, so the new value shows at once, even
                // when the caller is a long-running handler on the UI thread.
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Returns the bar to an empty Blocks bar with no text. It is used between stages and after
        /// failures, and it leaves _lastpercent unchanged.
        /// </summary>
        private void resetProgressBarPercent(WinForms.Controls.ProgressBarWithPercentage pb)
        {
            if (pb.InvokeRequired)
            {
                delResetProgressBarPercent d = new delResetProgressBarPercent(resetProgressBarPercent);
            this.Invoke(d, new object[] { pb });
            }
            else
            {
                // The value is zeroed before the style changes, so a switch back from Marquee
                // starts out empty.
                pb.Value = 0;
                pb.Style = ProgressBarStyle.Blocks;
                pb.PercentageVisible = false;

                Application.DoEvents();
            }
        }

        /// <summary>
        /// Sets the bar's style and whether its text shows, starting again from 0;
        /// setupRunningThread uses it to switch to Marquee with the text off.
        /// </summary>
        private void setProgressBarPercentStyle(WinForms.Controls.ProgressBarWithPercentage pb,ProgressBarStyle style,bool showtext)
        {
            if (pb.InvokeRequired)
            {
                delSetProgressBarPercentStyle d = new delSetProgressBarPercentStyle(setProgressBarPercentStyle);
                this.Invoke(d, new object[] { pb,style,showtext });
            }
            else
            {
                pb.Value = 0;
                pb.PercentageVisible = showtext;
                pb.Style = style;
                
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Closes the form from any thread; through Invoke the worker waits until Close has run on
        /// the UI thread.
        /// </summary>
        private void formClose(Form f)
        {
           if (f.InvokeRequired)
           {
                delFormClose d = new delFormClose(formClose);
                this.Invoke(d, new object[] { f });
           }
            else
           {
                f.Close();            
           }

        }

        /// <summary>
        /// Sets a label's text on the UI thread; the label's own InvokeRequired decides whether to
        /// marshal the call.
        /// </summary>
        private void setLabelText(Label l, string text)
        {
            if (l.InvokeRequired)
            {
                delSetLabelText d = new delSetLabelText(setLabelText);
                this.Invoke(d, new object[] { l, text });
            }
            else
            {
                l.Text = text;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Shows or hides a label on the UI thread, for the retry prompt after failures and at each
        /// new start.
        /// </summary>
        private void setLabelVisible(Label l, bool visible)
        {
            // The form's, as under Mono a hidden control that has no handle yet never requires Invoke.
            if (InvokeRequired)
            {
                delSetLabelVisible d = new delSetLabelVisible(setLabelVisible);
                this.Invoke(d, new object[] { l, visible });
            }
            else
            {
                l.Visible = visible;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Uses the same marshalling pattern as setLabelText, here for a button's caption.
        /// </summary>
        private void setButtonText(Button b, string text)
        {
            if (b.InvokeRequired)
            {
                delSetButtonText d = new delSetButtonText(setButtonText);
                this.Invoke(d, new object[] { b, text });
            }
            else
            {
                b.Text = text;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Enables or disables a button on the UI thread. It locks Cancel while setup runs or a
        /// cancel is pending, and re-enables Begin after a failure.
        /// </summary>
        private void setButtonEnabled(Button b, bool enabled)
        {
            // The form's, as under Mono a hidden control that has no handle yet never requires Invoke.
            if (InvokeRequired)
            {
                delSetButtonEnabled d = new delSetButtonEnabled(setButtonEnabled);
                this.Invoke(d, new object[] { b, enabled });
            }
            else
            {
                b.Enabled = enabled;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Shows or hides a button on the UI thread. Begin is hidden by the designer, because the
        /// first install starts on Shown, and it appears only after a failure or a cancel.
        /// </summary>
        private void setButtonVisible(Button b, bool visible)
        {
            // The form's, as under Mono a hidden control that has no handle yet never requires Invoke.
            if (InvokeRequired)
            {
                delSetButtonVisible d = new delSetButtonVisible(setButtonVisible);
                this.Invoke(d, new object[] { b, visible });
            }
            else
            {
                b.Visible = visible;
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Asks the FTP server for the file size and stores it in _bytes_total. It returns an empty
        /// string on success, or the last exception's message once every attempt has failed, in
        /// which case _bytes_total stays 0.
        /// </summary>
        private string getTotalBytes(string url, string user, string pwd)
        {
            Program.Log("Getting byte count: " + url);

            // There are four attempts in all. The first three failures raise trys to 1, 2 and 3
            // and retry, and the fourth failure falls through to the message.
            int trys = 0;
            string ret = "";
            _bytes_total=0;    

            while (true)
            {
                ret = "";
                _bytes_total = 0;

                FtpWebResponse response=null;

                try
                {
                    FtpWebRequest ftpreq = (FtpWebRequest)WebRequest.Create(url);
                    // SIZE only asks for the file's length and transfers none of the file.
                    ftpreq.Method = "SIZE";
                    ftpreq.Credentials = new NetworkCredential(user, pwd);
                    response = (FtpWebResponse)ftpreq.GetResponse();
                    Stream responseStream = response.GetResponseStream();
                    // For a SIZE request, ContentLength carries the size the server reported.
                    _bytes_total = response.ContentLength;
                    response.Close();
                }
                catch (Exception e)
                {
                    // If GetResponse threw, response is still null, and the empty catch absorbs
                    // the resulting exception from Close.
                    if (trys < 3)
                    {
                        try
                        {
                            response.Close();
                        }
                        catch
                        {
                        }

                        trys++;
                        continue;
                    }

                    // This message becomes the return value, which callers read as the error.
                    ret = e.Message;

                    Program.Log(ret);
                    Program.Log(e.StackTrace);
                }

                break;
            }

            return ret;
        }

        /// <summary>
        /// Downloads one file over FTP into output in 1024-byte chunks, reporting progress against
        /// _bytes_total, so getTotalBytes should run first for the same file. The read loop stops
        /// at the end of the stream, or early when Cancel clears _ftprunning. Failed attempts are
        /// retried up to three times, and after the fourth failure _error is set. Either way the
        /// method ends by clearing _ftprunning and calling FTPDone on this thread.
        /// </summary>
        private void DownloadFile(string location, string UserID, string PWD, string output)
        {
            _error=null;
            int trys=0;

            Program.Log("Startng download: "+location+ " -> "+output);

            Stream _responseStream=null;
            FileStream _writeStream = null;

            while(true)
            {
                try
                {
                    FtpWebRequest f;
                    f = (FtpWebRequest)WebRequest.Create(location);
                    f.Credentials = new NetworkCredential(UserID, PWD);
                    // Each attempt uses a new connection, so a retry never reuses a broken
                    // session.
                    f.KeepAlive=false;
                    f.UseBinary = true;
                    f.Timeout = 20 * 1000;
                    f.Method = "RETR";

                    _responseStream = ((FtpWebResponse)f.GetResponse()).GetResponseStream();
                    // The 20-second limit applies to each read as well as to the request, so a
                    // stalled transfer throws and is retried.
                    _responseStream.ReadTimeout = f.Timeout;

                    // File.Create truncates an existing file, so each retry writes output again
                    // from the start.
                    _writeStream = File.Create(output);

                    byte[] byteBuffer = new byte[1024];

                    int readBytes=0;
                    int totalBytes = 0;
          
                    // This condition is the cancel path: once _ftprunning is false, the loop exits
                    // and the partial file is closed as it stands.
                    while (_ftprunning)
                    {
                        readBytes = _responseStream.Read(byteBuffer, 0, byteBuffer.Length);

                        if(readBytes==0)
                            break;

                        totalBytes += readBytes;
                        
                        if (_delProgress != null)
                        {
                            // Progress is reported before the chunk is written, and its total is
                            // the running count of bytes received.
                            _delProgress(totalBytes, _bytes_total);
                        }

                        _writeStream.Write(byteBuffer, 0, readBytes);
                    }

                    _writeStream.Close();
                    _responseStream.Close();
                }
                catch (Exception e)
                {
                    Program.Log(e.Message);
                    Program.Log(e.StackTrace);

                    // Both streams are closed, with any exception ignored, before the next attempt
                    // opens new ones; on the first failure either stream may still be null.
                    if (trys < 3)
                    {
                        try
                        {
                            _writeStream.Close();
                        }
                        catch
                        {
             
                        }

                        try
                        {
                            _responseStream.Close();
                        }
                        catch
                        {

                        }

                        trys++;
                        continue;
                    }

                   // This error is set only after the fourth failed attempt; the caller sees it
                   // when FTPDone runs.
                   _error = "Download of Setup failed! See log for details.";

                }

                break;

            }

            // This also clears the flag after a successful download, which lets beginInstall start
            // again.
            _ftprunning = false;

            if (_delFTPDone != null)
            {
                _delFTPDone();
            }
        }

        /// <summary>
        /// Runs on the UI thread. While a worker is running, it signals the worker to stop, waits a
        /// little while, and then puts up the retry controls. With no worker running, it closes the
        /// window.
        /// </summary>
        private void butCancel_Click(object sender, EventArgs e)
        {
            setLabelText(lbStatus, "Canceling...");
            Program.Log("Install cancelled");
            _iscancelled=true;
            int max_wait = 0;

            // _iscancelled is already set, so NewInstall stops at its next stage check, and
            // clearing _ftprunning ends any DownloadFile read loop.
            if (_ftprunning == true)
            {
                _ftprunning = false;
                // Messages are handled while waiting, so that the install thread's Invoke calls go through and it reaches its cancel check; Cancel is off meanwhile.
                setButtonEnabled(butCancel, false);
                while( !_ftpdone && max_wait < 60)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                    max_wait++;
                }
                // The wait lasts at most 60 × 50 ms = 3 seconds. The controls are reset after that
                // even if the worker has not finished, and the worker's later rollBack sets
                // _ftpdone without calling FTPDone.
                setButtonEnabled(butCancel, true);

                setLabelText(lbStatus, "Canceled. Ready to Install...");
                setButtonEnabled(butNext, true);
                setLabelVisible(lblRetryInstall,true);
                resetProgressBarPercent(progBar1);
                setButtonVisible(butNext, true);
            }
            else
            {
                // Cancel with no running worker exits the installer.
                this.Close();
            }
        }

        /// <summary>
        /// Marks the worker as running for the Cancel handler and beginInstall's guard, then runs
        /// the whole install on this same thread; NewInstall's return value is discarded.
        /// </summary>
        private void startDownloadThread()
        {
            _ftprunning=true;
            NewInstall();
        }

        /// <summary>
        /// Runs on the UI thread, from the Shown event and from the Begin button. It resets the
        /// controls and starts a new worker thread, unless one is already running.
        /// </summary>
        private void beginInstall()
        {
            Program.Log("=============  STARTING =================");

            // A second click while a worker runs does nothing.
            if (_ftprunning)
            {
                return;
            }
            
            resetProgressBarPercent(progBar1);

            _ftpdone = false;
            setButtonEnabled(butNext, false);
            setLabelVisible(lblRetryInstall,false);
            // GetTempPath returns a path ending in a separator, so the file name is appended
            // directly.
            _setupPath = Path.GetTempPath();
            _setupPath += "setup.exe";

            // A new Thread is a foreground thread by default, so the process stays alive until the
            // install finishes, even after the window has closed.
            Thread t = new Thread(new ThreadStart(()=> {
                startDownloadThread(); }));

            t.Start();
        }

        /// <summary>
        /// The Begin button becomes visible only after a failure or a cancel, so this is the retry
        /// path.
        /// </summary>
        private void butNext_Click(object sender, EventArgs e)
        {
            beginInstall();
        }

        /// <summary>
        /// KeyPreview, set in the constructor, makes these keys reach the form whichever control
        /// has focus.
        /// </summary>
        private void ZallaDor_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Shift+S opens the settings form modally; it is given this form and kept for
            // later presses.
            if (e.Control && e.Shift && e.KeyCode == Keys.S)
            {
                if (_ftpform == null)
                {
                    _ftpform = new FTPForm(this);
                }

                _ftpform.ShowDialog();
            }
        }

        /// <summary>
        /// Brings the window to the front when the custom message Program.WM_SHOWME arrives,
        /// restoring it first if it is minimized. Every message, this one included, still goes on
        /// to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Program.WM_SHOWME)
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }

                // get our current "TopMost" value
                bool top = TopMost;

                // make our form jump to the top of everything
                TopMost = true;

                // set it back to whatever it was
                TopMost = top;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Returns true if the folder already exists or has just been created; CreateDirectory also
        /// creates any missing parent folders. A failure is logged and returns false.
        /// </summary>
        protected bool dirExistsOrCreate(string dir)
        {
            if (Directory.Exists(dir))
            {
                return true;
            }

            try
            {
                Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception e)
            {
                Program.Log("Error could not create directory for: " + dir + " : " + e.Message);
                Program.Log(e.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Tells whether a path resolves to baseDir or to somewhere below it. Both paths are
        /// normalized by GetFullPath, which resolves "." and "..", and the comparison ignores case.
        /// A path that throws during normalization counts as outside.
        /// </summary>
        private static bool isInsideFolder(string baseDir, string path)
        {
            try
            {
                string sep = Path.DirectorySeparatorChar.ToString();
                // Trailing separators are trimmed so that "C:\d" and "C:\d\" compare as the same
                // root.
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar);
                string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

                // Requiring root plus a separator keeps a sibling out: with root "C:\d",
                // "C:\d\sub\a.zip" is inside, "C:\dd\a.zip" is not, and "C:\d\..\x\a.zip" resolves
                // to "C:\x\a.zip", which is not inside either.
                return full.Equals(root, StringComparison.OrdinalIgnoreCase) || full.StartsWith(root + sep, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Empties a folder but keeps the folder itself: it deletes the files, then recurses into
        /// each subfolder and removes it once it is empty. A null, empty or missing path does
        /// nothing. An exception from a file that can't be deleted reaches the caller, leaving the
        /// folder partly cleared.
        /// </summary>
        private void clearFolder(string foldername)
        {
            if (string.IsNullOrEmpty(foldername))
            {
                return;
            }

            if (!Directory.Exists(foldername))
            {
                return;
            }

            Program.Log("Clearing: " + foldername);

            DirectoryInfo dir = new DirectoryInfo(foldername);

            // Files are deleted before subfolders, so that each Directory.Delete below meets an
            // empty folder.
            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            // di.Delete without recursion succeeds only because the recursive call above has just
            // emptied the subfolder.
            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                clearFolder(di.FullName);
                di.Delete();
            }
        }

        /// <summary>
        /// Makes sure the download folder exists and is empty. Null or empty input counts as
        /// success, a missing folder is created, and an existing one is cleared. Failures are
        /// logged and return false.
        /// </summary>
        protected bool clearDownloadDirectory(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return true;
            }

            // A folder that has just been created is already empty, so there is nothing to clear.
            if (!Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception e)
                {
                    Program.Log(e.Message);
                    return false;
                }

                return true;
            }

            try
            {
                clearFolder(dir);
            }
            catch(Exception e)
            {
                Program.Log(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Undoes a failed or cancelled install: it empties the download folder, which is kept, and
        /// empties and removes the new install folder when one is given. It does not call FTPDone.
        /// </summary>
        private void rollBack(string downloaddir, string installdir)
        {
            // Marking the worker as done here is what lets the Cancel handler's wait loop finish.
            _ftprunning = false;
            _ftpdone=true;

            clearFolder(downloaddir);

            // A null installdir, as in the stages before the install folder exists, leaves only
            // the download folder to clear.
            if (!string.IsNullOrEmpty(installdir))
            {
                clearFolder(installdir);

                try
                {
                    Directory.Delete(installdir);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Rolls back, stores displayerr as the text FTPDone shows, logs msg and any exception, and
        /// then calls FTPDone.
        /// </summary>
        private void rollBackWithError(string msg,string displayerr, string downloaddir,string installdir,Exception e=null)
        {
            rollBack(downloaddir, installdir);
            // _error is set before FTPDone runs, so that FTPDone puts up the retry prompt; after a
            // cancel, FTPDone returns before showing it.
            _error=displayerr;

            Program.Log(msg);
            if(e!=null)
            {
                Program.Log(e.Message);
                Program.Log(e.StackTrace);
            }

            FTPDone();
        }

        /// <summary>
        /// Starts the installed executable from newdir, with newdir as its working directory, and
        /// does not wait for it.
        /// </summary>
        private void startMimerio(string newdir)
        {
            ProcessStartInfo p = new ProcessStartInfo();
            p.FileName = newdir + "\\" + "MimeRio.exe";
            p.WorkingDirectory = newdir;
            p.WindowStyle = ProcessWindowStyle.Normal;
            
            Process pp = new Process();
            pp.StartInfo = p;
            pp.Start();
        }

        /// <summary>
        /// Streams the file through SHA-1 and returns the 20-byte digest. A missing file throws
        /// instead of returning.
        /// </summary>
        public byte[] SHA1HashGet(string filePath)
        {
            // FileShare.ReadWrite allows the hash even while another process has the file open for
            // writing.
            using (SHA1CryptoServiceProvider cryptoSHA1 = new SHA1CryptoServiceProvider())
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return cryptoSHA1.ComputeHash(fs);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. It removes every subfolder of the root and program-data
        /// folders, showing progress per folder, then deletes the files in the root except those
        /// whose path contains ZallaDor.exe. Finally it removes the shortcuts and the uninstall
        /// registry entry. Every per-item error is ignored, and the method returns false only when
        /// the root folder is missing.
        /// </summary>
        protected bool fsUninstall()
        {
            Program.Log("UNINSTALL!");

            setLabelText(lbStatus, "Ready to uninstall");

            // Without the root folder there is nothing to uninstall, so the caller marks the run
            // as cancelled.
            if (!Directory.Exists(DesktopLinks.RootDirectory))
            {
                MessageBox.Show("Did not find MimeRio install directory", "Uninstall MimeRio", MessageBoxButtons.OK);
                return false;
            }

            // Progress is counted in folders, with no regard to their size.
            string[] alldir = Directory.GetDirectories(DesktopLinks.RootDirectory);

            int i = 0;
            resetProgressBarPercent(progBar1);

            foreach (string f in alldir)
            {
                try
                {
                    setLabelText(lbStatus, "Clearing: "+f);
                    // i is incremented before the call, so 3 folders report 33, 66 and 100
                    // percent, since 2/3 × 100 = 66.67 truncates to 66.
                    progress(++i, alldir.Length);
                    clearFolder(f);
                }
                catch (Exception)
                {
                }

                try
                {
                    Directory.Delete(f);
                }
                catch (Exception)
                {
                }
            }

            resetProgressBarPercent(progBar1);
            // A missing program-data folder gives an empty list, so the second loop does nothing.
            alldir = Directory.Exists(DesktopLinks.ProgramDataDirectory) ? Directory.GetDirectories(DesktopLinks.ProgramDataDirectory) : new string[0];

            i=0;
            resetProgressBarPercent(progBar1);

            foreach (string f in alldir)
            {
                try
                {
                    setLabelText(lbStatus, "Clearing: " + f);
                    progress(++i, alldir.Length);
                    clearFolder(f);
                }
                catch (Exception)
                {
                }

                try
                {
                    Directory.Delete(f);
                }
                catch (Exception)
                {
                }
            }

            // This keeps any file whose full path contains "ZallaDor.exe", whatever its case, so
            // the installer binary in the root survives the uninstall.
            string[] allfiles = Directory.GetFiles(DesktopLinks.RootDirectory);

            foreach (string f in allfiles)
            {
                if (f.IndexOf("ZallaDor.exe",StringComparison.InvariantCultureIgnoreCase)==-1)
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                    }
                }
            }

            // The shortcuts are removed after the files; these calls' results are not checked.
            DesktopLinks.UnPinDesktopLink();
            DesktopLinks.DeleteDesktopLink();
            DesktopLinks.DeleteStartMenuLink();
            DesktopLinks.DeleteSubMenuLinks();

            try
            {
                // Exceptions from the registry removal are ignored, so a missing entry does not
                // fail the uninstall.
                RemoveControlPanelProgram("MimeRio");
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// Restores the last known good install. The saved state moves back one step: the last
        /// known good becomes current, the previous good becomes last known good, and the previous
        /// good is cleared. For example, Current=A, LastKnownGood=B and PreviousGood=C become
        /// Current=B, LastKnownGood=C and PreviousGood=null, and folder A is deleted. The uninstall
        /// entry's version is then updated.
        /// </summary>
        protected bool RollBack()
        {
            Program.Log("ROLLBACK!");

            setLabelText(lbStatus, "Ready to rollback");

            // sgin.bin in the root folder is the serialized install state that NewInstall writes.
            string savFile = DesktopLinks.RootDirectory + "\\" + "sgin.bin";

            if (!File.Exists(savFile))
            {
                MessageBox.Show("Did not find MimeRio rollback information", "Rollback MimeRio", MessageBoxButtons.OK);
                return false;
            }

            // ip is filled only after the checks pass, and it is the object that gets written
            // back.
            InstallInfoProto ip = new InstallInfoProto();

            try
            {
                // The overload that takes bytes returns the stored state; the overload that takes
                // an object and a path is given the new state to write.
                InstallInfoProto ii = ProtoSingletonHelper.ProtoSerializer<InstallInfoProto>(File.ReadAllBytes(savFile));

                // Rollback needs a recorded last known good folder that still exists on disk.
                if (string.IsNullOrEmpty(ii.LastKnownGood) || !Directory.Exists(ii.LastKnownGood))
                {
                    MessageBox.Show("Did not find MimeRio rollback directory", "Rollback MimeRio", MessageBoxButtons.OK);
                    return false;
                }

                ip.CurrentPath = ii.LastKnownGood;
                ip.CurrentPathVersion = ii.LastKnownGoodVersion;

                ip.LastKnownGood = ii.PreviousGood;
                ip.LastKnownGoodVersion = ii.PreviousGoodVersion;

                ip.PreviousGood = null;
                ip.PreviousGoodVersion = null;

                // The new state is written before the old current folder is deleted, so a failed
                // deletion still leaves the state pointing at the restored folder.
                ProtoSingletonHelper.ProtoSerializer<InstallInfoProto>(ip, savFile);

                // Errors from the deletion are ignored, and the rollback still counts as a
                // success.
                try
                {
                    clearFolder(ii.CurrentPath);
                    Directory.Delete(ii.CurrentPath);
                }
                catch 
                {
                }
            }
            catch (Exception e)
            {
                Program.Log("Error rolling back MimeRio Application");
                Program.Log(e.Message);
                MessageBox.Show("Error rolling back MimeRio Application", "Rollback MimeRio", MessageBoxButtons.OK);
                return false;
            }

            // The registry is updated only when the restored entry has a recorded version.
            if (!string.IsNullOrEmpty(ip.CurrentPathVersion))
            {
                try
                {
                    String subkey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MimeRio";
                    // OpenSubKey returns null when the key is missing, and the SetValue call that
                    // follows then throws. That exception is logged and the rollback still returns
                    // true.
                    RegistryKey rk = Registry.CurrentUser.OpenSubKey(subkey, true);
                    rk.SetValue("DisplayVersion", ip.CurrentPathVersion, RegistryValueKind.String);
                    rk.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);

                    rk.Close();
                }
                catch (Exception e)
                {
                    Program.Log("Error writing uninstall key version");
                    Program.Log(e.Message);
                }
            }

            return true;
        }

        /// <summary>
        /// Downloads one manifest entry again from the same release folder, into the download
        /// folder, using the same arguments as the first pass. It returns the downloader's error
        /// text, where empty means success.
        /// </summary>
        protected string RedownloadFile(string releasepath, ReleaseFileList f)
        {
            string location = _mimeRioCDN;
            location = location + releasepath + "/";
            location = location + f.CDNRelativePath;

            Program.Log("Re-Download file: " + location);

            return FileDownloader.DownLoadFile(location, DesktopLinks.DownloadDirectory, null, _ftpuser, _ftppassword);
        }

        /// <summary>
        /// The main worker routine. Depending on the run parameters it cancels, uninstalls or rolls
        /// back and closes the window. Otherwise it downloads, extracts, verifies and registers a
        /// new release. Each failure rolls back through rollBackWithError and returns false. A
        /// cancel, noticed between stages, rolls back quietly.
        /// </summary>
        protected bool NewInstall()
        {
            // Each of the three early branches closes the window and returns true, whatever its
            // own result; a failure only sets RunParms.Cancel.
            if (RunParms.Cancel)
            {
                formClose(this);
                return true;
            }

            if (RunParms.Uninstall)
            {
                if (!fsUninstall())
                {
                    RunParms.Cancel = true;
                }
                formClose(this);
                return true;
            }

            if (RunParms.RollBack)
            {
                if (!RollBack())
                {
                    RunParms.Cancel = true;
                }
                formClose(this);
                return true;
            }

            Program.Log("--------- START INSTALL ----------");

            // Resetting the flags here means a cancel left over from the previous attempt does not
            // abort this one.
            _ftpdone = false;
            _ftprunning = true;
            _iscancelled = false;

            Program.Log("Root dir: " + DesktopLinks.RootDirectory);
            
            // No folders exist yet at this point, so the rollback is given null for both and only
            // reports the error.
            if (!Directory.Exists(DesktopLinks.RootDirectory))
            {
                try
                {
                    setLabelText(lbStatus, "Creating dir: " + DesktopLinks.RootDirectory);
                    Directory.CreateDirectory(DesktopLinks.RootDirectory);
                }
                catch (Exception er)
                {
                    rollBackWithError(er.Message,"Error creating directory! See log for details.", null, null,er);
                    return false;
                }
            }

            // The install paths and the state file all live directly under the root folder.
            string updateexe = DesktopLinks.RootDirectory + "\\" + "Update.exe";
            string savFile = DesktopLinks.RootDirectory + "\\" + "sgin.bin";

            // An existing Update.exe in the root is deleted, and a failure to delete it is
            // ignored.
            if (File.Exists(updateexe))
            {
                try
                {
                    File.Delete(updateexe);
                }
                catch (Exception)
                {
                }
            }

            Program.Log("Download dir: " + DesktopLinks.DownloadDirectory);

            // The download folder is created here if needed; a failure to create it fails the
            // install.
            if (!Directory.Exists(DesktopLinks.DownloadDirectory))
            {
                try
                {
                    setLabelText(lbStatus, "Creating dir: " + DesktopLinks.DownloadDirectory);
                    Directory.CreateDirectory(DesktopLinks.DownloadDirectory);
                }
                catch (Exception er)
                {
                    rollBackWithError(er.Message,"Error creating download directory! See log for details.", DesktopLinks.DownloadDirectory, null, er);
                    return false;
                }
            }

            // Leftovers from an earlier attempt are removed, so that only this release's archives
            // are present; the result is not checked.
            clearDownloadDirectory(DesktopLinks.DownloadDirectory);

            // This is a cancel checkpoint. rollBack does not call FTPDone, and the controls were
            // already reset by the Cancel handler.
            if (_iscancelled)
            {
                rollBack(DesktopLinks.DownloadDirectory, null);
                return false;
            }

            String dlproto = DesktopLinks.DownloadDirectory + "\\" + "inst.bin";

            setLabelText(lbStatus, "Downloading: "+dlproto); 
            Program.Log("Download file: " + dlproto); 
            // The manifest is saved as inst.bin. An error text from the downloader aborts the
            // install before the file is read.
            string err = FileDownloader.DownLoadFile(_ftpproto, DesktopLinks.DownloadDirectory, "inst.bin", _ftpuser, _ftppassword);

            if (!string.IsNullOrEmpty(err))
            {
                rollBackWithError(err,"Error downloading install!", DesktopLinks.DownloadDirectory,null,null);
                return false;
            }

            // The file is checked separately, because an empty error doesn't guarantee that a file
            // was written.
            if (!File.Exists(dlproto))
            {
                rollBackWithError("Error reading install! " + dlproto, "Error reading install!", DesktopLinks.DownloadDirectory, null, null);
                return false;
            }

            byte[] protobytes = null;

            try
            {
                protobytes = File.ReadAllBytes(dlproto);
            }
            catch (Exception e)
            {
                rollBackWithError(e.Message, "Error reading install file! See log for details.", DesktopLinks.DownloadDirectory, null, null);
                return false;
            }
           
            List<ReleaseFileList> rel = null;

            try
            {
                // The manifest holds one entry per archive, with its path on the server, its
                // target path in the install folder and its SHA-1.
                rel = ReleaseFileProtoSerializer.DeserializeReleaseFileList(protobytes);
            }
            catch (Exception e)
            {
                rollBackWithError(e.Message, "Error parsing install file! See log for details.", DesktopLinks.DownloadDirectory, null, null);
                return false;
            }

            // An empty list is treated as a parse failure, since there would be nothing to
            // install.
            if (rel.Count == 0)
            {
                rollBackWithError("Error parsing install file! See log for details.", "Error parsing install file! See log for details.", DesktopLinks.DownloadDirectory, null, null);
                return false;
            }

            Program.Log("Parse success file: " + dlproto);

            string relver = "";

            if (_iscancelled)
            {
                rollBack(DesktopLinks.DownloadDirectory, null);
                return false;
            }

            // spqr.bin holds the release name that becomes a folder in each archive URL.
            String myrel = DesktopLinks.DownloadDirectory + "\\" + "spqr.bin";

            setLabelText(lbStatus, "Downloading: " + myrel);
            Program.Log("Download file: " + myrel); 
            // The same downloader and credentials as the manifest download, into the same folder.
            err = FileDownloader.DownLoadFile(_ftprelbin, DesktopLinks.DownloadDirectory, "spqr.bin", _ftpuser, _ftppassword);

            if (!string.IsNullOrEmpty(err))
            {
                rollBackWithError(err, "Error downloading install!", DesktopLinks.DownloadDirectory, null, null);
                return false;
            }

          
            try
            {
                if (!File.Exists(myrel))
                {
                    rollBackWithError("File does not exists: " + myrel, "Error downloading install!", DesktopLinks.DownloadDirectory, null, null);
                    return false;
                }

                using (StreamReader sr = new StreamReader(myrel))
                {
                    relver = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                rollBackWithError("Error reading " + myrel,"Error reading "+myrel,DesktopLinks.DownloadDirectory,null,e);
                return false;
            }

            // Whitespace such as a trailing newline is trimmed, because the text becomes part of
            // every URL.
            relver = relver.Trim();

            Program.Log("File contents : " + relver);

            // An empty release name would produce URLs with no release folder, so it is rejected.
            if (string.IsNullOrEmpty(relver))
            {
                rollBackWithError("Error reading " + myrel, "Error reading " + myrel, DesktopLinks.DownloadDirectory, null, null);
                return false;
            }

            int i = 0;

            resetProgressBarPercent(progBar1);

            // First pass: downloads every archive, showing progress as a count of files.
            foreach (ReleaseFileList a in rel)
            {
                if (_iscancelled)
                {
                    rollBack(DesktopLinks.DownloadDirectory, null);
                    return false;
                }

                i++;

                // URL = base + release + "/" + path on the server. For example, release "r1" and
                // path "pkg/a.zip" give _mimeRioCDN + "r1/pkg/a.zip".
                string location = _mimeRioCDN;
                location = location + relver + "/";
                location = location + a.CDNRelativePath;

                // Every server path has to stay inside the download folder. A path using ".." to
                // climb out stops the install before any archive for it is fetched.
                if (!isInsideFolder(DesktopLinks.DownloadDirectory, DesktopLinks.DownloadDirectory + Path.DirectorySeparatorChar + a.CDNRelativePath))
                {
                    string perr = "Invalid file path in install file: " + a.CDNRelativePath;
                    rollBackWithError(perr, perr, DesktopLinks.DownloadDirectory, null, null);
                    return false;
                }

                string txt = String.Format("Download ({0}/{1}) : {2}", i, rel.Count, a.CDNRelativePath);

                setLabelText(lbStatus, txt); 
                // Progress is counted in files, so with 4 archives the bar shows 25, 50, 75 and
                // 100.
                progress(i, rel.Count);

                Program.Log("Download file: " + location);
                
                // A null file name is passed here, unlike the named manifest and version
                // downloads; the extract pass later looks for each archive at the download folder
                // plus its server path.
                err = FileDownloader.DownLoadFile(location,DesktopLinks.DownloadDirectory,null,_ftpuser,_ftppassword);

                if (!string.IsNullOrEmpty(err))
                {
                    rollBackWithError("ERROR: downloading: " + err + " ("+location+")", "Error downloading: "+location, DesktopLinks.DownloadDirectory, null, null);
                    return false;
                }
            }

            // GetRandomFileName returns an 8.3 name such as "abcdefgh.ijk"; dropping the extension
            // leaves an 8-character folder name, so each install goes into a fresh folder.
            String newdirname = Path.GetRandomFileName();
            newdirname = Path.GetFileNameWithoutExtension(newdirname);

            // The new folder sits directly under the root, next to any earlier install folders.
            String newdir = DesktopLinks.RootDirectory;
            newdir = newdir + "\\" + newdirname;

            // If creation fails, the rollback is still given newdir, so it tries to remove any
            // part of it that exists.
            if (!dirExistsOrCreate(newdir))
            {
                rollBackWithError("Did not create new install directory: " + newdir, "Did not create new install directory: " + newdir, DesktopLinks.DownloadDirectory, newdir, null);
                return false;
            }

            i = 0;

            resetProgressBarPercent(progBar1);

            foreach (ReleaseFileList a in rel)
            {
                if (_iscancelled)
                {
                    rollBack(DesktopLinks.DownloadDirectory, newdir);
                    return false;
                }

                // Builds the same path the first pass downloaded to. For example, "D:\dl" with
                // "pkg\a.zip" gives "D:\dl\pkg\a.zip".
                string mysrcfile = DesktopLinks.DownloadDirectory;
                if (!mysrcfile.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    mysrcfile += Path.DirectorySeparatorChar;
                }
                mysrcfile += a.CDNRelativePath;

                i++;
                string txt = String.Format("Unzipping ({0}/{1}) : {2}",i,rel.Count,a.CDNRelativePath);

                setLabelText(lbStatus, txt);
                progress(i, rel.Count);
           
                int trys=0;
                string emsg="";

                // Waits for the archive to exist, downloading it again when it is missing. The
                // first and second misses each trigger one redownload, and the third miss fails,
                // so at most two redownloads happen.
                while(true)
                {
                    if (File.Exists(mysrcfile))
                    {
                        break;
                    }

                    emsg = "Did not find zip: " + mysrcfile;

                    Program.Log(emsg);
                    trys++;

                    // The check after the second redownload is the last chance before the
                    // rollback.
                    if (trys == 3)
                    {
                        rollBackWithError(emsg, emsg, DesktopLinks.DownloadDirectory, newdir,null);
                        return false;
                    }

                    // The result is ignored here; the next pass of the loop checks whether the
                    // file arrived.
                    RedownloadFile(relver, a);
                }

                string mydestsubdir = "";
                // RelativePath is appended to newdir without a separator, so it has to start with
                // one. For example, "\bin\x.dll" gives reldir "\bin" and the target folder newdir
                // + "\bin".
                string reldir = Path.GetDirectoryName(a.RelativePath);

                // The target folder has to resolve inside the new install folder, which rejects
                // entries that climb out with "..".
                if (!isInsideFolder(newdir, newdir + reldir))
                {
                    string perr = "Invalid file path in install file: " + a.RelativePath;
                    rollBackWithError(perr, perr, DesktopLinks.DownloadDirectory, newdir, null);
                    return false;
                }

                // A reldir of exactly two backslash characters extracts straight into newdir. Any
                // other value has its folder created first and is then used as the extraction
                // subfolder.
                if (!"\\\\".Equals(reldir))
                {
                    if (!dirExistsOrCreate(newdir + reldir))
                    {
                        string er = "Could not create dir: " + newdir + reldir;
                        rollBackWithError(er, er, DesktopLinks.DownloadDirectory, newdir,null);
                        return false;
                    }

                    mydestsubdir = reldir;
                }

                // The counter is reused for up to three extraction attempts per archive.
                trys=0;

                while (true)
                {
                    try
                    {
                        Program.Log("Unzip file: " + mysrcfile + " -> " + newdir + mydestsubdir + " Rel Name:" + a.RelativePath);
                        // The whole archive is extracted into the target folder, keeping its
                        // internal folder layout.
                        System.IO.Compression.ZipFile.ExtractToDirectory(mysrcfile, newdir + mydestsubdir);
                        break;
                    }
                    catch (Exception e)
                    {
                        // The first two failures delete the target file, download the archive
                        // again and retry; the third failure is diagnosed and rolls back.
                        trys++;

                        if (trys < 3)
                        {
                            // ExtractToDirectory overwrites nothing: the part of the file that it wrote goes first.
                            try
                            {
                                File.Delete(newdir + a.RelativePath);
                            }
                            catch
                            {
                            }

                            //try to redownload
                            string ret = RedownloadFile(relver, a);

                            // A failed redownload is only logged; the retry then goes ahead with
                            // whatever file is there.
                            if (!string.IsNullOrEmpty(ret))
                            {
                                Program.Log("Error redownloading  " + mysrcfile + " -> " + newdir + mydestsubdir + " Rel Name:" + a.RelativePath);
                                Program.Log(ret);
                            }

                            continue;
                        }

                        // Diagnoses the third failure by reading the archive as text, to tell a
                        // web page served in place of the archive from an ordinary corrupt file.
                        string err2 = "";

                        string alltext = "";

                        try
                        {
                            alltext = File.ReadAllText(mysrcfile);
                        }
                        catch
                        {
                            Program.Log("Failed to read contents of " + mysrcfile + ".");
                        }

                        // File.ReadAllText decodes the bytes as UTF-8, so any invalid binary
                        // sequence becomes a replacement character above 127. Real archive content
                        // therefore fails this test, while a plain HTML page passes.
                        bool isAscii = alltext.All(c => c < 128);

                        // Both conditions are needed: empty text counts as all ASCII but contains
                        // no "<html>", so it falls through to the generic message.
                        if (isAscii == true && alltext.Contains("<html>"))
                        {
                            err2 = "Expected .dd, got .html. Is there a Firewall Antivirus blocking the download?";
                            Program.Log(err2);
                        }
                        else
                        {
                            err2 = "Could not unzip: " + mysrcfile;
                        }

                        // A copy of the decoded text goes to a temp folder for inspection. A
                        // failure to write it is only logged and does not change the result.
                        if (!String.IsNullOrEmpty(alltext))
                        {
                            try
                            {
                                String copiedFileDir = Directory.CreateDirectory(Path.GetTempPath() + "MimeRioFailedInstallFiles").FullName;
                                // Path.Combine returns the second part unchanged when it is
                                // rooted, so the check below is what keeps the copy inside the
                                // folder.
                                string copiedFile = Path.Combine(copiedFileDir, a.CDNRelativePath);

                                if (!isInsideFolder(copiedFileDir, copiedFile))
                                {
                                    throw new IOException("Invalid file path: " + a.CDNRelativePath);
                                }

                                File.WriteAllText(copiedFile, alltext);
                            }
                            catch
                            {
                                Program.Log("Failed to copy " + mysrcfile + " to MimeRioFailedInstallFiles folder");
                            }
                            
                        }

                        // The user sees err2, while the log gets the original exception's message
                        // and stack.
                        rollBackWithError(e.Message, err2, DesktopLinks.DownloadDirectory, newdir,e);
                        return false;
                    }
                }
            }

            i = 0;

            resetProgressBarPercent(progBar1);

            // Third pass: hashes each extracted file and compares it byte by byte with the
            // manifest's SHA-1. Any mismatch removes the new install.
            foreach (ReleaseFileList a in rel)
            {
                if (_iscancelled)
                {
                    rollBack(DesktopLinks.DownloadDirectory, newdir);
                    return false;
                }

                // This is the same concatenation, with no separator, that the extract pass relied
                // on.
                string mysrcfile = newdir + a.RelativePath;

                if (!isInsideFolder(newdir, mysrcfile))
                {
                    string perr = "Invalid file path in install file: " + a.RelativePath;
                    rollBackWithError(perr, perr, DesktopLinks.DownloadDirectory, newdir, null);
                    return false;
                }

                i++;
                string txt = String.Format("Verify ({0}/{1}) : {2}", i, rel.Count, a.RelativePath);
                
                setLabelText(lbStatus, txt);
                progress(i, rel.Count);

                // SequenceEqual compares the 20-byte digests one byte at a time.
                if (!SHA1HashGet(mysrcfile).SequenceEqual(a.SHA1Hash))
                {
                    string e = "ERROR: SHA HASH MISMATCH: " + mysrcfile;
                    rollBackWithError(e, e, DesktopLinks.DownloadDirectory, newdir, null);
                    return false;
                }
            }

            // Clears out what the previous install left behind. Its current folder is always
            // removed. Unless Reinit is set, its last-known-good and previous-good folders and the
            // state file are removed too, so the new state starts with no rollback history.
            if (File.Exists(savFile))
            {
                InstallInfoProto ip = ProtoSingletonHelper.ProtoSerializer<InstallInfoProto>(File.ReadAllBytes(savFile));

                if (ip != null)
                {
                    try
                    {
                        clearFolder(ip.CurrentPath);
                    }
                    catch
                    {
                    }

                    try
                    {
                        Directory.Delete(ip.CurrentPath);
                    }
                    catch
                    {
                    }

                    // With Reinit, the older folders and the state file survive, and the state
                    // saved below carries their last-known-good and previous-good entries forward.
                    if (!RunParms.Reinit)
                    {
                        try
                        {
                            clearFolder(ip.LastKnownGood);
                        }
                        catch
                        {
                        }

                        try
                        {
                            Directory.Delete(ip.LastKnownGood);
                        }
                        catch
                        {
                        }

                        try
                        {
                            clearFolder(ip.PreviousGood);
                        }
                        catch
                        {
                        }

                        try
                        {
                            Directory.Delete(ip.PreviousGood);
                        }
                        catch
                        {
                        }
                    }
                }

                // When the state file is deleted here, ip_read stays null at the save below.
                if (!RunParms.Reinit)
                {
                    try
                    {
                        File.Delete(savFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

                     
            // Existing shortcuts are removed before new ones are made; a failed unpin is only
            // logged.
            if (!DesktopLinks.UnPinDesktopLink())
            {
                Program.Log(DesktopLinks.Error);
            }

            DesktopLinks.DeleteDesktopLink();
            DesktopLinks.DeleteStartMenuLink();
            DesktopLinks.DeleteSubMenuLinks();

            setLabelText(lbStatus, "Creating Icons and startup");

            // The path of the running installer, rebuilt from the folder of the executing
            // assembly.
            string runningexe = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            runningexe += "\\" + "ZallaDor.exe";

            Program.Log("Creating links / icons");

            // An icon file left in the root by an earlier install is deleted, and failure is
            // ignored.
            string oldiconfile = DesktopLinks.RootDirectory + "\\" + "MimeRio_Icon.ico";

            if (File.Exists(oldiconfile))
            {
                try
                {
                    File.Delete(oldiconfile);
                }
                catch
                {
                }
            } 
            
            // This is the last cancel checkpoint; past it, the install runs through to the end.
            if( _iscancelled )
            {
                rollBack(DesktopLinks.DownloadDirectory, newdir);
                return false;
            }

            DesktopLinks.DeleteIcon();

            // Failing to write the icon is fatal, because the shortcuts created below depend on
            // it.
            if (!DesktopLinks.CreateIcon(false) )
            {
                string e = "Could not save icon! " + DesktopLinks.Error;
                rollBackWithError(e, e, DesktopLinks.DownloadDirectory, newdir, null);
                return false;
            }

            // The stub that runs this install from the root folder stays where it is.
            string sep = Path.DirectorySeparatorChar.ToString();
            // Both paths are compared with backslashes turned into the platform separator and with
            // case ignored.
            bool runningstub = runningexe.Replace("\\", sep).Equals(DesktopLinks.InstallerStub.Replace("\\", sep), StringComparison.InvariantCultureIgnoreCase);

            // When run from anywhere else, the old stub is replaced with the running executable,
            // so the uninstall command registered below points at this copy.
            if (!runningstub)
            {
                DesktopLinks.DeleteInstallerStub();
            }

            try
            {
                if (!runningstub)
                {
                    // File.Copy without overwrite would throw on an existing file, which is why
                    // the stub is deleted first.
                    File.Copy(runningexe, DesktopLinks.InstallerStub);
                }
            }
            catch (Exception)
            {
                string e = "Could not install ZallaDor";
                rollBackWithError(e,e, DesktopLinks.DownloadDirectory, newdir, null);
                return false;
            }

            // Only a failed desktop shortcut aborts the install; failures to pin or to create
            // Start menu links are only logged.
            if (!DesktopLinks.CreateDesktopLink())
            {
                string e = "Could not install ZallaDor";
                e=e+" "+DesktopLinks.Error;

                rollBackWithError(e, e, DesktopLinks.DownloadDirectory, newdir, null);
                return false;
            }

            if (!DesktopLinks.PinDesktopLink())
             {
                 Program.Log("Could not PIN to task bar" + " " + DesktopLinks.Error);
             }

                if (!DesktopLinks.CreateStartMenuLink())
                {
                Program.Log("Could not install create start menu link" + " " + DesktopLinks.Error);
                }

                if (!DesktopLinks.CreateStartMenuSubLinks())
                {
                Program.Log("Could not install create start menu sub link" + " " + DesktopLinks.Error);
                }

                // The new state records newdir and the release name as current. Only when the old
                // state file survived, as with Reinit, are its LastKnownGood and PreviousGood
                // carried over; the old current is not moved into them.
                InstallInfoProto ip_write = new InstallInfoProto();
            InstallInfoProto ip_read = null;

            Program.Log("SAVE PROTO");

            try
            {
                // The file exists here only in the Reinit case, since the code above deleted it
                // otherwise.
                if (File.Exists(savFile))
                {
                    ip_read = ProtoSingletonHelper.ProtoSerializer<InstallInfoProto>(File.ReadAllBytes(savFile));
                }

                ip_write.CurrentPath = newdir;
                ip_write.CurrentPathVersion = relver;

                // For example, an old state with LastKnownGood=B and PreviousGood=C, plus new
                // folder N, gives Current=N, LastKnownGood=B and PreviousGood=C.
                if (ip_read != null)
                {
                    ip_write.LastKnownGood = ip_read.LastKnownGood;
                    ip_write.PreviousGood = ip_read.PreviousGood;

                    ip_write.LastKnownGoodVersion = ip_read.LastKnownGoodVersion;
                    ip_write.PreviousGoodVersion = ip_read.PreviousGoodVersion;
                }

                // A failed save rolls back the whole install, because without the state file there
                // is no record of newdir.
                ProtoSingletonHelper.ProtoSerializer<InstallInfoProto>(ip_write, savFile);
            }
            catch (Exception e)
            {
                string emsg = "Error saving install info: " + e.Message;
                rollBackWithError(emsg, emsg, DesktopLinks.DownloadDirectory, newdir, e);
                return false;
            }

            try
            {
                // Writes the uninstall entry, whose uninstall command is the stub with the "-u"
                // switch; any registry error is ignored.
                RegisterControlPanelProgram("MimeRio", DesktopLinks.RootDirectory, DesktopLinks.IconPath, DesktopLinks.InstallerStub + " -u", "MimeRio", relver);
            }
            catch (Exception)
            {
            }
 
            setLabelText(lbStatus, "Installed!");

            // The downloaded archives are removed once the install succeeds, and the folder itself
            // stays.
            clearDownloadDirectory(DesktopLinks.DownloadDirectory);

            // The installed program starts before the installer closes.
            startMimerio(newdir);

            // Both flags are set so that a Cancel click arriving now just closes the window.
            _ftprunning = false;
            _ftpdone = true;

            Program.Log("Done Install");

            // The window closes through Invoke, and the worker thread returns once Close has run.
            formClose(this);

            return true;
        }

        /// <summary>
        /// Deletes the named application's entry under the per-user uninstall key, if it exists.
        /// </summary>
        public static void RemoveControlPanelProgram(string applicationName)
        {
            string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            // OpenSubKey returns null when the parent key is missing, and the next line then
            // throws to the caller; fsUninstall catches that.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(uninstallKey, true);
            RegistryKey skey = rk.OpenSubKey(applicationName);
            // The subkey is opened only to test whether it exists, and it is closed before
            // DeleteSubKey.
            if (skey != null) { skey.Close(); rk.DeleteSubKey(applicationName); }
            rk.Close();
        }

        /// <summary>
        /// Creates or updates the per-user uninstall entry with its name, publisher, location,
        /// icon, uninstall command, version and an eight-digit year-month-day install date. Any
        /// exception reaches the caller, and NewInstall ignores it.
        /// </summary>
        public void RegisterControlPanelProgram(string appName,string installLocation,string displayicon, string uninstallString,string publisher,string version)
        {
            try
            {
                string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(uninstallKey, true);
                // CreateSubKey also opens a key that already exists, so a reinstall overwrites the
                // earlier values.
                RegistryKey sk1 = rk.CreateSubKey(appName);

                sk1.SetValue("DisplayName", appName, RegistryValueKind.String);
                sk1.SetValue("Publisher", publisher, RegistryValueKind.String);
                // The location and the uninstall command are stored as expandable strings, so
                // environment variables in them expand when they are read.
                sk1.SetValue("InstallLocation", installLocation, RegistryValueKind.ExpandString);
                sk1.SetValue("DisplayIcon", displayicon, RegistryValueKind.String);
                sk1.SetValue("UninstallString", uninstallString, RegistryValueKind.ExpandString);
                sk1.SetValue("DisplayVersion", version, RegistryValueKind.String);
                sk1.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                sk1.Close();
                rk.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
