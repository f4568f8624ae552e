/*
 * Keeps a local game folder in step with a remote build and then launches it. After the window
 * renders, a leftover archive is hash-checked and then extracted or deleted, and CheckForUpdates
 * compares the local version file with the remote version text. A difference, or a missing local
 * file, makes InstallGameFiles start an asynchronous archive download. Its completion callback
 * verifies the hash, replaces the game folder by extraction and writes the new version. Each step
 * reports through the States property, and the main button launches or retries depending on that
 * state.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace EarthLuncher
{
    /// <summary>
    /// The States setter maps each value to a pair of label texts; Info_Click reacts only to ready,
    /// failed and extractFailed, so in any other state a button click does nothing.
    /// </summary>
    internal enum LuncherState {
        loading,
        ready,
        failed,
        downloadingGame,
        downloadingUpdate,
        extract,
        extractFailed
    }

    //Version Structure
    internal struct EVersion
    {
        /// <summary>
        /// Stored as short, so each dotted part must fit -32768..32767 or Int16.Parse throws an
        /// OverflowException.
        /// </summary>
        private short Major;
        private short Minor;
        private short Build;
        private short Revision;
        /// <summary>
        /// All-zero version, passed on first install when no local version file exists yet.
        /// </summary>
        internal static EVersion zero = new EVersion(0,0,0,0);

        public EVersion(short major, short minor, short build, short revision)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        internal EVersion(string version)
        {
            string[] vers = version.Split('.');
            if(vers.Length != 4)
            {
                Major = 0;
                Minor = 0;
                Build = 0;
                Revision = 0;
            }
            else
            {
                Major = Int16.Parse(vers[0]);
                Minor = Int16.Parse(vers[1]);
                Build = Int16.Parse(vers[2]);
                Revision = Int16.Parse(vers[3]);
            }
            
        }

        internal bool IsDifferentThan(EVersion ver)
        {
            if(Major != ver.Major) { return true; }
            if(Minor != ver.Minor) { return true; }
            if(Build != ver.Build) { return true; }
            if(Revision != ver.Revision) { return true; }
            return false;
        }

        /// <summary>
        /// Produces the same dotted form the string constructor parses, so written version files
        /// read back unchanged.
        /// </summary>
        public override string ToString()
        {
            return $"{Major}.{Minor}.{Build}.{Revision}";
        }
    }
    public partial class MainWindow : Window
    {
        string rootPath;
        string versionFile;
        string gameZip;
        string gameExe;

        private LuncherState _states;
        internal LuncherState States
        {
            get { return _states; }
            set
            {
                _states = value;
                
                // Both labels are set together so the button caption and status line always match
                // the state; an undefined value is stored as loading without touching the labels.
                switch (_states)
                {
                    case LuncherState.loading:
                        Info.Content = "加载中...";
                        AppState.Text = "加载中...";
                        break;
                    case LuncherState.ready:
                        Info.Content = "开始";
                        AppState.Text = "加载完成";
                        break;
                    case LuncherState.failed:
                        Info.Content = "重试";
                        AppState.Text = "更新失败";
                        break;
                    case LuncherState.downloadingGame:
                        Info.Content = "下载程序中...";
                        AppState.Text = "初始化下载...";
                        break;
                    case LuncherState.downloadingUpdate:
                        Info.Content = "下载更新中...";
                        AppState.Text = "初始化下载...";
                        break;
                    case LuncherState.extract:
                        Info.Content = "解压中...";
                        AppState.Text = "解压中...";
                        break;
                    case LuncherState.extractFailed:
                        Info.Content = "解压失败";
                        AppState.Text = "解压失败";
                        break;
                    default:
                        _states = LuncherState.loading;
                        break;
                }
            }
        }
        /// <summary>
        /// All paths derive from the process's current working directory, not the executable's
        /// folder, so the working directory decides where the version file, archive and game folder
        /// live.
        /// </summary>
        public MainWindow()
        {

            InitializeComponent();

            //设置加载状态
            States = LuncherState.loading;
            //游戏目录
            rootPath = Directory.GetCurrentDirectory();
            versionFile = Path.Combine(rootPath, "Version.txt");
            gameZip = Path.Combine(rootPath, "Earth.Zip");
            // The executable sits inside the Earth subfolder, which ExtractZip empties before each
            // extraction.
            gameExe = Path.Combine(rootPath, "Earth", "CovidEarth.exe");

        }

        /* Functions to download patch and game content */

        /// <summary>
        /// Check current versionm then compare to online version
        /// </summary>
        private void CheckForUpdates()
        {
            States = LuncherState.downloadingUpdate;
            if (File.Exists(versionFile))
            {
                EVersion currentVer = new EVersion(File.ReadAllText(versionFile));
                VersionText.Content = "v" + currentVer.ToString();

                try
                {
                    string onlineVer = "";
                    using (var client = new WebClient())
                    {
                        onlineVer = client.DownloadString("http://updates.example/Downloads/Newest/Version.txt");
                    }
                    
                    EVersion newestVer = new EVersion(onlineVer);
                    // newestVer travels through the download as its user-state token and is
                    // written to the version file only after a verified extraction.
                    if (newestVer.IsDifferentThan(currentVer))
                    {
                        InstallGameFiles(newestVer);
                    }
                    else
                    {
                        States = LuncherState.ready;
                        AppState.Text = "已是最新版本，无需更新";
                    }
                }
                catch (Exception error)
                {
                    // Network errors and unparsable remote version text land here and turn the
                    // button into a retry.
                    States = LuncherState.failed;
                    MessageBox.Show("更新失败，错误: " + error);
                }
            }
            else
            {
                File.Create(versionFile).Dispose();
                File.WriteAllText(versionFile, "0.0.0.0");
                InstallGameFiles(EVersion.zero, false);
            }
        }


        /// <summary>
        /// Install Game's Latest Files from online source
        /// </summary>
        ///
        private void InstallGameFiles(EVersion _onlineVer = default(EVersion), bool _isUpdate = true)
        {
            // Returns as soon as the download starts; the result arrives later in
            // DownloadCompletedCallBack, which receives _onlineVer as e.UserState.
            try
            {
                var client = new WebClient();
                if (_isUpdate)
                {
                    States = LuncherState.downloadingUpdate;
                    
                }
                else
                {
                    States = LuncherState.downloadingGame;
                    // On first install the caller only had the zero version, so the real remote
                    // version is read synchronously here before the archive download begins.
                    _onlineVer = new EVersion(client.DownloadString("http://updates.example/Downloads/Newest/Version.txt"));
                }
                
                client.DownloadFileCompleted += DownloadCompletedCallBack;
                client.DownloadFileAsync(new Uri("http://updates.example/Downloads/Newest/Earth.zip"), gameZip, _onlineVer);
                client.DownloadProgressChanged += Client_DownloadProgressChanged;


            }
            catch (Exception error)
            {
                States = LuncherState.failed;
                MessageBox.Show("更新失败，错误: " + error);
            }
        }

        /// <summary>
        /// Runs on each progress report; e.g. 1,048,576 of 4,194,304 bytes shows "文件大小 4MB 已下载 1MB
        /// 25%".
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Info.Content = "正在更新\n已下载" + e.ProgressPercentage.ToString() + "%";
            AppState.Text = "文件大小 " + ConvertBytesToString(e.TotalBytesToReceive) + $" 已下载 {ConvertBytesToString(e.BytesReceived)} {e.ProgressPercentage}%";
        }

        /// <summary>
        /// Picks the largest unit the value reaches and rounds to two decimals: 500 gives "500B",
        /// 1536 gives "1.5KB", 5,242,880 gives "5MB".
        /// </summary>
        private static String ConvertBytesToString(long bytes) 
        {
        if(bytes < 1024f) return bytes.ToString() + "B";
        //Kilobytes Condition
        else if (bytes < 1024f * 1024f) return Math.Round((bytes / 1024f),2).ToString() + "KB";
        //Megabytes Condition
        else if (bytes < 1024f * 1024f * 1024f) return Math.Round((bytes / 1024f / 1024f), 2).ToString()  + "MB";
        //Gigabytes
        else return Math.Round((bytes / 1024f / 1024f / 1024f), 2).ToString()  + "GB";
        }
        /// <summary>
        /// Divides twice by 1024 in float arithmetic, e.g. 3,145,728 bytes gives 3.
        /// </summary>
        private static double ConvertBytesToMegabytes(long bytes)
        {
            return (bytes / 1024f) / 1024f;
        }

        private static double ConvertKilobytesToMegabytes(long kilobytes)
        {
            return kilobytes / 1024f;
        }

        /// <summary>
        /// A download error stops here; otherwise the hash is checked, the archive extracted, and
        /// only then the version recorded.
        /// </summary>
        private void DownloadCompletedCallBack(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                States = LuncherState.failed;
                MessageBox.Show("更新失败，错误: " + e.Error);
                return;
            }
            string newestVersion = e.UserState.ToString();
            States = LuncherState.extract;
            if(CompareFileHash(gameZip,"http://updates.example/Downloads/Newest/Hash.txt"))
            {
                ExtractZip(rootPath);
                // ExtractZip reports failure only through States, so returning here leaves the old
                // version text in place and the next check downloads again.
                if (States == LuncherState.extractFailed) { return; }
            }
            else
            {
                States = LuncherState.failed;
                // Overrides the caption set by the failed state so the user sees why a retry is
                // needed.
                Info.Content = "下载文件损坏\n点击重新下载";
                return;
            }
            File.WriteAllText(versionFile, newestVersion);
            VersionText.Content = newestVersion;
        }

        /// <summary>
        /// Clears the Earth folder, then extracts into the root, so the archive is expected to
        /// contain that folder; ExtractToDirectory throws on files that already exist, which is why
        /// clearing comes first, and the archive is deleted only after success.
        /// </summary>
        private void ExtractZip(string extractPath)
        {
            try
            {
               DeleteDir(Path.Combine(rootPath, "Earth"));
                ZipFile.ExtractToDirectory(gameZip, rootPath);
                File.Delete(gameZip);
                States = LuncherState.ready;
            }
            catch(Exception error)
            {
                States = LuncherState.extractFailed;
                MessageBox.Show("解压失败，错误: " + error);
            }
        }
        //清除指定文件和文件夹下的所有文件
        public static void DeleteDir(string srcPath)
        {
            // Empties the folder but keeps the folder itself; a missing folder is a no-op.
            if (!Directory.Exists(srcPath))
                return;
            try
            {
                //获取该文件下所有文件和目录
                DirectoryInfo dir = new DirectoryInfo(srcPath);
                // Only top-level entries are listed; subfolders go through Delete(true), which
                // removes their contents recursively.
                FileSystemInfo[] fileInfo = dir.GetFileSystemInfos();
                for (int i = 0; i < fileInfo.Length; i++)
                {
                    //判断是否为文件夹
                    if (fileInfo[i] is DirectoryInfo)
                    {
                        //声明一个文件夹
                        DirectoryInfo file = new DirectoryInfo(fileInfo[i].FullName);
                        //把指定路劲的文件夹删除
                        file.Delete(true);
                    }
                    else
                    {
                        File.Delete(fileInfo[i].FullName);//把指定路劲的文件删除
                    }
                }
            }
            catch (Exception err)
            {
                // The first failing entry ends the loop and shows a message without rethrowing, so
                // ExtractZip continues and any remaining files can make extraction throw.
                MessageBox.Show("删除失败" + err);
            }
        }
        
        
        /* Window Events */
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            
            // An archive left from an earlier run is reused if its hash matches, otherwise
            // discarded; the update check runs either way.
            if(File.Exists(gameZip))
            {
                if (CompareFileHash(gameZip,"http://updates.example/Downloads/Newest/Hash.txt"))
                {
                    ExtractZip(rootPath);
                }
                else
                {
                    File.Delete(gameZip);
                    MessageBox.Show("DeleteZip");
                }
            }
            CheckForUpdates();
        }

        /* Button Events */
        private void Info_Click(object sender, RoutedEventArgs e)
        {
            // ready launches the game, while failed and extractFailed both rerun the full update
            // check.
            if(States == LuncherState.ready)
            {
                if(File.Exists(gameExe)) 
                {
                    ProcessStartInfo gameProcessInfo = new ProcessStartInfo(gameExe);
                    // The working directory is set to the game folder so the started program
                    // resolves relative paths from there.
                    gameProcessInfo.WorkingDirectory = Path.Combine(rootPath, "Earth");
                    Process.Start(gameProcessInfo);
                    this.Close();
                }
                else
                {
                    States = LuncherState.failed;
                    Info.Content = "文件丢失或损坏\n点击重试";
                    File.WriteAllText(versionFile, "0.0.0.0");
                }
            }
            else if(States == LuncherState.failed) {
                CheckForUpdates();
            }
            else if(States == LuncherState.extractFailed) {

                CheckForUpdates();
            }
        }

        /// <summary>
        /// Compare Zip File with datas from web
        /// </summary>
        /// <param name="path"> local path </param>
        /// <param name="url"> hash file url </param>
        /// <returns></returns>
        public static bool CompareFileHash(string path, string url)
        {
           

            // Uses the algorithm configured as default for HashAlgorithm.Create(); the remote hash
            // must come from the same algorithm.
            HashAlgorithm hashAlg = HashAlgorithm.Create();
            // FileMode.Open throws if the file is absent; both callers reach here right after an
            // existence check or a completed download.
            FileStream fileStream = new FileStream(path, FileMode.Open);

            byte[] hashBytes = hashAlg.ComputeHash(fileStream);
            fileStream.Close();

            //byte[] to str
            var sb = new StringBuilder();
            // Each byte becomes two lowercase hex digits, e.g. 0x0A becomes "0a".
            for (int i = 0; i < hashBytes.Length; i++)
            {
                //string 一个字节，小写
                sb.Append(hashBytes[i].ToString("x2"));
            }

            //格式化
            string zipHash = sb.ToString();

            //在线Hash
            string OnlineHash = "";
            try
            {
                WebClient wc = new WebClient();
                OnlineHash = wc.DownloadString(url);
            }
            catch(Exception err)
            {
                MessageBox.Show("获取服务端hash值失败 " + err);
            }
            


            //对比两个Hash
            if(zipHash == OnlineHash) 
            {
                return true;
            } else  
            {
                return false;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the window by pressing anywhere on it.
            DragMove();
        }

        private void Window_Exit(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application rather than just closing this window.
            App.Current.Shutdown();
        }

        private void Window_Minimize(object sender, RoutedEventArgs e)
        {
            // Acts on the application's main window, which is this window at startup.
            App.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        private void Window_Maximize(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal on each click.
            if (App.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                App.Current.MainWindow.WindowState = WindowState.Normal;
            }
            else
            {
                App.Current.MainWindow.WindowState = WindowState.Maximized;
            }
        }
    }
}
