/*
 * Runs a wizard-style window that copies the translation files sitting next to the installer into
 * a chosen game folder. On start it guesses the game folder from three places: the install path
 * stored in the registry, then a SteamLibrary folder on each drive, then a fixed assumed path. The
 * user moves from the welcome screen to the folder screen. There BtnInstall_Click checks the
 * paths, counts the items to copy with CountTotalItems and hands both folders to a
 * BackgroundWorker. CopyDirectoryExceptSetups runs on the worker thread and raises the shared
 * copiedItems counter against totalItems to report percentages, and the completion handler
 * switches to the finish screen or back to the folder screen.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace SimpleWpfInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and reused for each install run. DoWork runs on a pool
        /// thread, while ProgressChanged and RunWorkerCompleted are raised back on the UI thread
        /// that started it.
        /// </summary>
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Denominator for the progress percentage. CountTotalItems sets it on the UI thread before
        /// the worker starts, and afterwards it is only read.
        /// </summary>
        private int totalItems;
        /// <summary>
        /// The worker thread adds one per copied file and one per finished subfolder; it is reset
        /// to zero before each run.
        /// </summary>
        private int copiedItems;

        /// <summary>
        /// Serves both as the game folder name and, with ".exe" appended, as the file whose
        /// presence shows that a folder holds the game.
        /// </summary>
        private readonly string GameName = "The Jackbox Party Pack 2";

        /// <summary>
        /// Wires the worker and fills the folder box with a guessed path before the texts built
        /// from GameName are set.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitializeBackgroundWorker();
            SetDefaultDestinationPath();
            HelloText.Text = "Добро пожаловать в установщик русского перевода " + GameName + " от команды Northlight";
            this.Title = "Установщик русского перевода " + GameName;
            InstallText.Text = "Выберите папку, где расположена игра " + GameName;
        }

        private void InitializeBackgroundWorker()
        {
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Tries three sources in order and stops at the first hit: the registry path plus
        /// steamapps\common\GameName holding the exe, then FindGameFolder across drives, then a
        /// fixed assumed path that is set without any check. The install click checks for the exe
        /// again, so a wrong guess is caught there.
        /// </summary>
        private void SetDefaultDestinationPath()
        {
            string steamPath = GetSteamPath();

            if (!string.IsNullOrEmpty(steamPath))
            {
                string steamLibraryPath = Path.Combine(steamPath, @"steamapps\common", GameName);
                if (Directory.Exists(steamLibraryPath))
                {
                    string gameExePath = Path.Combine(steamLibraryPath, GameName + ".exe");
                    if (File.Exists(gameExePath))
                    {
                        txtDestinationFolder.Text = steamLibraryPath;
                        return;
                    }
                }
            }

            // Ищем папку игры на всех дисках
            string detectedPath = FindGameFolder(GameName);
            if (!string.IsNullOrEmpty(detectedPath))
            {
                txtDestinationFolder.Text = detectedPath;
            }
            else
            {
                // Если не найдено, используем предполагаемый путь
                string assumedPath = Path.Combine(@"C:\Program Files (x86)\Steam\steamapps\common", GameName);
                txtDestinationFolder.Text = assumedPath;
                // FoundInstall is hidden on this fallback because the assumed path was never
                // verified.
                FoundInstall.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Returns the InstallPath value under HKLM SOFTWARE\Valve\Steam. It returns null when the
        /// key or value is missing, is not a string, is empty, or names a folder that does not
        /// exist.
        /// </summary>
        private string GetSteamPath()
        {
            string keyPath = @"SOFTWARE\Valve\Steam";
            string valueName = "InstallPath";
            string steamPath = null;

            // OpenSubKey returns null for a missing key, hence the null check before reading the
            // value.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key != null)
                {
                    steamPath = key.GetValue(valueName) as string;
                }
            }

            if (!string.IsNullOrEmpty(steamPath) && Directory.Exists(steamPath))
            {
                return steamPath;
            }

            return null;
        }

        /// <summary>
        /// Checks drives in the order GetLogicalDrives returns them and returns the first match, so
        /// if both C: and D: hold the game, C: wins. Example: drive "D:\" gives
        /// D:\SteamLibrary\steamapps\common\folderName, which is accepted only if GameName + ".exe"
        /// is inside it. Returns null when no drive matches.
        /// </summary>
        private string FindGameFolder(string folderName)
        {
            var drives = Environment.GetLogicalDrives();

            foreach (var drive in drives)
            {
                string possiblePath = Path.Combine(drive, @"SteamLibrary\steamapps\common", folderName);
                string gameExePath = Path.Combine(possiblePath, GameName + ".exe");

                if (Directory.Exists(possiblePath) && File.Exists(gameExePath))
                {
                    return possiblePath;
                }
            }

            return null;
        }

        /// <summary>
        /// Only swaps screen visibility; no other state is touched.
        /// </summary>
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            WelcomeScreen.Visibility = Visibility.Hidden;
            DestinationScreen.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The folder box changes only when the picked folder directly contains the exe. On cancel,
        /// an empty choice or a folder without the exe, the previous path stays.
        /// </summary>
        private void BtnSelectFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new FolderBrowserDialog())
            {
                DialogResult result = folderDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                {
                    string selectedPath = folderDialog.SelectedPath;
                    string gameExeName = GameName + ".exe";

                    // Проверяем, есть ли игра в выбранной папке
                    string gameExePath = Path.Combine(selectedPath, gameExeName);
                    if (File.Exists(gameExePath))
                    {
                        txtDestinationFolder.Text = selectedPath;
                        // The box now holds a folder the user picked by hand, so FoundInstall is
                        // hidden here as well.
                        FoundInstall.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("\"" + GameName + "\" не найдена в выбранной папке.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// The source is the parent of the installer's own folder: an installer run from X\Setups\
        /// gives X. The games folder only serves as a marker; what gets copied is everything in
        /// that parent except setups and .git folders.
        /// </summary>
        private void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            string sourceDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            string destinationDir = txtDestinationFolder.Text;
            string gamesDir = Path.Combine(sourceDir, "games");

            if (!Directory.Exists(gamesDir))
            {
                System.Windows.MessageBox.Show("Корневая папка не найдена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string gameExeName = GameName + ".exe";

            // Проверяем наличие игры в целевой папке
            string gameExePath = Path.Combine(destinationDir, gameExeName);
            if (!File.Exists(gameExePath))
            {
                System.Windows.MessageBox.Show("Файл \"" + GameName + ".exe\" не найден в папке назначения.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            if (string.IsNullOrEmpty(destinationDir))
            {
                System.Windows.MessageBox.Show("Папка назначения не выбрана!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            // Начинаем установку
            DestinationScreen.Visibility = Visibility.Hidden;
            // The screens switch before counting starts, and the count walks the whole source tree
            // on the UI thread.
            ProgressScreen.Visibility = Visibility.Visible;
            progressBar.Value = 0;

            // Подсчитываем общее количество элементов для копирования
            totalItems = CountTotalItems(sourceDir);
            // totalItems and the reset counter must be in place before RunWorkerAsync, because the
            // worker reads and updates them from its own thread.
            copiedItems = 0;

            // Запускаем копирование в фоновом потоке
            backgroundWorker.RunWorkerAsync(new string[] { sourceDir, destinationDir });
        }

        /// <summary>
        /// Runs on a pool thread. Any exception thrown here ends up in e.Error of the completion
        /// handler.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            string[] args = (string[])e.Argument;
            string sourceDir = args[0];
            string destinationDir = args[1];

            // Копируем все, кроме папок "Setups" и ".git"
            CopyDirectoryExceptSetups(sourceDir, destinationDir, backgroundWorker);
        }

        /// <summary>
        /// Recursive copy that overwrites files already present at the destination. It skips
        /// subfolders named setups or .git at every depth, compared without regard to case. This
        /// matches the skip rule in CountTotalItems, so both produce the same item count.
        /// </summary>
        private void CopyDirectoryExceptSetups(string sourceDir, string destinationDir, BackgroundWorker worker)
        {
            // Creates the target and any missing parents, and does nothing if the target already
            // exists.
            Directory.CreateDirectory(destinationDir);

            // Копируем файлы
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                // A pending cancellation returns before this folder's subfolders are visited. Each
                // caller's loop sees the same flag and stops too.
                if (worker.CancellationPending) return;

                string destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);

                copiedItems++;
                // Example: with totalItems 6 and copiedItems 4, 4 / 6.0 * 100 = 66.67, which is
                // truncated to 66. The double cast avoids integer division, which would give 0
                // until the last item.
                int progress = (int)((copiedItems / (double)totalItems) * 100);
                worker.ReportProgress(progress);
            }

            // Копируем поддиректории, исключая "setups" и ".git"
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                if (worker.CancellationPending) break;

                // Проверяем, нужно ли пропустить эту папку
                if (Path.GetFileName(subDir).Equals("setups", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (Path.GetFileName(subDir).Equals(".git", StringComparison.OrdinalIgnoreCase))
                    continue;

                string destSubDir = Path.Combine(destinationDir, Path.GetFileName(subDir));

                CopyDirectoryExceptSetups(subDir, destSubDir, worker);

                // The subfolder itself is counted only after all its contents are copied. This
                // matches the + 1 per folder in CountTotalItems, so the last item brings progress
                // to exactly 100.
                copiedItems++;
                int progress = (int)((copiedItems / (double)totalItems) * 100);
                worker.ReportProgress(progress);
            }
        }



        private void CopyDirectory(string sourceDir, string destinationDir, BackgroundWorker worker)
        {
            Directory.CreateDirectory(destinationDir);

            // Копируем файлы
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                if (worker.CancellationPending) return;

                string destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);

                copiedItems++;
                int progress = (int)((copiedItems / (double)totalItems) * 100);
                worker.ReportProgress(progress);
            }

            // Копируем поддиректории
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                if (worker.CancellationPending) break;

                string destSubDir = Path.Combine(destinationDir, Path.GetFileName(subDir));

                CopyDirectory(subDir, destSubDir, worker);

                copiedItems++;
                int progress = (int)((copiedItems / (double)totalItems) * 100);
                worker.ReportProgress(progress);
            }
        }

        private int CountTotalItems(string sourceDir)
        {
            // Each file counts as one item and each subfolder as one more item on top of its own
            // contents. Example: a root with 2 files and 1 subfolder holding 3 files gives 2 + 3 +
            // 1 = 6. The "setups" and ".git" folders are skipped, as in CopyDirectoryExceptSetups.
            int count = Directory.GetFiles(sourceDir).Length;

            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                if (Path.GetFileName(subDir).Equals("setups", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(subDir).Equals(".git", StringComparison.OrdinalIgnoreCase))
                    continue;

                count += CountTotalItems(subDir) + 1;
            }

            return count;
        }

        /// <summary>
        /// Raised on the UI thread, so the progress bar can be set directly.
        /// </summary>
        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ProgressScreen.Visibility = Visibility.Hidden;
            // An exception from the copy arrives in e.Error: it is reported and the folder screen
            // is shown again, so the install can be retried.
            if (e.Error != null)
            {
                System.Windows.MessageBox.Show("Ошибка при копировании файлов: " + e.Error.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                DestinationScreen.Visibility = Visibility.Visible;
                return;
            }
            FinishScreen.Visibility = Visibility.Visible;
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
