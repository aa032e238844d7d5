/*
 * Fetches the complaint ranking from the API and shows it two ways: as a one-line scrolling ticker
 * and in a detail dialog. A five-minute timer, the startup and refresh paths and the dialog button
 * all call RefreshComplaintRankingsAsync. That method writes _complaintRankings, the status text
 * and the ticker text, and on failure it keeps the last good rows. It then calls
 * RestartComplaintTicker, which rebuilds the single Storyboard from the measured text width. The
 * mouse and visibility handlers only pause, resume or stop that Storyboard, so they rely on it
 * having been begun as controllable with this window as its container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow
    {
        private readonly DispatcherTimer _complaintRefreshTimer = new DispatcherTimer();
        private List<ComplaintRankingEntry> _complaintRankings =
            new List<ComplaintRankingEntry>();
        private readonly Storyboard _complaintTickerAnimation = new Storyboard();
        private string _complaintRankingsStatus = "正在读取 95598 投诉榜…";

        private void InitializeComplaintRankings()
        {
            _complaintRefreshTimer.Interval = TimeSpan.FromMinutes(5);
            _complaintRefreshTimer.Tick += async (_, __) =>
                await RefreshComplaintRankingsAsync();
            // Preview mode never starts the timer, so the rows that TryRunFeaturePreview fills in
            // stay on screen.
            if (!IsFeaturePreview)
                _complaintRefreshTimer.Start();
            IsVisibleChanged += (_, __) =>
            {
                // The ticker stops while the window is hidden and is rebuilt when it shows again;
                // RestartComplaintTicker does not animate while IsVisible is false.
                if (IsVisible)
                    RestartComplaintTicker();
                else
                    _complaintTickerAnimation.Stop(this);
            };
        }

        /// <summary>查询失败不清空上次成功数据，也绝不展示估算值。</summary>
        private async Task RefreshComplaintRankingsAsync()
        {
            // The busy flag drops overlapping calls from the timer, the window load,
            // RefreshAllAsync and the dialog button; a dropped caller just returns and keeps the
            // current data.
            if (_complaintRankingsBusy || _lifetime.IsCancellationRequested)
                return;
            _complaintRankingsBusy = true;
            try
            {
                List<ComplaintRankingEntry> rows =
                    await _api.GetComplaintRankingsAsync(_lifetime.Token);
                // If the window closed during the await, the method returns here without storing
                // the rows, and the finally still clears the busy flag.
                if (_lifetime.IsCancellationRequested)
                    return;
                _complaintRankings = rows;
                _complaintRankingsStatus = rows.Count == 0
                    ? "近 30 天暂无有效投诉记录"
                    : "按游戏内近 30 天有效投诉单数排序 · 每 5 分钟自动刷新";
                // Entries are joined with wide spaces into one long line. An empty list shows the
                // status sentence instead, and RestartComplaintTicker then leaves that sentence
                // static because there are no rows.
                ComplaintTickerText.Text = rows.Count == 0
                    ? _complaintRankingsStatus
                    : string.Join("　　　",
                        rows.Select(row => row.Summary));
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                ApiException api = ex as ApiException;
                // A 404 from the API gets a message of its own; every other failure, including
                // errors that are not ApiException, gets the generic one.
                _complaintRankingsStatus = api != null && api.StatusCode == 404
                    ? "95598 投诉榜尚未开放，请更新服务端"
                    : "95598 投诉榜暂不可用，请稍后刷新";
                // If earlier rows are still held, the ticker keeps showing them behind a "[上次数据]"
                // prefix and the status notes that they are old. The error text replaces the
                // ticker only when no rows were ever loaded.
                if (_complaintRankings.Count == 0)
                    ComplaintTickerText.Text = _complaintRankingsStatus;
                else
                {
                    _complaintRankingsStatus += "；当前显示上次成功读取的数据";
                    ComplaintTickerText.Text = "[上次数据] " +
                        string.Join("　　　",
                            _complaintRankings.Select(row => row.Summary));
                }
            }
            finally { _complaintRankingsBusy = false; }
            ComplaintTickerPanel.ToolTip = _complaintRankingsStatus;
            RestartComplaintTicker();
        }

        /// <summary>文字使用固定速度的单个 Storyboard；减弱动态效果时改为静态显示。</summary>
        private void RestartComplaintTicker()
        {
            if (ComplaintTickerText == null || ComplaintTickerViewport == null)
                return;
            _complaintTickerAnimation.Stop(this);
            _complaintTickerAnimation.Children.Clear();
            // Measuring with infinite width and a height of 24 gives the full single-line width of
            // the text. That width decides both whether the text scrolls and how far it travels.
            ComplaintTickerText.Measure(new Size(double.PositiveInfinity, 24));
            double textWidth = ComplaintTickerText.DesiredSize.Width;
            // Left is reset to 0 before any early return, so a ticker that stops never stays
            // parked partway through a scroll.
            Canvas.SetLeft(ComplaintTickerText, 0);
            if (!IsVisible || _complaintRankings.Count == 0)
                return;
            // There is no animation when the text already fits the viewport or when client-area
            // animation is turned off in the system settings; the text then stays still at Left 0.
            if (textWidth <= ComplaintTickerViewport.ActualWidth ||
                !SystemParameters.ClientAreaAnimation)
            {
                return;
            }
            // The text slides from 0 to minus its own width, so it leaves the left edge completely
            // before the loop repeats. The speed is about 45 units per second, with a floor of 8
            // seconds. Example: 1200-wide text in a 600-wide viewport gives (1200 + 600) / 45 = 40
            // s; 200-wide text in a 150-wide viewport gives 7.8 s, which is raised to 8 s.
            DoubleAnimation animation = new DoubleAnimation(
                0, -textWidth,
                TimeSpan.FromSeconds(System.Math.Max(
                    8, (textWidth + ComplaintTickerViewport.ActualWidth) / 45)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(animation, ComplaintTickerText);
            Storyboard.SetTargetProperty(animation, new PropertyPath(
                Canvas.LeftProperty));
            _complaintTickerAnimation.Children.Add(animation);
            // The Storyboard is begun as controllable, with this window as the container, so the
            // later Pause, Resume and Stop calls that pass this reach it.
            _complaintTickerAnimation.Begin(this, true);
            // If the ticker is rebuilt while the pointer is already over the panel, it starts
            // paused, the same as after MouseEnter.
            if (ComplaintTickerPanel.IsMouseOver)
                _complaintTickerAnimation.Pause(this);
        }

        private void ComplaintTicker_SizeChanged(
            object sender,
            SizeChangedEventArgs e)
        {
            RestartComplaintTicker();
        }

        private void ComplaintTicker_MouseEnter(
            object sender,
            MouseEventArgs e)
        {
            // Children is empty whenever the ticker is static, so Pause and Resume are only sent
            // to a Storyboard that was actually begun.
            if (_complaintTickerAnimation.Children.Count > 0)
                _complaintTickerAnimation.Pause(this);
        }

        private void ComplaintTicker_MouseLeave(
            object sender,
            MouseEventArgs e)
        {
            if (_complaintTickerAnimation.Children.Count > 0)
                _complaintTickerAnimation.Resume(this);
        }

        private async void ViewComplaintRankings_Click(
            object sender,
            RoutedEventArgs e)
        {
            // In preview mode the network call is skipped and the dialog shows the preview rows as
            // they are.
            if (!IsFeaturePreview)
                await RefreshComplaintRankingsAsync();
            // After the awaited refresh, a window that is closing stops here instead of opening a
            // dialog.
            if (_lifetime.IsCancellationRequested)
                return;
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = _complaintRankingsStatus,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });
            // Each row shows its summary line and then the complainant count and response rate.
            // With no rows, only the status line and the footnote appear.
            foreach (ComplaintRankingEntry row in _complaintRankings)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = row.Summary + "\n" + row.Complainants +
                           " 位投诉人 · 答复率 " +
                           row.ResponseRate + "%",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 14)
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = "居民在游戏内发起投诉，电网公司逐单答复；判定无效的工单不计入。投诉量受服务用户规模影响，不代表投诉率。",
                TextWrapping = TextWrapping.Wrap
            });
            new Window
            {
                Owner = this,
                Title = "95598 · 游戏内被投诉 Top 10",
                Width = 660,
                Height = 540,
                MinWidth = 420,
                MinHeight = 260,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (Brush)FindResource("CardSoftBrush"),
                Foreground = Foreground,
                Content = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = panel
                }
            }.ShowDialog();
        }
    }
}
