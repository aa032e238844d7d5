/*
 * Shows the grid knowledge quiz in a window built entirely in code. On load it fetches the
 * question list, builds one card per question with a button per option, and a click posts that
 * option's index back to be scored. Both requests are passed the token of one cancellation source,
 * which the Closed handler cancels. After each response the stillCurrent callback is checked, and
 * a false result closes the window. One busy flag allows a single answer in flight across all
 * cards, and no answer is sent while the game is running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    /// <summary>
    /// The grid knowledge quiz. The server scores each answer; a right one adds its reward to the
    /// pending quiz income, which the main window claims into the wallet after this window closes.
    /// </summary>
    public sealed class KnowledgeChallengeWindow : Window
    {
        /// <summary>
        /// Base route shared by both requests: LoadAsync appends "questions" and AnswerAsync
        /// appends "answer".
        /// </summary>
        private const string Api = "/wp-json/simsub/v1/launcher/quiz/";
        private readonly ApiClient _api;
        private readonly UserSession _session;
        /// <summary>
        /// Checked after every awaited response; when it returns false the window closes instead of
        /// updating its controls.
        /// </summary>
        private readonly Func<bool> _stillCurrent;
        private readonly Func<bool> _gameRunning;
        private readonly StackPanel _body = new StackPanel();
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Cancelled only by the Closed handler, and its token is passed to every request this
        /// window makes.
        /// </summary>
        private readonly CancellationTokenSource _operation = new CancellationTokenSource();
        /// <summary>
        /// Window-wide, not per question: while one answer is pending, clicks on any other card
        /// return at once.
        /// </summary>
        private bool _busy;

        public KnowledgeChallengeWindow(ApiClient api, UserSession session, Func<bool> stillCurrent, Func<bool> gameRunning)
        {
            _api = api;
            _session = session;
            _stillCurrent = stillCurrent;
            _gameRunning = gameRunning;
            Title = "电网大亨 · 电网知识挑战";
            Width = 600;
            Height = 620;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new DockPanel { Margin = new Thickness(18) };
            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            header.Children.Add(new TextBlock { Text = "电网知识挑战", FontSize = 20, FontWeight = FontWeights.SemiBold });
            header.Children.Add(new TextBlock
            {
                Text = "每道题答对一次即可获得收益电网券奖励，由服务器判定对错。奖励先记为答题待入账，关闭本窗口后自动存入云端收益电网券。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 6),
                Opacity = 0.8
            });
            header.Children.Add(_status);
            root.Children.Add(header);
            root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 0) });
            Content = root;
            _status.Text = "正在读取题目…";
            // The first request is made when the window loads, not in the constructor, so the
            // loading text is already on screen.
            Loaded += async (s, e) => await LoadAsync();
            Closed += (s, e) => _operation.Cancel();
        }

        private async Task LoadAsync()
        {
            try
            {
                // Sends an empty body; the response is read for a rewardPerCorrect figure and a
                // questions array whose items are objects.
                var data = await _api.FeatureRequestAsync(Api + "questions", _session, new Dictionary<string, object>(), _operation.Token);
                if (!_stillCurrent()) { Close(); return; }
                // Kept as text and shown unchanged on every unanswered card, so one reward figure
                // applies to all questions.
                var reward = Json.NumberText(data, "rewardPerCorrect");
                foreach (var item in Json.Array(Json.Value(data, "questions")))
                    AddQuestion(Json.Object(item), reward);
                // Counts the cards just added, so an empty questions array produces the
                // no-questions message.
                _status.Text = _body.Children.Count == 0 ? "暂无题目，请稍后再来" : "选择答案后提交，每题只计一次奖励";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _status.Text = "题目读取失败：" + ex.Message; }
        }

        private void AddQuestion(Dictionary<string, object> question, string reward)
        {
            var border = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) };
            border.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            var panel = new StackPanel();
            border.Child = panel;
            panel.Children.Add(new TextBlock { Text = Json.String(question, "text"), FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Opacity = 0.85 };
            var options = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var index = 0;
            foreach (var option in Json.Array(Json.Value(question, "options")))
            {
                // Copied each iteration so each button's lambda captures its own zero-based
                // position; with three options, the second button submits 1.
                var answer = index++;
                var button = new Button { Content = Convert.ToString(option, CultureInfo.InvariantCulture), Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(12, 5, 12, 5) };
                // The card's own options panel and result text are passed in, so the handler locks
                // and updates only this card.
                button.Click += async (s, e) => await AnswerAsync(Json.String(question, "id"), answer, options, result);
                options.Children.Add(button);
            }
            // A question the server marks answered still shows its buttons, but the panel is
            // disabled, so a reopened window cannot submit it again.
            if (Json.Bool(question, "answered"))
            {
                options.IsEnabled = false;
                result.Text = "已作答";
            }
            else result.Text = "答对奖励 " + reward + " 收益电网券";
            panel.Children.Add(options);
            panel.Children.Add(result);
            _body.Children.Add(border);
        }

        private async Task AnswerAsync(string questionId, int answer, Panel options, TextBlock result)
        {
            // A click while another answer is pending is dropped, not queued.
            if (_busy) return;
            // 游戏运行时不结算答题奖励，避免与游戏内账户数据同时写入。
            if (_gameRunning())
            {
                _status.Text = "请先退出游戏再答题";
                return;
            }
            // Both are set before the await, so a second click on any card during the request does
            // nothing.
            _busy = true;
            options.IsEnabled = false;
            try
            {
                var data = await _api.FeatureRequestAsync(Api + "answer", _session, new Dictionary<string, object> { { "questionId", questionId }, { "answer", answer } }, _operation.Token);
                if (!_stillCurrent()) { Close(); return; }
                // After a reply the buttons stay disabled whether the answer was right or wrong;
                // the explanation is appended after the verdict.
                result.Text = (Json.Bool(data, "correct") ? "回答正确，奖励 " + Json.NumberText(data, "reward") + " 收益电网券。" : "回答错误。") + Json.String(data, "explanation");
                // Shows the server's running pending total, not a sum kept in this window.
                _status.Text = "答题待入账：" + Json.NumberText(data, "pendingGridVoucherBalance") + " 收益电网券，关闭窗口后自动入账";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only a failed request re-enables the card so the question can be retried;
                // cancellation leaves it locked.
                options.IsEnabled = true;
                _status.Text = "提交失败：" + ex.Message;
            }
            finally { _busy = false; }
        }
    }
}
