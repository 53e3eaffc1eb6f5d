/*
 * Checks at startup that this installer is the current published one, and supplies shared helpers
 * for the installer window. The private constructor downloads the published version text. It shuts
 * the application down if that text comes back empty or differs from Version. GetContentAsString
 * turns every HTTP error status and every exception into an empty string, so callers test for ""
 * instead of catching exceptions. The two shortcut methods both build a .lnk through the Windows
 * Script Host COM object and differ only in the folder they write to.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;

namespace GameInstaller
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The check compares this text to the downloaded text for exact equality, so the remote
        /// file must contain exactly this text, e.g. "1.0.3", with no extra whitespace or line
        /// break.
        /// </summary>
        public static readonly string Version = "1.0.3";
        private App()
        {
            // The constructor waits on .Result, so the check finishes before construction
            // continues.
            String latestVersion = GetContentAsString("https://games.example/GameWebsite/download/installer_version.txt").Result;
            if (latestVersion == "")
            {
                MessageBox.Show("オンラインのファイルを取得できませんでした。接続を確認してみてください。", "接続エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown only requests that the application end, so the return is needed to stop
                // the version comparison below from also running and showing a second error.
                Shutdown();
                return;
            }
            if (latestVersion != Version)
            {
                MessageBox.Show("インストーラのバージョンが最新ではありません。\n更新してください。\n現在のバージョン: " + Version +"\n最新版: " + latestVersion, "バージョンエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
        }
        /// <summary>
        /// Returns the response body as a string, or "" on a non-success status or any exception,
        /// so an empty body and a failure look the same to callers.
        /// </summary>
        public static async Task<string> GetContentAsString(string url)
        {
            var httpClient = new HttpClient();
            try
            {
                var response = await httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    return "";
                }
                var content = await response.Content.ReadAsStringAsync();
                return content;
            } catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Puts the shortcut in a "ゲーム" folder under Programs in the all-users Start Menu and
        /// creates that folder first if it is missing.
        /// </summary>
        public static void CreateStartMenuShortcut(string pathToExe, string shortcutName)
        {
            string commonStartMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
            string appStartMenuPath = System.IO.Path.Combine(commonStartMenuPath, "Programs", "ゲーム");
            Console.WriteLine(commonStartMenuPath);
            Console.WriteLine(appStartMenuPath);

            if (!Directory.Exists(appStartMenuPath))
                Directory.CreateDirectory(appStartMenuPath);

            string shortcutLocation = System.IO.Path.Combine(appStartMenuPath, shortcutName + ".lnk");
            // Creates the COM object for this CLSID and casts it to WshShell. CreateShortcut only
            // builds the shortcut in memory, and the .lnk file is written by Save.
            var shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);
            // The working directory is the exe's own folder, so paths the game resolves relative
            // to its working directory point beside the exe.
            shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(pathToExe);
            shortcut.TargetPath = pathToExe;

            shortcut.Save();
        }

        /// <summary>
        /// Follows the same steps as CreateStartMenuShortcut but writes into the current user's
        /// Desktop folder, which this method does not create.
        /// </summary>
        public static void CreateDesktopShortcut(string pathToExe, string shortcutName)
        {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Console.WriteLine(desktopPath);
            string shortcutLocation = System.IO.Path.Combine(desktopPath, shortcutName + ".lnk");
            var shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);
            shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(pathToExe);
            shortcut.TargetPath = pathToExe;


            shortcut.Save();
        }
    }
}
