/*
 * Runs the launcher's main window. On start it does one of two things: if the running file's name
 * begins with "new.", it copies itself over the name without that prefix, starts that copy
 * elevated and exits; otherwise it deletes any leftover "new." copy and builds the UI. It then
 * binds most controls to the shared Download.Instance and picks the UI language from the updater
 * ini, the system culture or Globals defaults. It may offer a desktop shortcut on first run, and
 * finally starts an update or a status refresh. RefreshUI shows one control of each
 * English/Russian pair according to UILanguage and the Globals feature flags, and the button
 * handlers forward to Download, start the game or open configured URLs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Diagnostics;
using IWshRuntimeLibrary;


namespace GameUpdater
    {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
        {

        /// <summary>
        /// Read-only and reads Globals.updaterName on each get. The getter raises no change
        /// notification, so a binding shows the value current when it first reads it.
        /// </summary>
        public string Title1
            {
            get { return Globals.updaterName; }
            }

        /// <summary>
        /// Self-replacement runs before InitializeComponent, so a process started as a "new." copy
        /// exits without ever building the window.
        /// </summary>
        public MainWindow()
            {
            // Every relative path here and in Download is a file of the launcher's folder, also
            // when it is started elevated or from a shortcut with another working directory.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string fileName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

            if (fileName.StartsWith("new."))
                {//копипаст файла в автоапдейтере

                    {
                    // Replace removes every "new." in the name. "new.Launcher.exe" gives
                    // "Launcher.exe".
                    string originalFileName = fileName.Replace("new.", "");
                    // The old file can stay locked for a while, for example by a process that is
                    // still closing. Delete errors are swallowed and the loop retries with no
                    // delay until the file no longer exists.
                    while (File.Exists(originalFileName))
                        {
                        try
                            {
                            File.Delete(originalFileName);
                            }
                        catch
                            {
                            }
                        }

                    // The "new." file is copied rather than moved, so it stays on disk. The
                    // relaunched copy removes it in the else branch below.
                    File.Copy(fileName, originalFileName);

                    String file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, originalFileName);

                    // Verb "runas" asks Windows for elevation, and the Verb only takes effect when
                    // UseShellExecute is true.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                                                     {
                                                     Verb = "runas",
                                                     FileName = file,
                                                     UseShellExecute = true
                                                     };

                    Process.Start(startInfo);
                    // Shutdown does not stop the current method, so the return below is needed to
                    // keep the constructor from going on to build the UI.
                    System.Windows.Application.Current.Shutdown();

                    return;
                    }
                }
            else
                {//удаление старых файлов при обновлении

                // Running under the normal name, the launcher removes the "new." copy left by the
                // step above. It retries the same way, since that copy may still be exiting.
                while (File.Exists("new." + fileName))
                    {
                    try
                        {
                        File.Delete("new." + fileName);
                        }
                    catch
                        {
                        }
                    }
                }

            // The named controls used below are only set once InitializeComponent has run.
            InitializeComponent();
            // Bindings without their own context resolve against the window, for example Title1.
            // The controls assigned below override this with Download.Instance.
            DataContext = this;

            anim.DataContext = Download.Instance;
            Progress1.DataContext = Download.Instance;
            Progress2.DataContext = Download.Instance;
            StatusLogin.DataContext = Download.Instance;
            StatusGame.DataContext = Download.Instance;
            Online.DataContext = Download.Instance;

            //кнопки
            buttonCancel_eng.DataContext = Download.Instance;
            buttonCheck_eng.DataContext = Download.Instance;
            buttonFullCheck_eng.DataContext = Download.Instance;
            buttonOtherCheck_eng.DataContext = Download.Instance;

            buttonOtherCheck_rus.DataContext = Download.Instance;
            buttonStart_eng.DataContext = Download.Instance;

            buttonCancel_rus.DataContext = Download.Instance;
            buttonCheck_rus.DataContext = Download.Instance;
            buttonFullCheck_rus.DataContext = Download.Instance;
            buttonStart_rus.DataContext = Download.Instance;
            Label.DataContext = Download.Instance;

            label_percent1.DataContext = Download.Instance;
            label_percent2.DataContext = Download.Instance;
            //--------------------------------
            //language 

            if (Globals.useLanguage)
                {
                // If the key is missing, the value is "null", which matches neither language and
                // falls through to the automatic or default choice. ToLower and Contains let
                // "Russian" or "RUSSIAN" match as well.
                string language = IniFiles.GetValue("L2Updater", "Language", "null", IniFiles.GetUpdaterConfigName()).ToLower();

                // A language read from the ini passes false to SetRUS/SetENG. Every fallback
                // below, and the language buttons, pass true.
                if (language.Contains("russian"))
                    UILanguage.SetRUS(false);
                else if (language.Contains("english"))
                    UILanguage.SetENG(false);
                else
                    {
                    if (Globals.useAutoLanguage)
                        {
                        // Only the exact culture name "ru-RU" selects Russian. "ru-UA" or "en-US"
                        // select English.
                        if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "ru-RU")
                            UILanguage.SetRUS(true);
                        else
                            UILanguage.SetENG(true);
                        }
                    else
                        {
                        if (Globals.defaultRussian)
                            UILanguage.SetRUS(true);
                        else
                            UILanguage.SetENG(true);
                        }
                    }
                }
            else
                {
                // With language selection off, the ini is not read and Globals.defaultRussian
                // alone decides.
                if (Globals.defaultRussian)
                    UILanguage.SetRUS(true);
                else
                    UILanguage.SetENG(true);
                }

            // Must follow the language choice, because RefreshUI reads UILanguage for every
            // visibility and label.
            RefreshUI();

            //----------------------------
            if (Globals.linkCreate && IniFiles.GetValue("L2Updater", "FirstRun", true, IniFiles.GetUpdaterConfigName()))
                {
                // FirstRun is cleared before the question is asked, so answering No also stops the
                // prompt on later starts. A missing key counts as true, which is a first run.
                IniFiles.SetValue("L2Updater", "FirstRun", false, IniFiles.GetUpdaterConfigName());
                // The question text is string 12 from UILanguage. Yes is the default button.
                if (MessageBox.Show(UILanguage.GetVariable(12), Globals.updaterName, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.Yes, MessageBoxOptions.None) == MessageBoxResult.Yes)
                    CreateDesktopShortcut();
                }

            //--------------------------------
            if (Globals.useAutoUpdateOnStart)
                {
                // With auto-update enabled, the update starts at once. Otherwise Download only
                // refreshes its state and waits for a button.
                Download.Instance.StartUpdateSystem();
                }
            else
                {
                Download.Instance.Refresh();
                }
            }

        /// <summary>
        /// Creates the shortcut through the Windows Script Host COM object. With updaterName
        /// "MyUpdater", the file is &lt;Desktop&gt;\MyUpdater.lnk.
        /// </summary>
        private void CreateDesktopShortcut()
            {
            var wsh = new WshShell();
            var shortcut =
                wsh.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) +
                                   String.Format("\\{0}.lnk", Globals.updaterName)) as IWshShortcut;

            // The "as" cast gives null if the returned object is not an IWshShortcut, and then
            // nothing is saved.
            if (shortcut != null)
                {
                shortcut.Arguments = "";
                // Location is the path of the running executable, so the shortcut targets
                // whichever file is running now.
                shortcut.TargetPath = Assembly.GetExecutingAssembly().Location;
                // WSH window style 1 is a normal window, neither minimized nor maximized.
                shortcut.WindowStyle = 1;
                shortcut.Description = Globals.updaterName;
                // The shortcut starts in the launcher's current directory, which is its own folder.
                shortcut.WorkingDirectory = Environment.CurrentDirectory;
                shortcut.Save();
                }
            }

        /// <summary>
        /// Called from the constructor and from both language buttons, so every visibility must be
        /// recomputed from UILanguage and Globals each time, not toggled.
        /// </summary>
        public void RefreshUI()
            {
            Download.Instance.reloadStatus();

            progress1Label.Content = UILanguage.GetVariable(10);
            progress2Label.Content = UILanguage.GetVariable(11);

            // isEngUI and isRusUI return Visibility values directly, so of each _eng/_rus pair
            // only the active language's control is shown.
            buttonCancel_eng.Visibility = UILanguage.isEngUI();
            buttonCheck_eng.Visibility = UILanguage.isEngUI();
            buttonStart_eng.Visibility = UILanguage.isEngUI();
            loginText_eng.Visibility = UILanguage.isEngUI();
            gameText_eng.Visibility = UILanguage.isEngUI();
            onlineText_eng.Visibility = UILanguage.isEngUI();

            buttonCancel_rus.Visibility = UILanguage.isRusUI();
            buttonCheck_rus.Visibility = UILanguage.isRusUI();
            buttonStart_rus.Visibility = UILanguage.isRusUI();
            loginText_rus.Visibility = UILanguage.isRusUI();
            gameText_rus.Visibility = UILanguage.isRusUI();
            onlineText_rus.Visibility = UILanguage.isRusUI();


            if (Globals.showPercent)
                {
                label_percent1.Visibility = Visibility.Visible;
                label_percent2.Visibility = Visibility.Visible;
                }
            else
                {
                label_percent1.Visibility = Visibility.Hidden;
                label_percent2.Visibility = Visibility.Hidden;
                }

            if (Globals.useAnimation)
                anim.Visibility = Visibility.Visible;
            else
                anim.Visibility = Visibility.Hidden;

            // A disabled feature hides both language variants, whatever the current language is.
            if (Globals.useFullUpdate)
                {
                buttonFullCheck_eng.Visibility = UILanguage.isEngUI();
                buttonFullCheck_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                buttonFullCheck_eng.Visibility = Visibility.Hidden;
                buttonFullCheck_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.useOtherUpdate)
                {
                buttonOtherCheck_eng.Visibility = UILanguage.isEngUI();
                buttonOtherCheck_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                buttonOtherCheck_eng.Visibility = Visibility.Hidden;
                buttonOtherCheck_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.useLanguage)
                {
                // Each language has two controls: langRU_a and langEN show while Russian is
                // active, and langRU and langEN_a show while English is.
                langRU_a.Visibility = UILanguage.isRusUI();
                langRU.Visibility = UILanguage.isEngUI();
                langEN_a.Visibility = UILanguage.isEngUI();
                langEN.Visibility = UILanguage.isRusUI();
                }
            else
                {
                langEN.Visibility = Visibility.Hidden;
                langEN_a.Visibility = Visibility.Hidden;
                langRU.Visibility = Visibility.Hidden;
                langRU_a.Visibility = Visibility.Hidden;
                }

            // An empty addURL hides both buttons of its slot. The same rule repeats for slots 0 to
            // 9, matching the addButtonN_Click handlers at the end.
            if (Globals.addURL0 != "")
                {
                addButton0_eng.Visibility = UILanguage.isEngUI();
                addButton0_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton0_eng.Visibility = Visibility.Hidden;
                addButton0_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL1 != "")
                {
                addButton1_eng.Visibility = UILanguage.isEngUI();
                addButton1_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton1_eng.Visibility = Visibility.Hidden;
                addButton1_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL2 != "")
                {
                addButton2_eng.Visibility = UILanguage.isEngUI();
                addButton2_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton2_eng.Visibility = Visibility.Hidden;
                addButton2_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL3 != "")
                {
                addButton3_eng.Visibility = UILanguage.isEngUI();
                addButton3_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton3_eng.Visibility = Visibility.Hidden;
                addButton3_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL4 != "")
                {
                addButton4_eng.Visibility = UILanguage.isEngUI();
                addButton4_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton4_eng.Visibility = Visibility.Hidden;
                addButton4_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL5 != "")
                {
                addButton5_eng.Visibility = UILanguage.isEngUI();
                addButton5_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton5_eng.Visibility = Visibility.Hidden;
                addButton5_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL6 != "")
                {
                addButton6_eng.Visibility = UILanguage.isEngUI();
                addButton6_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton6_eng.Visibility = Visibility.Hidden;
                addButton6_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL7 != "")
                {
                addButton7_eng.Visibility = UILanguage.isEngUI();
                addButton7_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton7_eng.Visibility = Visibility.Hidden;
                addButton7_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL8 != "")
                {
                addButton8_eng.Visibility = UILanguage.isEngUI();
                addButton8_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton8_eng.Visibility = Visibility.Hidden;
                addButton8_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.addURL9 != "")
                {
                addButton9_eng.Visibility = UILanguage.isEngUI();
                addButton9_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                addButton9_eng.Visibility = Visibility.Hidden;
                addButton9_rus.Visibility = Visibility.Hidden;
                }

            // This block and the two after it run after the earlier per-language assignments of
            // onlineText, loginText and gameText and overwrite them. So when a feature is off, its
            // text stays hidden in either language.
            if (Globals.useOnline)
                {
                Online.Visibility = Visibility.Visible;
                onlineText_eng.Visibility = UILanguage.isEngUI();
                onlineText_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                Online.Visibility = Visibility.Hidden;
                onlineText_eng.Visibility = Visibility.Hidden;
                onlineText_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.useLoginStatus)
                {
                StatusLogin.Visibility = Visibility.Visible;
                loginText_eng.Visibility = UILanguage.isEngUI();
                loginText_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                StatusLogin.Visibility = Visibility.Hidden;
                loginText_eng.Visibility = Visibility.Hidden;
                loginText_rus.Visibility = Visibility.Hidden;
                }

            if (Globals.useGameStatus)
                {
                StatusGame.Visibility = Visibility.Visible;

                gameText_eng.Visibility = UILanguage.isEngUI();
                gameText_rus.Visibility = UILanguage.isRusUI();
                }
            else
                {
                StatusGame.Visibility = Visibility.Hidden;
                gameText_eng.Visibility = Visibility.Hidden;
                gameText_rus.Visibility = Visibility.Hidden;
                }
            }

        public static void StartGame()
            {
            // Both paths use the folder for the active language. If systemPathRUS were "sysru" and
            // gameEXE "game.exe", a Russian UI would start <base>\sysru\game.exe.
            String file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG, Globals.gameEXE);
            String directory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG);

            // The working directory is the game's folder, so relative paths the game opens resolve
            // there and not in the launcher folder. A declined elevation prompt makes
            // Process.Start throw Win32Exception, which ButtonStart_Click catches.
            var startInfo = new ProcessStartInfo
                                {
                                WorkingDirectory = directory,
                                Verb = "runas",
                                FileName = file,
                                UseShellExecute = true
                                };

            Process.Start(startInfo);
            }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
            // Lets the window be dragged by any point. DragMove needs the left button held, which
            // this event ensures.
            DragMove();
            }

        private void ButtonStart_Click(object sender, RoutedEventArgs e)
            {
            // Each of the user's update and start actions clears Download.Instance.Autostart
            // before acting.
            Download.Instance.Autostart = false;

            if (Globals.useSingleFolder)
                {
                // With a single shared folder, the chosen language is written into that folder's
                // localization.ini before launch. It goes under section LanguageSet, key Language,
                // with the value Globals.rusForIni or Globals.engForIni.
                string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    UILanguage.isRUS() ? Globals.systemPathRUS : Globals.systemPathENG, "localization.ini");
                IniFiles.SetValue("LanguageSet", "Language", UILanguage.isRUS() ? Globals.rusForIni : Globals.engForIni, file);
                }

            // If the user declines the elevation prompt, the launcher stays open.
            try
                {
                StartGame();
                }
            catch (System.ComponentModel.Win32Exception)
                {
                return;
                }
            // Only reached when StartGame returned without throwing.
            System.Windows.Application.Current.Shutdown();
            }


        private void ButtonHide_Click(object sender, RoutedEventArgs e)
            {
            WindowState = WindowState.Minimized;
            }

        public void ButtonExit_Click(object sender, RoutedEventArgs e)
            {
            // Cancel is set before stopDownload, and the UI thread then blocks for 100 ms before
            // the application shuts down.
            Download.Instance.Cancel = true;
            Download.Instance.stopDownload();

            System.Threading.Thread.Sleep(100);

            System.Windows.Application.Current.Shutdown();
            }

        private void ButtonCheck_Click(object sender, RoutedEventArgs e)
            {
            Download.Instance.Autostart = false;
            // Same entry point the constructor uses when auto-update on start is enabled.
            Download.Instance.StartUpdateSystem();
            }


        private void ButtonFullCheck_Click(object sender, RoutedEventArgs e)
            {
            Download.Instance.Autostart = false;
            Download.Instance.StartUpdateSystemFull();
            }

        private void ButtonOtherCheck_Click(object sender, RoutedEventArgs e)
            {
            Download.Instance.Autostart = false;
            Download.Instance.StartUpdateOther();
            }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
            {
            Download.Instance.Autostart = false;
            // The same Cancel-then-stopDownload order as ButtonExit_Click, but the window stays
            // open and the status label is updated instead.
            Download.Instance.Cancel = true;
            Download.Instance.stopDownload();

            Download.Instance.statusLabel(1);
            }


        private void addButton0_Click(object sender, RoutedEventArgs e)
            {
            // On .NET Framework, Process.Start with a single string uses the shell, so a URL opens
            // in the default handler. The button is only visible when this string is non-empty.
            System.Diagnostics.Process.Start(Globals.addURL0);
            }

        private void addButton1_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL1);
            }

        private void addButton2_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL2);
            }

        private void addButton3_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL3);
            }

        private void addButton4_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL4);
            }

        private void addButton5_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL5);
            }

        private void addButton6_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL6);
            }

        private void addButton7_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL7);
            }

        private void addButton8_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL8);
            }

        private void addButton9_Click(object sender, RoutedEventArgs e)
            {
            System.Diagnostics.Process.Start(Globals.addURL9);
            }

        private void langRU_Click(object sender, RoutedEventArgs e)
            {
            // Switches the language with the same flag as the fallbacks in the constructor, then
            // recomputes every visibility and label.
            UILanguage.SetRUS(true);
            RefreshUI();
            }

        private void langEN_Click(object sender, RoutedEventArgs e)
            {
            UILanguage.SetENG(true);
            RefreshUI();
            }
        }
    }
