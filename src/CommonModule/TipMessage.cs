/*
 * Shows a non-modal WPF tip window built entirely in code, with an icon on the left and wrapped
 * message text on the right. The static `that` and `isOpen` track the most recently opened window,
 * and its Closed handler resets `isOpen`. CloseWindow passes the close to that window's
 * dispatcher, so it can be called from a worker thread. The three batch counters are plain shared
 * static fields.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LabelWorkStation.CommonModule
{
    /// <summary>
    /// 工作站提示窗口（WPF，代码构建，无 XAML），同时记录批量下载/上传的计数
    /// </summary>
    public class TipMessage : Window
    {
        /// <summary>
        /// 当前提示窗口
        /// </summary>
        public static TipMessage that;

        /// <summary>
        /// 提示窗口是否打开
        /// </summary>
        public static bool isOpen = false;

        /// <summary>
        /// 本批总数
        /// </summary>
        public static int DgkCount = 0;

        /// <summary>
        /// 本批成功数
        /// </summary>
        public static int DgkSuc = 0;

        /// <summary>
        /// 本批失败数
        /// </summary>
        public static int DgkFail = 0;

        /// <summary>
        /// 打开提示窗口
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="message">提示信息</param>
        /// <param name="iconPath">图标路径</param>
        /// <param name="windowType">所属窗口类型</param>
        public static void Show(string title, string message, string iconPath, WindowType windowType)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16) };
            // Path.GetFullPath resolves a relative iconPath against the current working directory,
            // giving the absolute path the Uri needs.
            panel.Children.Add(new Image { Source = new BitmapImage(new Uri(Path.GetFullPath(iconPath))), Width = 32, Height = 32 });
            panel.Children.Add(new TextBlock { Text = message, Margin = new Thickness(12, 0, 0, 0), TextWrapping = TextWrapping.Wrap });
            // Width is fixed and height follows the content. Each call replaces `that`, so an
            // earlier window can no longer be reached through CloseWindow.
            that = new TipMessage { Title = title, Content = panel, Width = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // Runs however the window closes, whether by the user or by CloseWindow.
            that.Closed += (sender, e) => isOpen = false;
            isOpen = true;
            // Show returns at once and does not wait for the window to close.
            that.Show();
        }

        /// <summary>
        /// 关闭提示窗口
        /// </summary>
        public static void CloseWindow()
        {
            if (that != null)
            {
                // Dispatcher.Invoke blocks the caller until Close has run on the window's own
                // thread.
                that.Dispatcher.Invoke(() => that.Close());
            }
        }
    }
}
