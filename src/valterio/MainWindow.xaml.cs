/*
 * Downloads and unpacks a zip package once, then shows a login browser and starts the unpacked
 * program with the login result. On load, a status file in the "valterio" folder under the app
 * directory is compared with the package URL. On a mismatch that folder is emptied, and the zip is
 * streamed to disk with progress shown, extracted and deleted, and the URL recorded. Either path
 * then opens BrowserWindow and starts a one-second timer that waits for loginData.code, launches
 * Win\valterio.exe and closes. The browser window is kept at a fixed offset from this window and
 * follows its moves, minimizing and closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace valterio
{
    public partial class MainWindow : Window
    {
        private HttpClient _client = new HttpClient();
        private BrowserWindow _browserWindow;
        /// <summary>
        /// Started only once the package is in place; its ticks poll loginData until the browser
        /// window supplies a code.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Extraction folder, set in Window_Loaded before the timer can start; Timer_Tick reads it.
        /// </summary>
        private string _directoryPath;
        public MainWindow()
        {
            InitializeComponent();
            DownloadProgressBar.Minimum = 0;
            DownloadProgressBar.Maximum = 100;
            DownloadProgressBar.Value = 0;
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += Timer_Tick;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Ticks with no code yet do nothing, so polling continues each second until login
            // finishes or the window closes.
            if (!string.IsNullOrEmpty(loginData.code))
            {
                // 停止 Timer
                _timer.Stop();

                string winFolderPath = System.IO.Path.Combine(_directoryPath, "Win");

                if (!Directory.Exists(winFolderPath))
                {
                    MessageBox.Show("Win 文件夹不存在1");
                    Close();
                    return;
                }
                // 查找 valterio.exe 文件
                string valterioExePath = System.IO.Path.Combine(winFolderPath, "valterio.exe");
                if (File.Exists(valterioExePath))
                {
                    // Both values go into a single argument, e.g. code "abc" and swTag "x1" give
                    // "abc=x1"; an empty swTag gives "abc=".
                    string arguments = loginData.code + "=" + loginData.swTag;

                    // 启动 valterio.exe 进程
                    Process.Start(new ProcessStartInfo(valterioExePath)
                    {
                        Arguments = arguments,
                        UseShellExecute = false
                    });
                }
                else
                {
                    MessageBox.Show("valterio.exe 不存在!");
                }

                // The launcher closes whether or not the program was found, and OnClosed then
                // closes the browser window too.
                Close();
            }
        }

        private void ShowBrowserWindow()
        {
            // 显示 BrowserWindow
            _browserWindow = new BrowserWindow();
            _browserWindow.Show();
            _browserWindow.Owner = this;
            if (_browserWindow != null)
            {
                double offsetLeft = 353;
                double offsetTop = 226;
                _browserWindow.Left = this.Left + offsetLeft;
                _browserWindow.Top = this.Top + offsetTop;
            }
        }

        private void setVisibility()
        {
            ShowBrowserWindow();
            loadingImage.Visibility = Visibility.Hidden;
            DownloadProgressBar.Visibility = Visibility.Hidden;
            bgImage.Visibility = Visibility.Visible;
            closeButton.Visibility = Visibility.Visible;
            minimizeButton.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Shared between the two windows: BrowserWindow writes these values from the navigated URL
        /// and Timer_Tick reads them.
        /// </summary>
        public static class loginData
        {
            public static string code { get; set; }
            public static string swTag { get; set; }
        }

        private void mainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string url = "https://cdn.launcher.example/download/sw_pack/PCWin_sw_v0.12.190.1000.202410211518.zip";
            // 获取程序的运行路径
            string appPath = AppDomain.CurrentDomain.BaseDirectory;

            // 设置保存路径为程序运行路径下的子文件夹
            string savePath = System.IO.Path.Combine(appPath, "valterio");
            string statusFilePath = System.IO.Path.Combine(savePath, "download_status.txt");

            // 确保目标文件夹存在
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // The folder name is the zip's file name without extension, the same folder
            // DownloadAndExtractAsync extracts into, so the Win checks find the unpacked files.
            string folderName = System.IO.Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath);
            _directoryPath = System.IO.Path.Combine(savePath, folderName);

            // 检查下载状态记录文件
            
            if (File.Exists(statusFilePath) && File.ReadAllText(statusFilePath) == url)
            {
                // 文件已下载且无需更新
                setVisibility();
                string winFolderPath = System.IO.Path.Combine(_directoryPath, "Win");

                if (Directory.Exists(winFolderPath))
                {
                    // 查找 valterio.exe 文件
                    string valterioExePath = System.IO.Path.Combine(winFolderPath, "valterio.exe");
                    if (File.Exists(valterioExePath))
                    {
                        _timer.Start();
                    }
                    else
                    {
                        MessageBox.Show("valterio.exe 不存在!");
                    }
                }
                else
                {
                    MessageBox.Show("Win 文件夹不存在2");
                }
            }
            else
            {
                // 文件不存在或有更新，先清空目标文件夹，再开始下载
                DirectoryInfo di = new DirectoryInfo(savePath);
                // Everything under savePath is removed, the status file included, so an old or
                // partial package never mixes with the new one.
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }

                // 开始下载并异步解压
                try
                {
                    await DownloadAndExtractAsync(url, savePath);
                }
                catch (HttpRequestException ex)
                {
                    MessageBox.Show("下载失败：" + ex.Message);
                    Close();
                    return;
                }
                setVisibility();

                // 记录最新下载的文件名
                File.WriteAllText(statusFilePath, url);
                _timer.Start();
            }
        }

        /// <summary>
        /// Streams the response into a zip in savePath, reporting progress per chunk, then extracts
        /// it into a folder named after the zip and deletes the zip.
        /// </summary>
        private async Task DownloadAndExtractAsync(string url, string savePath)
        {
            // 推导出文件名或者路径
            string fileName = Path.GetFileName(new Uri(url).AbsolutePath);
            string zipPath = Path.Combine(savePath, fileName);
            // 开始下载文件
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            using (var stream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var totalRead = 0L;
                var buffer = new byte[8192];
                var isMoreToRead = true;

                do
                {
                    var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                    totalRead += read;

                    // 更新进度
                    UpdateProgress(totalRead, response.Content.Headers.ContentLength.GetValueOrDefault());

                    if (read == 0)
                    {
                        isMoreToRead = false;
                    }
                    else
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                    }
                } while (isMoreToRead);
            }
            // 异步解压缩
            string extractPath = Path.Combine(savePath, Path.GetFileNameWithoutExtension(zipPath));
            if (!Directory.Exists(extractPath))
            {
                Directory.CreateDirectory(extractPath);
            }
            // Extraction runs on a thread-pool thread so the window stays responsive.
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractPath));
            File.Delete(zipPath); // 解压缩完成后删除压缩包
        }

        /// <summary>
        /// Percent is totalRead*100/totalLength, or 0 when the length is unknown; e.g. 5,000,000 of
        /// 20,000,000 bytes gives 25, shown as "(50/200) 25.00%" because both counts are
        /// integer-divided by 100000 for the text.
        /// </summary>
        private void UpdateProgress(long totalRead, long totalLength)
        {
            // 计算进度百分比
            var progressPercent = totalLength > 0 ? (double)totalRead * 100 / totalLength : 0d;
            // Dispatcher.Invoke lets the controls be updated whatever thread the read loop resumes
            // on.
            this.Dispatcher.Invoke(() =>
            {
                DownloadProgressBar.Value = progressPercent;
                totalRead = totalRead / 100000;
                totalLength = totalLength / 100000;
                ProgressTextBlock.Text = string.Format("正在下载：({0}/{1}) {2:F2}%", totalRead, totalLength, progressPercent);
            });
        }

        /// <summary>
        /// Keeps the browser window at the same offset from this window's top-left corner that
        /// ShowBrowserWindow sets, so it moves along when dragged.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            if (_browserWindow != null)
            {
                double offsetLeft = 353;
                double offsetTop = 226;
                _browserWindow.Left = this.Left + offsetLeft;
                _browserWindow.Top = this.Top + offsetTop;
            }
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_browserWindow != null)
            {
                double offsetLeft = 353;
                double offsetTop = 226;
                _browserWindow.Left = this.Left + offsetLeft;
                _browserWindow.Top = this.Top + offsetTop;
            }
        }

        /// <summary>
        /// Mirrors minimize and restore onto the browser window, which has no taskbar button of its
        /// own.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            if (_browserWindow != null)
            {
                _browserWindow.WindowState = this.WindowState;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _browserWindow?.Close();
        }

        private void MainWindow_OnActivated(object sender, EventArgs e)
        {
        }
    }
}
