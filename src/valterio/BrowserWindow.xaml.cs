/*
 * Hosts the login web page and pulls the login result out of each URL it navigates to. After every
 * navigation the handler silences script errors, splits the query string, and writes the "code"
 * and "swTag" values into the static MainWindow.loginData, which MainWindow's timer polls; a
 * non-empty code closes this window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace valterio
{
    /// <summary>
    /// BrowserWindow.xaml 的交互逻辑
    /// </summary>
    public partial class BrowserWindow : Window
    {
        public BrowserWindow()
        {
            InitializeComponent();
            // Kept out of the taskbar so only the main window appears there; MainWindow positions
            // this window and minimizes it together with itself.
            ShowInTaskbar = false;
            // 订阅 WebBrowser 控件的 Navigated 事件
            webBrowser1.Navigated += WebBrowser1_Navigated;
        }

        private void WebBrowser1_Navigated(object sender, NavigationEventArgs e)
        {
            try
            {
                // 抑制脚本错误弹窗
                dynamic activeX = webBrowser1.GetType().InvokeMember("ActiveXInstance",
                        System.Reflection.BindingFlags.GetProperty |
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic,
                        null, webBrowser1, new object[] { });

                activeX.Silent = true;

                // 获取当前 URL
                Uri uri = e.Uri;

                // 解析 URL 参数
                string[] queryItems = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                Dictionary<string, string> queryParameters = new Dictionary<string, string>();

                // Only items with exactly one '=' are kept: "code=ab" maps code to "ab", while
                // "flag" or "a=b=c" are dropped. A repeated key keeps its last value, and values
                // stay as written in the URL, without decoding.
                foreach (string item in queryItems)
                {
                    string[] parameterPair = item.Split('=');
                    if (parameterPair.Length == 2)
                    {
                        queryParameters[parameterPair[0]] = parameterPair[1];
                    }
                }

                // 获取参数值
                MainWindow.loginData.code = queryParameters.ContainsKey("code") ? queryParameters["code"] : string.Empty;
                // Both fields are overwritten on every navigation, so a later page without these
                // parameters resets them to empty.
                MainWindow.loginData.swTag = queryParameters.ContainsKey("swTag") ? queryParameters["swTag"] : string.Empty;

                if (!string.IsNullOrEmpty(MainWindow.loginData.code))
                {
                    // 关闭窗口
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An exception occurred: " + ex.Message, "Exception Alert");
            }
        }
        private void MainWindow_OnActivated(object sender, EventArgs e)
        {
        }

    }
}
