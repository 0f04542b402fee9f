/*
 * Keeps one shared updater state that a view can bind to, and runs the update steps on background
 * threads. A run starts on a BackgroundWorker. StartDownloadFilesList first calls Refresh and
 * waits for any self-update check. It then downloads files.xml from the chosen channel and fills
 * the static _files map of relative path to expected MD5. StartUpdateSystem walks that map and
 * downloads and unpacks each missing or changed file, and AutoStartGame may then launch the game.
 * Every download goes through the one WebClient and the _downloadDone event, so the calling thread
 * blocks until FileCompleted signals, and the Cancel field and button-state properties are shared
 * between the UI and these threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Xml;
using JetBrains.Annotations;
using GameUpdater.Zip.Zip;
using ICSharpCode.SharpZipLib.Zip;

namespace GameUpdater {
    /// <summary>
    /// Singleton reached through Instance. The private constructor means every caller shares the
    /// same progress values, button flags, file list and WebClient.
    /// </summary>
    public sealed class Download : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Set from outside to request a stop. It is read between files, before and after each
        /// download attempt, and in ProgressChanged, which then calls CancelAsync on the running
        /// download. The reset paths such as setCancel put it back to false.
        /// </summary>
        public bool Cancel;
        private bool _game;

        /// <summary>
        /// Raises PropertyChanged with the property name. Every setter below returns early when the
        /// value is unchanged, so listeners hear only real changes.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        private void NotifyPropertyChanged(string info) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public bool Login {
            get { return _login; }
            set {
                if (value == _login) return;
                _login = value;
                NotifyPropertyChanged("Login");
            }
        }

        public bool Game {
            get { return _game; }
            set {
                if (value == _game) return;
                _game = value;
                NotifyPropertyChanged("Game");
            }
        }

        public string Online {
            get { return _online; }
            set {
                if (value == _online) return;
                _online = value;
                NotifyPropertyChanged("Online");
            }
        }

        public string Label {
            get { return _label; }
            set {
                if (value == _label) return;
                _label = value;
                NotifyPropertyChanged("Label");
            }
        }

        public string Percent1 {
            get { return _percent1; }
            set {
                if (value == _percent1) return;
                _percent1 = value;
                NotifyPropertyChanged("Percent1");
            }
        }

        public string Percent2 {
            get { return _percent2; }
            set {
                if (value == _percent2) return;
                _percent2 = value;
                NotifyPropertyChanged("Percent2");
            }
        }

        /// <summary>
        /// Progress of the current single download, fed by ProgressChanged and set to 100 by
        /// FileCompleted.
        /// </summary>
        public int Value1 {
            get { return _value1; }
            set {
                if (value == _value1) return;
                _value1 = value;
                // With Maximum1 at its default of 100, which StartUpdateSystem also sets,
                // 100/100*40 gives "40%".
                Percent1 = (_maxValue1/100*_value1) + "%";
                NotifyPropertyChanged("Value1");
            }
        }

        /// <summary>
        /// Number of files processed so far in StartUpdateSystem. Percent2 uses integer math, so 3
        /// of 12 files gives 3*100/12 = 25%. Maximum2 must be nonzero whenever Value2 changes, or
        /// the division throws.
        /// </summary>
        public int Value2 {
            get { return _value2; }
            set {
                if (value == _value2) return;
                _value2 = value;
                Percent2 = (_value2*100/_maxValue2) + "%";
                NotifyPropertyChanged("Value2");
            }
        }

        public int Maximum1 {
            get { return _maxValue1; }
            set {
                if (value == _maxValue1) return;
                _maxValue1 = value;
                NotifyPropertyChanged("Maximum1");
            }
        }

        public int Maximum2 {
            get { return _maxValue2; }
            set {
                if (value == _maxValue2) return;
                _maxValue2 = value;
                NotifyPropertyChanged("Maximum2");
            }
        }
        /// <summary>
        /// Starts with the check and start buttons enabled and Cancel disabled. The two handlers
        /// are attached once to the single WebClient that every download reuses, and FileCompleted
        /// is what releases the waits in downloadFile and CheckSelf.
        /// </summary>
        private Download() {
            CancelActive = false;
            SimpleCheckActive = true;
            FullCheckActive = true;
            StartActive = true;
            _myWebClient.DownloadProgressChanged += ProgressChanged;
            _myWebClient.DownloadFileCompleted += FileCompleted;
        }
        /// <summary>
        /// volatile so that the unlocked first check in Instance sees a fully built object.
        /// </summary>
        private static volatile Download _instance;
        private string _label;
        private bool _login;
        private int _value1;
        private int _value2;
        private bool _cancelActive;
        private bool _simpleCheckActive;
        private bool _fullCheckActive;
        private bool _startActive;
        private bool _animStarted;
        private bool _statusStarted;
        private bool _selfCheck;
        /// <summary>
        /// Signalled by FileCompleted, or by the catch in CheckSelf. It is Reset before each
        /// download and waited on right after, which pairs one wait with one completion.
        /// </summary>
        private readonly ManualResetEvent _downloadDone = new ManualResetEvent(false);
        private readonly WebClient _myWebClient = new WebClient();
        /// <summary>
        /// Written by FileCompleted when a download ends and read by the waiter after _downloadDone
        /// is set. downloadFile clears it before each attempt.
        /// </summary>
        private bool _download_error;
        /// <summary>
        /// Base URL of the channel whose files.xml was last loaded. StartUpdateSystem appends each
        /// file's relative URL to it.
        /// </summary>
        private string _download_url;
        /// <summary>
        /// Cleared from outside to abort the countdown in AutoStartGame, which checks it once per
        /// second.
        /// </summary>
        public bool Autostart = true;
        private string _online = "";
        private string _percent1 = "0%";
        private string _percent2 = "0%";
        private int _maxValue1 = 100;
        private int _maxValue2 = 100;
        /// <summary>
        /// Replaced by each Start method with a fresh worker, so handlers are never added twice to
        /// one worker.
        /// </summary>
        private BackgroundWorker _worker = new BackgroundWorker();

        /// <summary>
        /// Button-enable flags read by the bound view. The update steps switch them together to
        /// match the current phase.
        /// </summary>
        public bool CancelActive {
            get { return _cancelActive; }
            set {
                if (value == _cancelActive) return;
                _cancelActive = value;
                NotifyPropertyChanged("CancelActive");
            }
        }

        public bool SimpleCheckActive {
            get { return _simpleCheckActive; }
            set {
                if (value == _simpleCheckActive) return;
                _simpleCheckActive = value;
                NotifyPropertyChanged("SimpleCheckActive");
            }
        }

        public bool FullCheckActive {
            get { return _fullCheckActive; }
            set {
                if (value == _fullCheckActive) return;
                _fullCheckActive = value;
                NotifyPropertyChanged("FullCheckActive");
            }
        }

        public bool StartActive {
            get { return _startActive; }
            set {
                if (value == _startActive) return;
                _startActive = value;
                NotifyPropertyChanged("StartActive");
            }
        }

        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists yet, and the
        /// second check stops two threads from each building one.
        /// </summary>
        public static Download Instance {
            get {
                if (_instance != null) return _instance;
                lock (SyncRoot)
                {
                    if (_instance == null) _instance = new Download();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Full run; see _worker_DoWorkFull for the order of steps.
        /// </summary>
        public void StartUpdateSystemFull() {
            _worker = new BackgroundWorker {WorkerReportsProgress = true};
            _worker.DoWork += _worker_DoWorkFull;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            _worker.ProgressChanged += _worker_ProgressChanged;

            _worker.RunWorkerAsync();
        }

        public void StartUpdateSystem() {
            _worker = new BackgroundWorker { WorkerReportsProgress = true };
            _worker.DoWork += _worker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            _worker.ProgressChanged += _worker_ProgressChanged;

            _worker.RunWorkerAsync();
        }

        public void StartUpdateOther()
        {
            _worker = new BackgroundWorker { WorkerReportsProgress = true };
            _worker.DoWork += _worker_DoWorkOther;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            _worker.ProgressChanged += _worker_ProgressChanged;

            _worker.RunWorkerAsync();
        }

        void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            
        }

        /// <summary>
        /// Runs after any DoWork path ends, including an early return, and fills the file bar to
        /// the list size.
        /// </summary>
        void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            Value2 = _files.Count;
        }

        /// <summary>
        /// Fast path: load the fast-channel list, then check and fetch its files. Each step that
        /// returns false stops the chain before the game can autostart.
        /// </summary>
        void _worker_DoWork(object sender, DoWorkEventArgs e) {
            if (!StartDownloadFilesList(false)) return;
            if (!StartUpdateSystem(true)) return;
            AutoStartGame();
        }

        /// <summary>
        /// Runs two passes: the full-channel list with onlySystem false, then the fast-channel list
        /// with onlySystem true. The flag chooses which reserve channel StartUpdateSystem falls
        /// back to for single files.
        /// </summary>
        void _worker_DoWorkFull(object sender, DoWorkEventArgs e) {
            if (!StartDownloadFilesList(true)) return;
            if (!StartUpdateSystem(false)) return;
            if (!StartDownloadFilesList(false)) return;
            if (!StartUpdateSystem(true)) return;
            AutoStartGame();
        }

        /// <summary>
        /// Same as the fast path but against the other channel. With onlySystem and other both
        /// true, the per-file reserve is the other reserve URL.
        /// </summary>
        void _worker_DoWorkOther(object sender, DoWorkEventArgs e)
        {
            if (!StartDownloadFilesList(false, true)) return;
            if (!StartUpdateSystem(true, true)) return;
            AutoStartGame();
        }

        /// <summary>
        /// The message id is looked up through UILanguage. This one-argument form clears the %S
        /// substitute.
        /// </summary>
        public void statusLabel(int msg)
        {
            lastMsg = msg;
            statusS = null;
            reloadStatus();
        }

        public void statusLabel(int msg, string s)
        {
            lastMsg = msg;
            statusS = s;
            reloadStatus();
        }

        /// <summary>
        /// Rebuilds Label from the stored lastMsg and statusS, so calling it again re-renders the
        /// current message. A null statusS makes Replace remove %S from the text.
        /// </summary>
        public void reloadStatus()
        {
            Label = UILanguage.GetVariable(lastMsg).Replace("%S", statusS);
        }

        /// <summary>
        /// Counts down autoStartDelay seconds and shows the seconds left; with 5 it shows 5, 4, 3,
        /// 2, 1, then message 3. It returns early if autoStart is off or Autostart is cleared
        /// during the countdown, and otherwise launches the game and kills the updater process.
        /// </summary>
        public void AutoStartGame()
        {
            if (!Globals.autoStart) return;
            int i;
            for (i = 0; i < Globals.autoStartDelay; i++)
            {
                if (!Autostart)
                {
                    return;
                }
                statusLabel(2, (Globals.autoStartDelay - i) + "");
                Thread.Sleep(1000);
            }
            statusLabel(3);
            MainWindow.StartGame();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Polls the login server every autorefresInterval seconds while useAutorefresh holds. If
        /// the flag is false the loop never runs and Login keeps its value.
        /// </summary>
        public void pingLogin() {
            while (Globals.useAutorefresh)
            {
                Login = ping(Globals.loginServerAddr);
                Thread.Sleep(Globals.autorefresInterval*1000);
            }
        }

        public void pingGame()
        {
            while (Globals.useAutorefresh)
            {
                Game = ping(Globals.gameServerAddr);
                Thread.Sleep(Globals.autorefresInterval * 1000);
            }
        }


        /// <summary>
        /// Each cycle makes up to 10 tries to read an integer from txtOnlineURL. A null or
        /// non-numeric body makes Int32.Parse throw and counts as a failed try. If all 10 fail,
        /// Online keeps its previous text, which starts as ---.
        /// </summary>
        public void pingOnline()
        {
            Online = "---";
            while (Globals.useAutorefresh)
            {
                int online = -1;
                int check = 0;
                while (online < 0 && check < 10)
                {
                    check++;
                    try
                    {
                        string s = GetWebString(Globals.txtOnlineURL);
                        online = Int32.Parse(s);
                    }
                    catch
                    {
                        online = -1;
                    }
                }
                // Int32.MaxValue itself is excluded, so it is never shown.
                if (online >= 0 && online < Int32.MaxValue) Online = online.ToString();
                Thread.Sleep(Globals.autorefresInterval * 1000);
            }
        }
        private string _animation = "";

        public string Animation {
            get { return _animation; }
            set {
                if (value == _animation) return;
                _animation = value;
                NotifyPropertyChanged("Animation");
            }
        }

        /// <summary>
        /// Cycles frames images/anim/1.png up to animCount, pausing animDelay milliseconds each,
        /// for the life of the process. It runs on a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        public void animThread()
        {
            while (true)
            {
                for (int i = 1; i <= Globals.animCount; i++)
                {
                    Animation = "images/anim/" + i + ".png";
                    Thread.Sleep(Globals.animDelay);
                }
            }
        }

        /// <summary>
        /// Starts each enabled helper on a background thread. The status pollers are guarded by
        /// _statusStarted, the animation by _animStarted and the self check by _selfCheck.
        /// selfThread clears _selfCheck when it finishes, so a later Refresh runs the self check
        /// again. StartDownloadFilesList calls this on every run, which starts the self check
        /// before any list download.
        /// </summary>
        public void Refresh() {
            if (Globals.useLoginStatus && !_statusStarted)
            {
                var ts = new ThreadStart(pingLogin);
                var t = new Thread(ts) { IsBackground = true };
                t.Start();
            }
            if (Globals.useGameStatus && !_statusStarted)
            {
                var ts = new ThreadStart(pingGame);
                var t = new Thread(ts) { IsBackground = true };
                t.Start();
            }
            if (Globals.useOnline && !_statusStarted)
            {
                var ts = new ThreadStart(pingOnline);
                var t = new Thread(ts) { IsBackground = true };
                t.Start();
            }
            // The status threads run for as long as useAutorefresh holds, so they start once.
            if (Globals.useAutorefresh) _statusStarted = true;
            if (Globals.useAnimation && !_animStarted)
            {
                _animStarted = true;
                var ts = new ThreadStart(animThread);
                var t = new Thread(ts) { IsBackground = true };
                t.Start();
            }
            if (Globals.selfUpdate && !_selfCheck)
            {
                _selfCheck = true;
                var ts = new ThreadStart(selfThread);
                var t = new Thread(ts) { IsBackground = true };
                t.Start();
            }
        }

        /// <summary>
        /// Disables every button while CheckSelf runs. A false result means either a failure or
        /// that a new updater was launched, and both end this process. Only a matching version
        /// reaches the lines that re-enable the buttons and clear _selfCheck, which releases the
        /// wait in StartDownloadFilesList.
        /// </summary>
        public void selfThread()
        {
            Cancel = false;
            CancelActive = false;
            SimpleCheckActive = false;
            FullCheckActive = false;
            StartActive = false;
            if (!CheckSelf())
            {
                Environment.Exit(0);
            }
            Cancel = false;
            CancelActive = false;
            SimpleCheckActive = true;
            FullCheckActive = true;
            StartActive = true;
            _selfCheck = false;
        }

        /// <summary>
        /// Returns true only when the remote version text equals Globals.currentVersion exactly as
        /// an ordinal match, so extra whitespace in the served text counts as a new version. On a
        /// match, a leftover new.&lt;exe&gt; in the base directory is deleted. Otherwise it
        /// downloads the new updater, optionally unpacks it from a password zip, starts
        /// new.&lt;exe&gt; and kills this process.
        /// </summary>
        public bool CheckSelf()
        {
            bool isUpdaterURL;

            string appExeName = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
            var tmpFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "new." + appExeName);
            string remoteVersion = GetWebString(Globals.txtVersionURL);
            // The reserve version URL is tried only when the primary returns null, which is how
            // GetWebString reports any failure.
            if (remoteVersion == null && Globals.useReservUpdate) remoteVersion = GetWebString(Globals.reserv_txtVersionURL);
            if (remoteVersion == null)
            {
                statusLabel(5);
                Cancel = false;
                CancelActive = false;
                SimpleCheckActive = false;
                FullCheckActive = false;
                StartActive = false;
                return false;
            }

            if (Globals.currentVersion == remoteVersion)
            {
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
                return true;
            }

            statusLabel(4);
            // File.Delete does not throw for a missing file, so the catch covers a file that
            // exists but cannot be deleted, for example one still held open.
            try {
                File.Delete("new." + appExeName);
            } catch {
                statusLabel(5);
                Cancel = false;
                CancelActive = false;
                SimpleCheckActive = false;
                FullCheckActive = false;
                StartActive = false;
                return false;
            }

            var newUpdaterUrl = Globals.updaterURL;
            // A HEAD request checks that the URL answers within 5 seconds before any download
            // begins.
            isUpdaterURL = IsUrlExist(newUpdaterUrl, 5000);

            if(!isUpdaterURL && Globals.useReservUpdate)
            {
                newUpdaterUrl = Globals.reserv_updaterURL;

                if(IsUrlExist(newUpdaterUrl, 5000)) isUpdaterURL = true;
            }

            if(isUpdaterURL)
            {
                _downloadDone.Reset();
                _download_error = false;

                // The download is started from a pool task. If DownloadFileAsync throws at once no
                // completion event will fire, so the catch sets _downloadDone itself to release
                // the WaitOne below.
                Task.Factory.StartNew(() => {
                    try
                    {
                        _myWebClient.DownloadFileAsync(new Uri(newUpdaterUrl), Globals.selfArchive ? appExeName + ".zip" : "new." + appExeName);
                    } catch(Exception) {
                        isUpdaterURL = false;
                        _downloadDone.Set();
                    }
                });

                // Blocks until FileCompleted or the catch above signals. An error reported by
                // FileCompleted turns into a failed check.
                _downloadDone.WaitOne();
                if (_download_error) isUpdaterURL = false;
            }

            if(!isUpdaterURL)
            {
                statusLabel(5);
                Cancel = false;
                CancelActive = false;
                SimpleCheckActive = false;
                FullCheckActive = false;
                StartActive = false;
                return false;
            }

            // With selfArchive the downloaded file is the zip, and unpacking it into the base
            // directory has to produce new.<exe> for the launch below to find it. unzipFile
            // deletes the zip on success.
            if (Globals.selfArchive) {
                string newSelfArchive = appExeName + ".zip";

                unzipFile(newSelfArchive, AppDomain.CurrentDomain.BaseDirectory, Globals.selfPassword);
            }

            // The runas verb asks Windows to start the new updater elevated. UseShellExecute must
            // be true for a verb to apply.
            var updateProcess = new ProcessStartInfo {Verb = "runas", FileName = tmpFile, UseShellExecute = true};

            Process.Start(updateProcess);

            Process.GetCurrentProcess().Kill();
            return false;
        }

        /// <summary>
        /// Any failure, such as a timeout, a DNS error or an HTTP error status that makes
        /// GetResponse throw, returns false. A successful HEAD response is closed at once.
        /// </summary>
        public bool IsUrlExist(string url, int timeOutMs = 5000)
        {
            var webRequest = WebRequest.Create(url);
            webRequest.Method = "HEAD";
            webRequest.Timeout = timeOutMs;

            try
            {
                var webResponse = webRequest.GetResponse();
                webResponse.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the full, other or fast channel, in that priority, downloads its files.xml into
        /// update.xml and rebuilds _files from it. On a primary failure that is not a cancel, it
        /// retries the matching reserve channel when useReservUpdate is set. update.xml is deleted
        /// on every exit, and the method returns false on cancel or failure after setting status
        /// and buttons.
        /// </summary>
        public bool StartDownloadFilesList(bool full, bool other = false) {
            string xmlPath = "update.xml";
            // The reader reads update.xml in the loop below, after the download has written it.
            // With XmlResolver null it does not fetch external resources such as a DTD.
            var reader = new XmlTextReader(xmlPath);
            reader.XmlResolver = null;
            // Refresh may start the self check. The wait that follows holds the list download
            // until selfThread clears _selfCheck, and when the updater is outdated the wait never
            // ends, because the process is replaced.
            Refresh();
            while (_selfCheck) Thread.Sleep(200);
            if (full) {
                _download_url = Globals.fullUpdateURL;
            }
            else if (other)
            {
                _download_url = Globals.otherUpdateURL;
            }
            else {
                _download_url = Globals.fastUpdateURL;
            }

            try {
                if (!downloadFile(_download_url + "files.xml", xmlPath)) {
                    if (Cancel) {
                        statusLabel(1);
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + xmlPath);
                        return setCancel();
                    }
                    if (Globals.useReservUpdate) {
                        if (full) {
                            _download_url = Globals.reserv_fullUpdateURL;
                        } else if (other)
                        {
                            _download_url = Globals.reserv_otherUpdateURL;
                        }
                        else {
                            _download_url = Globals.reserv_fastUpdateURL;
                        }
                        if (!downloadFile(_download_url + "files.xml", xmlPath)) {
                            if (Cancel) {
                                statusLabel(1);
                                File.Delete(AppDomain.CurrentDomain.BaseDirectory + xmlPath);
                                return setCancel();
                            }

                            statusLabel(6);
                            File.Delete(AppDomain.CurrentDomain.BaseDirectory + xmlPath);
                            return setCancel();
                        }
                    }
                    else {
                        statusLabel(6);
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + xmlPath);
                        return setCancel();
                    }
                }
                // Each set element gives its first attribute as the key, a relative path, and its
                // second as the expected MD5, so attribute order in files.xml matters. A set
                // element with fewer than two attributes, or a repeated key, throws and lands in
                // the catch below with status 6.
                _files = new Dictionary<string, string>();
                List<String> keyVal;
                while (reader.Read()) {
                    switch (reader.NodeType) {
                        case XmlNodeType.Element:
                            if (reader.Name.Equals("set")) {
                                keyVal = new List<String>();
                                while (reader.MoveToNextAttribute()) {
                                    keyVal.Add(reader.Value);
                                }
                                _files.Add(keyVal[0], keyVal[1]);
                            }
                            break;
                    }
                }
                reader.Close();
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + xmlPath);
                return true;
            }
            catch (Exception) {
                // Unlike setCancel, this path leaves Start disabled.
                reader.Close();
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + xmlPath);
                statusLabel(6);
                Cancel = false;
                CancelActive = false;
                SimpleCheckActive = true;
                FullCheckActive = true;
                StartActive = false;
                return false;
            }
        }

        /// <summary>
        /// Cancels whichever download the shared WebClient is running. The completion event still
        /// fires, so FileCompleted releases any waiter.
        /// </summary>
        public void stopDownload() {
            _myWebClient.CancelAsync();
        }

        /// <summary>
        /// Resets Cancel and the buttons after a cancelled or failed step and always returns false,
        /// so callers can write return setCancel(). Start stays disabled when useAutoUpdateOnStart
        /// is set.
        /// </summary>
        private bool setCancel() {
            Cancel = false;
            CancelActive = false;
            SimpleCheckActive = true;
            FullCheckActive = true;
            StartActive = !Globals.useAutoUpdateOnStart;
            return false;
        }

        /// <summary>
        /// Makes up to 3000 tries, sleeping 1 ms between them, until the file opens with
        /// FileMode.Open's default read-write access and no sharing. That open fails while another
        /// handle still holds the file. Returns false if the file never opens or does not exist.
        /// </summary>
        public bool WaitFile(String FileName)
        {
            int cnt = 0;
            bool fileLocked = true;

            FileStream fs = null;
            while (fileLocked && cnt < 3000)
            {
                cnt++;
                try
                {
                    fs = File.Open(FileName, FileMode.Open);
                    if (fs != null) fileLocked = false;
                }
                catch (Exception)
                {
                    fileLocked = true;
                }
                Thread.Sleep(1);
            }
            if (fs != null) fs.Close();

            return !fileLocked;
        }

        /// <summary>
        /// Resets both bars, disables every button except Cancel and deletes each path in
        /// eraseList. For each _files entry it computes the local path and checks that the path
        /// stays under the base directory. Unless softCheck exempts the file, it downloads and
        /// unpacks the file when it is missing or its MD5 differs. onlySystem and other only choose
        /// the reserve channel for per-file retries: full when onlySystem is false, otherwise other
        /// or fast.
        /// </summary>
        public bool StartUpdateSystem(bool onlySystem, bool other = false)
        {
            Value1 = 0;
            Value2 = 0;
            Maximum1 = 100;
            Maximum2 = _files.Count;
            CancelActive = true;
            SimpleCheckActive = false;
            FullCheckActive = false;
            StartActive = false;

            int i;
            // File.Delete does not throw for a missing file, so absent entries pass quietly.
            // Relative entries resolve against the current directory.
            for (i = 0; i < Globals.eraseList.Length; i++) {
                File.Delete(Globals.eraseList[i]);
            }

            foreach (KeyValuePair<string, string> pair in _files) {
                if (Cancel) {
                    statusLabel(1);
                    return setCancel();
                }
                Value2 += 1;
                // Key \data\sub\a.dat gives url /data/sub/a.dat. LastIndexOf finds the backslash
                // at 9, so Substring(1, 9) is data\sub\, path becomes base + data\sub\, filePath
                // becomes base + data\sub\a.dat, and archive adds .zip. The first character of the
                // key is always dropped, and a key with no backslash makes Substring throw.
                var url = pair.Key.Replace("\\", "/");
                var path = AppDomain.CurrentDomain.BaseDirectory + pair.Key.Substring(1, pair.Key.LastIndexOf("\\", StringComparison.Ordinal));
                var filePath = path + url.Substring(url.LastIndexOf("/", StringComparison.Ordinal) + 1);
                var archive = filePath + ".zip";

                // Stops the whole run when a key, for example one containing ..\, resolves outside
                // the base directory.
                if (!IsWithin(AppDomain.CurrentDomain.BaseDirectory, filePath)) {
                    statusLabel(6);
                    return setCancel();
                }

                // Errors here are ignored. CreateDirectory does nothing for a folder that already
                // exists.
                try {
                    Directory.CreateDirectory(path);
                } catch (Exception) {
                }
                statusLabel(7, url);
                var passed = false;
                // softCheck entries are matched against the lowercased path, so only lowercase
                // entries can match. A matching file is never hashed or downloaded, even when it
                // is absent.
                for (i = 0; i < Globals.softCheck.Length; i++)
                {
                    if (filePath.ToLower().Contains(Globals.softCheck[i]))
                    {
                        passed = true;
                        break;
                    }
                }
                if (!passed) {
                    // The expected value is compared with the lowercase hex from
                    // GetMd5HashFromFile, so files.xml must carry lowercase hex for unchanged
                    // files to be skipped.
                    if (!File.Exists(filePath) || GetMd5HashFromFile(filePath) != pair.Value) {
                        statusLabel(8, url);
                        // savePath is the archive's folder without the trailing backslash;
                        // unzipFile adds one before each entry name.
                        var savePath = archive.Substring(0, archive.LastIndexOf("\\", StringComparison.Ordinal));
                        if (!downloadFile(_download_url + url + ".zip", archive)) {
                            if (Cancel) {
                                statusLabel(1);
                                return setCancel();
                            }

                            // The retry uses the same relative url under the reserve channel root.
                            if (Globals.useReservUpdate) {
                                var newChannel = "";
                                if (!onlySystem) {
                                    newChannel = Globals.reserv_fullUpdateURL;
                                } else if (other)
                                {
                                    newChannel = Globals.reserv_otherUpdateURL;
                                }
                                else {
                                    newChannel = Globals.reserv_fastUpdateURL;
                                }

                                if (!downloadFile(newChannel + url + ".zip", archive)) {
                                    if (Cancel) {
                                        statusLabel(1);
                                        return setCancel();
                                    }
                                    statusLabel(6);
                                    return setCancel();
                                }
                            }
                        }
                        if (Cancel)
                        {
                            statusLabel(1);
                            return setCancel();
                        }
                        // Waits until the downloaded archive can be opened exclusively before
                        // unpacking it.
                        if (!WaitFile(archive))
                        {
                            statusLabel(6);
                            return setCancel();
                        }
                        if (!unzipFile(archive, savePath)) {
                            statusLabel(6);
                            return setCancel();
                        }
                    }
                }
            }

            // A Cancel set after the last file still reports a cancel rather than success.
            if (Cancel) {
                statusLabel(1);
                return setCancel();
            }
            CancelActive = false;
            SimpleCheckActive = true;
            FullCheckActive = true;
            StartActive = true;
            statusLabel(9);
            return true;
        }
        private string statusS = "";
        /// <summary>
        /// Makes up to 10 attempts, so a URL that fails every time is tried 10 times before false
        /// is returned. Each attempt resets the event, starts the async download on the shared
        /// WebClient and blocks until FileCompleted signals. Cancel is checked before and after
        /// each attempt, and when set the method returns false without retrying.
        /// </summary>
        private bool downloadFile(string URL, string savePath) {
            var count = 0;
            do {
                _download_error = false;
                if (Cancel) return false;
                count++;
                _downloadDone.Reset();
                _myWebClient.DownloadFileAsync(new Uri(URL), savePath);
                _downloadDone.WaitOne();
                if (Cancel) {
                    return false;
                }
            } while (_download_error && count < 10);
            return !_download_error;
        }

        /// <summary>
        /// Extracts each file entry under savePath, creating folders as needed, and deletes the
        /// archive only after every entry is written. pass is applied only when it is non-empty. An
        /// entry whose name resolves outside savePath aborts with false, leaving earlier entries
        /// written and the archive in place.
        /// </summary>
        private bool unzipFile(string zipPath, string savePath, string pass = null) {
            FileStream fileStreamIn = null;

            try {
                fileStreamIn = File.Open(zipPath, FileMode.Open);
                if (fileStreamIn == null) return false;
                var zipInStream = new ZipInputStream(fileStreamIn);
                if (pass != null && pass != "") {
                    zipInStream.Password = pass;
                }
                var entry = zipInStream.GetNextEntry();
                while (entry != null) {
                    if (entry.IsFile) {
                        var target = String.Format(savePath + "\\{0}", entry.Name);
                        if (!IsWithin(savePath, target)) {
                            fileStreamIn.Close();
                            return false;
                        }
                        var info = new FileInfo(target);
                        if (info.Directory != null && !info.Directory.Exists) {
                            info.Directory.Create();
                        }
                        using (var fileStreamOut = info.Create()) {
                            // The buffer is sized from the current entry's Length. The loop
                            // repeats Read because one call may return fewer bytes than asked.
                            var bytes = new byte[zipInStream.Length];
                            int read = 0, count;
                            while (read < bytes.Length && (count = zipInStream.Read(bytes, read, bytes.Length - read)) > 0) read += count;
                            fileStreamOut.Write(bytes, 0, bytes.Length);
                        }
                    }
                    entry = zipInStream.GetNextEntry();
                }
                zipInStream.Close();
                File.Delete(zipPath);
            }
            catch (Exception) {
                // The input stream is closed on error, and the archive stays on disk.
                if(fileStreamIn != null) fileStreamIn.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares full paths case-insensitively after making sure the root ends with a separator,
        /// so a root of C:\Game does not accept C:\GameData\x. Paths that GetFullPath rejects count
        /// as outside.
        /// </summary>
        private static bool IsWithin(string baseDir, string path) {
            try {
                var root = Path.GetFullPath(baseDir);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Runs whenever a download ends. It records any error before setting the event, so the
        /// released waiter reads the right _download_error.
        /// </summary>
        private void FileCompleted(object sender, AsyncCompletedEventArgs e) {
            if (e.Error != null) _download_error = true;

            _downloadDone.Set();
            Value1 = 100;
        }

        int lastMsg;
        /// <summary>
        /// Cancel is acted on here, so a stop takes effect at the next progress report of the
        /// running download.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
            Value1 = e.ProgressPercentage;
            if (Cancel) _myWebClient.CancelAsync();
        }

        /// <summary>
        /// Replaced as a whole by StartDownloadFilesList and read by StartUpdateSystem and the
        /// worker completion handler.
        /// </summary>
        static Dictionary<string, string> _files = new Dictionary<string, string>();

        /// <summary>
        /// Hashes the whole file with FileShare.ReadWrite, so a file open elsewhere can still be
        /// read. Returns 32 lowercase hex characters, two per byte.
        /// </summary>
        private static string GetMd5HashFromFile(string fileName)
        {
            using (FileStream fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs != null)
                {
                    byte[] hash = new MD5CryptoServiceProvider().ComputeHash(fs);
                    fs.Close();
                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hash)
                    {
                        sb.Append(b.ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the response body, or null on any failure such as a network error or an HTTP
        /// error status; callers treat null as unreachable. It sends fixed browser-like headers and
        /// ru as the accepted language.
        /// </summary>
        public string GetWebString(string url) {
            string source = null;
            try {
                var getRequest = (HttpWebRequest)WebRequest.Create(url);
                getRequest.UserAgent = "Mozila/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; MyIE2;";
                getRequest.Accept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
                getRequest.Headers.Add("Accept-Language", "ru");
                WebResponse getResponse = getRequest.GetResponse();
                using (Stream stream = getResponse.GetResponseStream()) {
                    if (stream != null) using (var sr = new StreamReader(stream)) {
                        source = sr.ReadToEnd();
                    }
                }

                return source;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Treats a server as up when a TCP connection to host:port succeeds. A missing or
        /// non-numeric port, an unreachable host or any other error is swallowed and gives false.
        /// The socket is closed in both cases.
        /// </summary>
        private static bool ping(string server) {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.LingerState = new LingerOption(true, 2);
            socket.NoDelay = true;
            bool connected;
            string[] ip = server.Split(':');
            try {
                try {
                    socket.Connect(ip[0], Int32.Parse(ip[1]));    
                } catch (SocketException) {
                }
                catch (Exception) {
                }
            }
            finally {
                if (socket.Connected) {
                    // сервер доступен
                    socket.Close();
                    connected = true;
                } else {
                    socket.Close();
                    connected = false;
                }
            }
            return connected;
        }
        /// <summary>
        /// Lock object used by Instance while the single Download is first created.
        /// </summary>
        private static readonly object SyncRoot = new Object();
    }
}
