/*
 * Runs Download.Instance's update jobs against an UpdateServer on loopback and checks the status
 * label, the files written under data/ and the exact paths the server was asked for. The
 * constructor points the URLs the tests use at the current server and turns off polling, the
 * reserve list, autostart and the erase and skip lists, so each test turns on only what it needs.
 * Dispose turns polling off, stops the server and removes data/. Run starts a job inside a
 * WorkerEnd so the test can wait for the worker's completion and read its error.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace GameUpdater.Tests {
    /// <summary>
    /// Download's jobs against an update server on loopback. The tests share Download.Instance
    /// and Globals, so they run one at a time, with the current directory at the exe's folder.
    /// A files.xml key such as \data/\a.txt lands in data/ here as on Windows: under Mono the
    /// backslash is part of the file name, \a.txt.
    /// </summary>
    [Collection("Globals")]
    public class DownloadTests : IDisposable {
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private readonly UpdateServer _server = new UpdateServer();
        private readonly Download _download = Download.Instance;

        static DownloadTests() {
            // xunit's AppDomain under Mono leaves out the trailing separator that the program's
            // own start gives BaseDirectory, and Download appends paths to it.
            if (Base.EndsWith("/")) return;
            // Reads the non-public SetupInformationNoCopy property through reflection and relies
            // on it returning the domain's own setup object, so setting ApplicationBase there
            // changes BaseDirectory; if the property is absent, GetValue on the null result
            // throws.
            var setup = (AppDomainSetup)typeof(AppDomain)
                .GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(AppDomain.CurrentDomain);
            setup.ApplicationBase = Base + "/";
            // Base is read back from BaseDirectory rather than built as Base + "/", so it is
            // exactly the value Download will see.
            Base = AppDomain.CurrentDomain.BaseDirectory;
        }

        public DownloadTests() {
            // Relative paths, such as the eraseList entry "erase.txt", then resolve under Base,
            // which is where the assertions look.
            Environment.CurrentDirectory = Base;
            Globals.selfUpdate = false;
            Globals.useAutorefresh = false;
            // With polling off, no background refresh can add requests to the exact request list
            // that FullCheckTakesTheFullListThenTheFastList compares.
            Globals.useLoginStatus = Globals.useGameStatus = Globals.useOnline = Globals.useAnimation = false;
            Globals.useReservUpdate = false;
            Globals.autoStart = false;
            Globals.eraseList = new string[0];
            Globals.softCheck = new string[0];
            // Each test gets a new server on its own port, so these URLs are reset every time; the
            // reserve fast list is served under reserv/fast/ on the same server.
            Globals.fastUpdateURL = _server.Url + "fast/";
            Globals.fullUpdateURL = _server.Url + "full/";
            Globals.otherUpdateURL = _server.Url + "other/";
            Globals.reserv_fastUpdateURL = _server.Url + "reserv/fast/";
            Globals.txtVersionURL = _server.Url + "version.txt";
            Globals.updaterURL = _server.Url + "updater.exe";
            Globals.txtOnlineURL = _server.Url + "online.txt";
            // Download.Instance is shared across tests, so the Cancel flag and the label left by
            // an earlier test are cleared here.
            _download.Cancel = false;
            _download.statusLabel(0);
        }

        public void Dispose() {
            // Polling is turned off before the server goes away, because the refresh test turns it
            // on.
            Globals.useAutorefresh = false;
            _server.Dispose();
            if (Directory.Exists(Base + "data")) Directory.Delete(Base + "data", true);
        }

        private static string Local(string name) {
            // Builds the path Download writes for a key such as \data/\name, with the backslash
            // kept in front of the last part.
            return Path.Combine(Base, "data", "\\" + name);
        }

        private void Serve(string folder, string name, string text) {
            // Mirrors the layout the updater reads, where each listed file is zipped under
            // folder/data/; for example, Serve("fast", "a.txt", "a") serves /fast/data/a.txt.zip.
            _server.Files["/" + folder + "/data/" + name + ".zip"] = UpdateServer.Zip(name, text);
        }

        private WorkerEnd Run(Action start) {
            var end = WorkerEnd.Start(start);
            // Fails after 60 s instead of hanging when the worker never reports completion.
            Assert.True(end.Done.Wait(60000));
            return end;
        }

        private static void WaitFor(Func<bool> condition) {
            // Polls for up to 10 s in 100 ms steps and returns either way, so the assertion after
            // it reports any failure.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void CheckFetchesMissingAndChangedFilesOnly() {
            Directory.CreateDirectory(Base + "data");
            File.WriteAllText(Local("b.txt"), "old b");
            File.WriteAllText(Local("c.txt"), "c");
            _server.Files["/fast/files.xml"] = UpdateServer.FilesXml(
                "\\data/\\a.txt", UpdateServer.Md5("a"), "\\data/\\b.txt", UpdateServer.Md5("b"), "\\data/\\c.txt", UpdateServer.Md5("c"));
            Serve("fast", "a.txt", "a");
            Serve("fast", "b.txt", "b");
            // Both flags start false so the final assertion shows the job set them true by the
            // end.
            _download.SimpleCheckActive = _download.StartActive = false;

            // a.txt is missing and b.txt differs from its MD5, so both must be fetched; c.txt
            // matches its MD5, so its zip must never be requested.
            Run(_download.StartUpdateSystem);

            Assert.Equal(UILanguage.GetVariable(9), _download.Label);
            Assert.Equal("a", File.ReadAllText(Local("a.txt")));
            Assert.Equal("b", File.ReadAllText(Local("b.txt")));
            Assert.DoesNotContain("/fast/data/c.txt.zip", _server.Requests);
            Assert.True(_download.SimpleCheckActive && _download.StartActive);
        }

        [Fact]
        public void FullCheckTakesTheFullListThenTheFastList() {
            _server.Files["/full/files.xml"] = UpdateServer.FilesXml("\\data/\\f.txt", UpdateServer.Md5("f"));
            _server.Files["/fast/files.xml"] = UpdateServer.FilesXml("\\data/\\g.txt", UpdateServer.Md5("g"));
            Serve("full", "f.txt", "f");
            Serve("fast", "g.txt", "g");

            Run(_download.StartUpdateSystemFull);

            Assert.Equal(UILanguage.GetVariable(9), _download.Label);
            // The exact order is the full list and its file, then the fast list and its file, with
            // nothing in between.
            Assert.Equal(new[] { "/full/files.xml", "/full/data/f.txt.zip", "/fast/files.xml", "/fast/data/g.txt.zip" }, _server.Requests);
            Assert.Equal("g", File.ReadAllText(Local("g.txt")));
        }

        [Fact]
        public void OtherCheckTakesTheOtherList() {
            _server.Files["/other/files.xml"] = UpdateServer.FilesXml("\\data/\\o.txt", UpdateServer.Md5("o"));
            Serve("other", "o.txt", "o");

            Run(_download.StartUpdateOther);

            Assert.Equal(UILanguage.GetVariable(9), _download.Label);
            Assert.Equal("o", File.ReadAllText(Local("o.txt")));
        }

        [Fact]
        public void CancelDuringADownloadStopsTheRun() {
            _server.Files["/fast/files.xml"] = UpdateServer.FilesXml("\\data/\\a.txt", UpdateServer.Md5("a"));
            Serve("fast", "a.txt", new string('a', 100000));
            // The server sends one byte of this 100000-byte zip and then holds the rest, so the
            // job is mid-download when it is cancelled.
            _server.Stall = "/fast/data/a.txt.zip";

            var end = WorkerEnd.Start(_download.StartUpdateSystem);
            Assert.True(_server.Stalled.Wait(30000));
            // The test sets the flag and also calls stopDownload; the run must end with label 1,
            // "Update cancelled", and leave no a.txt behind.
            _download.Cancel = true;
            _download.stopDownload();
            Assert.True(end.Done.Wait(60000));

            Assert.Equal(UILanguage.GetVariable(1), _download.Label);
            Assert.False(File.Exists(Local("a.txt")));
        }

        [Fact]
        public void RefreshShowsServerStatusAndOnlineCount() {
            // Port 0 gives free loopback ports; a started listener completes TCP connects through
            // its backlog without AcceptTcpClient, so both ports look open until Stop.
            var login = new TcpListener(IPAddress.Loopback, 0);
            var game = new TcpListener(IPAddress.Loopback, 0);
            login.Start();
            game.Start();
            Globals.loginServerAddr = "127.0.0.1:" + ((IPEndPoint)login.LocalEndpoint).Port;
            Globals.gameServerAddr = "127.0.0.1:" + ((IPEndPoint)game.LocalEndpoint).Port;
            Globals.useLoginStatus = Globals.useGameStatus = Globals.useOnline = Globals.useAutorefresh = true;
            Globals.autorefresInterval = 1;
            // "many" is not a number, and the test expects Online to show "---" for it; after the
            // body changes to "42", that text is shown as is.
            _server.Files["/online.txt"] = Encoding.UTF8.GetBytes("many");

            _download.Refresh();
            // Waiting for at least 10 requests at a 1 s interval lets several refresh rounds reach
            // the server before the first checks.
            WaitFor(() => _download.Login && _download.Game && _server.Requests.Count >= 10);
            Assert.True(_download.Login && _download.Game);
            Assert.Equal("---", _download.Online);

            _server.Files["/online.txt"] = Encoding.UTF8.GetBytes("42");
            // Stopping the listeners closes both ports, so later rounds must turn both flags
            // false.
            login.Stop();
            game.Stop();
            WaitFor(() => !_download.Login && !_download.Game && _download.Online == "42");
            Assert.False(_download.Login || _download.Game);
            Assert.Equal("42", _download.Online);
        }

        [Fact]
        public void CheckSelfAcceptsTheSameVersionAndRemovesTheLeftover() {
            // The test expects CheckSelf to delete this file when the served version equals
            // currentVersion.
            var leftover = Base + "new.GameUpdater.exe";
            File.WriteAllText(leftover, "");
            _server.Files["/version.txt"] = Encoding.UTF8.GetBytes(Globals.currentVersion);

            Assert.True(_download.CheckSelf());
            Assert.False(File.Exists(leftover));
        }

        [Fact]
        public void CheckSelfFailsWhenTheVersionOrTheUpdaterIsMissingOrBroken() {
            // Three failure cases follow, each ending with label 5, "Updater check failed": no
            // version.txt (404), then a different version with no updater.exe served, then an
            // updater.exe whose GET fails.
            Assert.False(_download.CheckSelf());
            Assert.Equal(UILanguage.GetVariable(5), _download.Label);

            _download.statusLabel(0);
            // Appending ".1" makes the version differ from currentVersion while updater.exe is
            // still not served.
            _server.Files["/version.txt"] = Encoding.UTF8.GetBytes(Globals.currentVersion + ".1");
            Assert.False(_download.CheckSelf());
            Assert.Equal(UILanguage.GetVariable(5), _download.Label);

            _download.statusLabel(0);
            _server.Files["/updater.exe"] = Encoding.UTF8.GetBytes("new updater");
            // A HEAD of updater.exe still succeeds, while a GET returns 500.
            _server.Broken = "/updater.exe";
            Assert.False(_download.CheckSelf());
            Assert.Equal(UILanguage.GetVariable(5), _download.Label);
        }

        [Fact]
        public void ListFallsBackToTheReservURLOnlyWhenSet() {
            _server.Files["/reserv/fast/files.xml"] = UpdateServer.FilesXml("\\data/\\r.txt", UpdateServer.Md5("r"));
            Serve("reserv/fast", "r.txt", "r");
            // Without useReservUpdate, the main fast list is a 404, so the run ends with label 6,
            // "Update error", and both flags are true again; with it, the same run takes the list
            // and the file from reserv/fast/.
            _download.SimpleCheckActive = _download.FullCheckActive = false;

            Run(_download.StartUpdateSystem);
            Assert.Equal(UILanguage.GetVariable(6), _download.Label);
            Assert.True(_download.SimpleCheckActive && _download.FullCheckActive);

            Globals.useReservUpdate = true;
            Run(_download.StartUpdateSystem);
            Assert.Equal(UILanguage.GetVariable(9), _download.Label);
            Assert.Equal("r", File.ReadAllText(Local("r.txt")));
        }

        [Fact]
        public void PathsOutsideTheirFolderAreRefused() {
            // This key climbs out of the game folder, so the run must fail before any request for
            // that file.
            _server.Files["/fast/files.xml"] = UpdateServer.FilesXml("\\../\\evil.txt", UpdateServer.Md5("evil"));
            Run(_download.StartUpdateSystem);
            Assert.Equal(UILanguage.GetVariable(6), _download.Label);
            Assert.DoesNotContain(_server.Requests, p => p.Contains("evil"));

            _download.statusLabel(0);
            _server.Files["/fast/files.xml"] = UpdateServer.FilesXml("\\data/\\a.txt", UpdateServer.Md5("a"));
            // A safe key whose zip entry climbs three folders up must also fail, with nothing
            // written beside the exe.
            _server.Files["/fast/data/a.txt.zip"] = UpdateServer.Zip("../../../evil.txt", "a");
            Run(_download.StartUpdateSystem);
            Assert.Equal(UILanguage.GetVariable(6), _download.Label);
            Assert.False(File.Exists(Base + "evil.txt"));
        }

        [Fact]
        public void EraseListIsDeletedAndSoftCheckPathsAreSkipped() {
            File.WriteAllText(Base + "erase.txt", "");
            Globals.eraseList = new[] { "erase.txt" };
            // The skip entry is lower case while the listed key is User.ini, so the test requires
            // a match that ignores case.
            Globals.softCheck = new[] { "user.ini" };
            _server.Files["/fast/files.xml"] = UpdateServer.FilesXml("\\data/\\User.ini", UpdateServer.Md5("u"));
            Serve("fast", "User.ini", "u");

            Run(_download.StartUpdateSystem);

            Assert.Equal(UILanguage.GetVariable(9), _download.Label);
            Assert.False(File.Exists(Base + "erase.txt"));
            Assert.DoesNotContain("/fast/data/User.ini.zip", _server.Requests);
            Assert.False(File.Exists(Local("User.ini")));
        }

        [Fact]
        public void FailedCheckDoesNotStartTheGame() {
            // A failed list, refused as in PathsOutsideTheirFolderAreRefused, must stop the run
            // before the countdown; a 1 s delay keeps the test short if the countdown did run.
            Globals.autoStart = true;
            Globals.autoStartDelay = 1;
            _server.Files["/fast/files.xml"] = UpdateServer.FilesXml("\\../\\evil.txt", UpdateServer.Md5("evil"));

            var end = Run(_download.StartUpdateSystem);

            Assert.Equal(UILanguage.GetVariable(6), _download.Label);
            // Under Mono a start of the game fails to load the window and ends the worker with an error.
            Assert.Null(end.Error);
        }
    }
}
