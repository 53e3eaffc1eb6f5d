/*
 * Runs the installer window. It fetches the list of downloadable versions, lets the user pick a
 * version and a parent folder, then downloads and unpacks the game and can add shortcuts and
 * launch it. RefreshVersions fills versionList and the Versions combo box in the same order, so a
 * combo index points straight into versionList; InstallButton_Click uses that index to build the
 * archive URL. Install works through fixed stages and moves the progress bar to 0, 33, 66 and 100
 * as it goes. Each handled failure shows a message, closes the progress window and returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GameInstaller
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only one progress window is kept; Install closes an earlier one before opening a new
        /// one.
        /// </summary>
        private ProgressWindow progressWindow;
        /// <summary>
        /// Holds version strings newest first, in the same order as Versions.Items.
        /// </summary>
        private List<string> versionList = new List<string>();
        public MainWindow()
        {
            InitializeComponent();
            // RefreshVersions is async void, so the constructor does not wait for it; the combo
            // box fills in later, once the download completes.
            RefreshVersions();
            String downloadPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            PathTextBox.Text = downloadPath;
        }

        /// <summary>
        /// Splits the fetched text on '\n', drops empty entries and reverses the list, so the
        /// file's last line becomes the first entry. Example: "0.9\n1.0\n" splits to
        /// ["0.9","1.0",""], loses the "" and becomes ["1.0","0.9"]. "1.0" is then marked latest
        /// and selected.
        /// </summary>
        private async void RefreshVersions()
        {
            String list = await App.GetContentAsString("https://games.example/GameWebsite/download/index.txt");
            if (list == "")
            {
                MessageBox.Show(this, "オンラインのファイルを取得できませんでした。接続を確認してみてください。", "接続エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure it returns before clearing anything, so the list from an earlier
                // successful refresh stays usable.
                return;
            }
            Console.WriteLine(list);
            versionList.Clear();
            foreach (string versionStr in list.Split('\n'))
            {
                if (versionStr != "") versionList.Add(versionStr);
            }
            versionList.Reverse();

            Versions.Items.Clear();
            foreach (string versionStr in versionList)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = versionStr;
                Versions.Items.Add(item);

                if (versionStr == versionList[0])
                {
                    // If the version is the first (latest) version, add "(Latest)" to the content
                    item.Content += "（最新版）";
                    // With no SelectedValuePath set, SelectedValue works like SelectedItem, so
                    // this selects the newest entry.
                    Versions.SelectedValue = item;
                }
            }
        }

        /// <summary>
        /// The game goes into to\GameKaihatsubu\Game, which is created when missing. Anything
        /// already in that folder is deleted before the new archive is unpacked, so the same path
        /// serves both first installs and updates.
        /// </summary>
        private async Task Install(string from, string to)
        {
            // Only the folder chosen by the user has to exist; the subfolders beneath it are
            // created later.
            if (!Directory.Exists(to))
            {
                MessageBox.Show(this, "指定されたフォルダ: " + to + " は存在しないようです。\n誤字脱字はないですか？", "フォルダエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Choosing No here cancels before any download or file change.
            if (MessageBox.Show(this, "インストールを開始するとしばらく時間が掛かる場合があります。\nインストールを続けますか？", "確認", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                return;

            if (progressWindow != null)
                progressWindow.Close();
            progressWindow = new ProgressWindow();
            progressWindow.Owner = this; // Set the owner of the progress window
            progressWindow.Show();
            progressWindow.ProgressText.Text = "待機中...";

            Console.WriteLine("Installing " + from + " to " + to);
            progressWindow.InstallProgress.Value = 0;
            progressWindow.ProgressText.Text = "ダウンロード中... " + from;

            var httpClient = new HttpClient();
            HttpResponseMessage response;
            try
            {
                // GetAsync reads the whole body into memory before returning, which is why the
                // stream read later can be rewound.
                response = await httpClient.GetAsync(from);
            } catch (HttpRequestException e)
            {
                progressWindow.ProgressText.Text = "失敗";
                MessageBox.Show(progressWindow, "ゲームファイルのダウンロードに失敗しました。\nError message: " + e.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                progressWindow.Close();
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                progressWindow.ProgressText.Text = "失敗";
                Console.WriteLine(string.Format("Failed to download the game file. Status code: {0}", response.StatusCode));
                MessageBox.Show(progressWindow, "ゲームファイルのダウンロードに失敗しました。\nHTTP Status code: " + response.StatusCode, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                progressWindow.Close();
                return;
            }

            progressWindow.InstallProgress.Value = 33;
            progressWindow.ProgressText.Text = "保存中... " + to;

            Stream httpFile = await response.Content.ReadAsStreamAsync();

            // An UnauthorizedAccessException from either call ends the install with the
            // administrator-rights message before anything is deleted.
            if (!Directory.Exists(to + "\\GameKaihatsubu\\Game"))
            {
                // Create the directory if it does not exist
                Console.WriteLine("Directory not found");
                try
                {
                    Directory.CreateDirectory(to + "\\GameKaihatsubu");
                    Directory.CreateDirectory(to + "\\GameKaihatsubu\\Game");
                } catch (UnauthorizedAccessException e)
                {
                    progressWindow.ProgressText.Text = "失敗";
                    MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    progressWindow.Close();
                    return;
                }
            }

            // ================================================================
            // HERE
            // TO DELETE THE FOLDER'S CONTENT,  ✨NOT✨ THE FOLDER ITSELF
            // ================================================================

            // 1. Create a DirectoryInfo of the directory.
            DirectoryInfo di = new DirectoryInfo(to + "\\GameKaihatsubu\\Game");

            // 2. Delete each file contained in the folder.
            foreach (FileInfo file in di.GetFiles())
            {
                // A failed delete stops the install partway, so some old files may already be gone
                // and no new files are written.
                try
                {
                    file.Delete();
                } catch (UnauthorizedAccessException)
                {
                    progressWindow.ProgressText.Text = "失敗";
                    MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    progressWindow.Close();
                    return;
                }
            }

            // 3. Delete each directory contained in the folder.
            foreach (DirectoryInfo subDirectory in di.GetDirectories())
            {
                try
                {
                    // Passing true deletes each subfolder together with everything inside it.
                    subDirectory.Delete(true);
                }
                catch (UnauthorizedAccessException)
                {
                    progressWindow.ProgressText.Text = "失敗";
                    MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    progressWindow.Close();
                    return;
                }
            }
            FileStream downFile;
            try
            {
                // The archive is saved inside the Game folder only after that folder has been
                // cleared, so the clearing does not remove it. It is extracted in place and
                // deleted afterwards.
                downFile = File.Create(to + "\\GameKaihatsubu\\Game\\temp.zip");
            } catch (UnauthorizedAccessException e)
            {
                progressWindow.ProgressText.Text = "失敗";
                MessageBox.Show(progressWindow, "管理者権限がないのでインストールが出来ませんでした。\n管理者権限で開きなおすか別の場所を入力してみてください。", "権限エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                progressWindow.Close();
                return;
            }
            
            
            // Rewinds the buffered content to its first byte so the copy writes the whole archive.
            httpFile.Seek(0, SeekOrigin.Begin);
            try
            {
                httpFile.CopyTo(downFile);
            } catch (IOException e)
            {
                progressWindow.ProgressText.Text = "失敗";
                MessageBox.Show(progressWindow, "ゲームファイルの保存に失敗しました。\nError message: " + e.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                progressWindow.Close();
                return;
            } finally
            {
                // Runs on success and on failure, so the file handle is released before extraction
                // opens temp.zip or before the early return.
                downFile.Close();
            }

            progressWindow.InstallProgress.Value = 66;
            progressWindow.ProgressText.Text = "解凍中... " + to;
            try
            {
                // Clearing the folder beforehand keeps extraction from failing on files left there
                // by an older install.
                ZipFile.ExtractToDirectory(to + "\\GameKaihatsubu\\Game\\temp.zip", to + "\\GameKaihatsubu\\Game");
            } catch (Exception e)
            {
                progressWindow.ProgressText.Text = "失敗";
                MessageBox.Show(progressWindow, "ゲームファイルの解凍に失敗しました。\nError message: " + e.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                progressWindow.Close();
                return;
            }
            File.Delete(to + "\\GameKaihatsubu\\Game\\temp.zip");

            if (StartMenuCheckBox.IsChecked == true)
            {
                // The shortcuts point at Game.exe, which must sit at the top level of the archive
                // so that it lands directly in the Game folder.
                App.CreateStartMenuShortcut(to + "\\GameKaihatsubu\\Game\\Game.exe", "ゲーム");
            }

            if (DesktopCheckBox.IsChecked == true)
            {
                App.CreateDesktopShortcut(to + "\\GameKaihatsubu\\Game\\Game.exe", "ゲーム");
            }

            progressWindow.InstallProgress.Value = 100;
            progressWindow.ProgressText.Text = "完了";
            MessageBox.Show(progressWindow, "インストールが完了しました。楽しんでね～", "インストール完了", MessageBoxButton.OK, MessageBoxImage.Information);
            progressWindow.Close();
            // The main window closes before the optional launch; the checkbox is still read after
            // Close because the control object remains in memory.
            Close();

            if (LaunchCheckBox.IsChecked == true)
            {
                // Process.Start gets only the exe path, so the current directory is moved to the
                // game folder first for the game to start there.
                Directory.SetCurrentDirectory(to + "\\GameKaihatsubu\\Game");
                Process.Start(to + "\\GameKaihatsubu\\Game\\Game.exe");
            }
        }

        /// <summary>
        /// Builds the archive URL from versionList at the combo box's selected index. With nothing
        /// selected, SelectedIndex is -1 and the indexer throws ArgumentOutOfRangeException, which
        /// is reported as "no version selected". Example: index 0 with list ["1.0","0.9"] gives a
        /// file name of Game-1.0.zip.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            String downloadFile;
            try
            {
                downloadFile = "https://games.example/GameWebsite/download/Game-" + versionList[Versions.SelectedIndex] + ".zip";
            } catch (Exception exception) when (exception is NullReferenceException || exception is ArgumentOutOfRangeException)
            {
                MessageBox.Show(this, "バージョンが選択されていないのでインストールが出来ませんでした。\n「バージョン情報を更新」を押してみるかインターネット接続を再確認してみてください。\nError message: " + exception.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Passes the folder text exactly as typed; Install checks that the folder exists.
            await Install(downloadFile, PathTextBox.Text);
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Not awaited; a failed refresh shows its own message and leaves the current list in
            // place.
            RefreshVersions();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder dialog, opened at the path currently in the text box,
            // and only replaces the text when the user confirms with OK.
            var folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.SelectedPath = PathTextBox.Text;
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PathTextBox.Text = folderBrowser.SelectedPath;
            }
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, "ゲームインストーラ\n\nゲームをダウンロードするためのプログラムです。\n初回のインストールのみならずアップデートにも使えます。\n適当に作ったからバグとかいっぱいあるかも～\n\nバージョン" + App.Version + "\n© 2023 Taro Yamada", "ゲームインストーラについて", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
