/*
 * Displays the revenue wallet ledger, whose data lives in a RevenueWalletState shared with the
 * caller. The first load asks for a page with an empty cursor and 0. Each click on the more button
 * passes the current page's cursor and window end, so later pages stay in the same time window. A
 * page is drawn only if ApplyPage accepts it against the generation read before the request. The
 * updated callback fires when the balance text changed. One busy flag keeps loads from
 * overlapping, and closing the window cancels the token passed to the loader.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    /// <summary>
    /// The revenue wallet's 72-hour ledger: balance, income and expense, and its entries, one page
    /// at a time through RevenueWalletState.ApplyPage, which drops stale or out-of-order pages.
    /// </summary>
    public sealed class RevenueWalletWindow : Window
    {
        private readonly RevenueWalletState _state;
        /// <summary>
        /// Called with a cursor, a window end in seconds and a token; the first load passes an
        /// empty cursor and 0.
        /// </summary>
        private readonly Func<string, long, CancellationToken, Task<RevenueWalletPage>> _loadPage;
        private readonly Func<bool> _stillCurrent;
        /// <summary>
        /// Invoked only when a load changes the balance text, so the owner can refresh its own
        /// display.
        /// </summary>
        private readonly Action _updated;
        private readonly TextBlock _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6), Opacity = 0.8 };
        private readonly ListBox _list = new ListBox();
        /// <summary>
        /// Starts disabled and is re-enabled only in the finally block, when the current page
        /// reports more entries.
        /// </summary>
        private readonly Button _more = new Button { Content = "加载更早记录", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 8, 0, 0), IsEnabled = false };
        private readonly CancellationTokenSource _operation = new CancellationTokenSource();
        private bool _busy;

        public RevenueWalletWindow(RevenueWalletState state, Func<string, long, CancellationToken, Task<RevenueWalletPage>> loadPage, Func<bool> stillCurrent, Action updated)
        {
            _state = state;
            _loadPage = loadPage;
            _stillCurrent = stillCurrent;
            _updated = updated;
            Title = "电网大亨 · 收益电网券收支（最近 72 小时）";
            Width = 640;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new DockPanel { Margin = new Thickness(18) };
            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            header.Children.Add(_summary);
            header.Children.Add(_status);
            root.Children.Add(header);
            DockPanel.SetDock(_more, Dock.Bottom);
            root.Children.Add(_more);
            // Added last so it fills the space between the header and the more button.
            root.Children.Add(_list);
            Content = root;
            _summary.Text = "云端收益电网券：" + _state.BalanceText;
            _status.Text = "正在读取收支记录…";
            _more.Click += async (s, e) => await LoadAsync(true);
            Loaded += async (s, e) => await LoadAsync(false);
            Closed += (s, e) => _operation.Cancel();
        }

        private async Task LoadAsync(bool append)
        {
            // Appending needs a current page that has more entries; without one, or while a load
            // is running, the call does nothing.
            if (_busy || (append && (_state.Page == null || !_state.Page.HasMore))) return;
            _busy = true;
            _more.IsEnabled = false;
            // The generation is taken before the request, so a page that arrives after a session
            // switch or a new ledger epoch is refused by ApplyPage.
            var generation = _state.Generation;
            // Snapshot compared after the page is applied; the updated callback fires only if the
            // balance text now differs.
            var balance = _state.BalanceText;
            try
            {
                // Appending continues from the stored cursor and keeps the current page's window
                // end, so older entries are counted against the same window.
                var page = await _loadPage(append ? _state.Page.NextCursor : string.Empty, append ? _state.Page.WindowEndSeconds : 0, _operation.Token);
                if (!_stillCurrent()) { Close(); return; }
                if (!_state.ApplyPage(page, append, generation))
                {
                    // A refused page leaves the list unchanged; only reopening the window starts a
                    // fresh load.
                    _status.Text = "收支记录已变化，请关闭后重新打开";
                    return;
                }
                Render();
                if (balance != _state.BalanceText) _updated();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _status.Text = "收支记录读取失败：" + ex.Message; }
            finally
            {
                _busy = false;
                // Runs after a close, a refusal or an error too, so the button always matches
                // whatever page the state holds.
                _more.IsEnabled = _state.Page != null && _state.Page.HasMore;
            }
        }

        private void Render()
        {
            var page = _state.Page;
            _summary.Text = "云端收益电网券：" + _state.BalanceText + "  ·  72 小时收入 " + Amount(page.Income) + "  ·  支出 " + Amount(page.Expense);
            _status.Text = "统计区间 " + When(page.WindowStartUtc) + " 至 " + When(page.WindowEndUtc) + " · 已加载 " + _state.Items.Count + " 条" + (page.HasMore ? "" : " · 已到最早记录");
            // Rebuilds the whole list from every loaded item; positive amounts get an explicit
            // plus, and a blank description falls back to the direction.
            _list.ItemsSource = _state.Items.Select(item => When(item.OccurredAtUtc) + "  " + (item.Amount >= 0 ? "+" : "") + Amount(item.Amount) + "  " +
                (string.IsNullOrWhiteSpace(item.Description) ? item.Direction : item.Description) + "  · 余额 " + Amount(item.BalanceAfter)).ToList();
        }

        private static string Amount(decimal value)
        {
            // Thousands separators with up to six decimals and no trailing zeros: 1234.5 shows as
            // 1,234.5, and 1000 as 1,000.
            return value.ToString("#,0.######", CultureInfo.InvariantCulture);
        }

        private static string When(string utc)
        {
            DateTimeOffset value;
            // A timestamp without an offset is read as UTC and then shown in local time; text that
            // does not parse is shown unchanged.
            return DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value)
                ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : utc;
        }
    }
}
