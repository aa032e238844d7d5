/*
 * Builds a WPF recruitment screen with six tabs: job postings, the user's own jobs, applications
 * and offers, staff, the talent market and the user's résumé. RefreshAsync loads a cached catalog
 * and the user's own record, and for the market or talent tab also a paged list. It then clears
 * _body and hands the data to one Render method. Render methods build cards through Card, Line and
 * Btn, and each action button goes through Act, which posts to the API and then refreshes. Nothing
 * loads until SetSession supplies a session; _busy blocks overlapping requests and _sessionVersion
 * makes results from a replaced session be dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    public sealed class RecruitmentPage : UserControl
    {
        /// <summary>
        /// Route prefix that Call puts in front of every relative path, so "catalog" becomes this
        /// prefix followed by "catalog".
        /// </summary>
        private const string Api = "/wp-json/simsub/v1/launcher/recruitment/";
        /// <summary>
        /// Maps server status codes for contracts, applications and postings to display labels; S
        /// returns the raw code for any key not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> Status = new Dictionary<string, string>
        {
            { "active", "在职" }, { "ended", "合同期满" }, { "terminated", "已解除" }, { "resigned", "已离职" },
            { "deceased", "因工死亡" }, { "pending", "待处理" }, { "hired", "已入职" }, { "rejected", "未通过" },
            { "withdrawn", "已撤回" }, { "expired", "已失效" }, { "accepted", "已同意" },
            { "open", "招聘中" }, { "filled", "已招满" }, { "closed", "已关闭" }
        };
        /// <summary>
        /// Labels for duty journal entry states; RenderJournal shows the raw status text when a
        /// code is missing from this map.
        /// </summary>
        private static readonly Dictionary<string, string> JournalStatus = new Dictionary<string, string>
        {
            { "pending", "待单位采纳" }, { "applied", "已采纳" }, { "already", "已一致" }, { "rejected", "未采纳" },
            { "recorded", "已归档" }, { "skipped", "已跳过" }
        };

        private ApiClient _api;
        private UserSession _session;
        /// <summary>
        /// Lookup lists (station types, duty categories, certificates, permissions, positions) used
        /// by NameOf and RenderResume; fetched once per session and reused while non-null.
        /// </summary>
        private Dictionary<string, object> _catalog;
        /// <summary>
        /// The user's own record (employment, journal, companies, staff, applications, résumé,
        /// certificates), refetched on every refresh.
        /// </summary>
        private Dictionary<string, object> _my;
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private readonly StackPanel _body = new StackPanel();
        private readonly WrapPanel _tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        /// <summary>
        /// Key of the selected tab; tab buttons set it before refreshing, and RefreshAsync compares
        /// it with the key it started with to detect a switch made mid-load.
        /// </summary>
        private string _tab = "market";
        /// <summary>
        /// One-based page numbers for the two paged lists; RenderPager's buttons set them from the
        /// page the server reported, and SetSession resets both to 1.
        /// </summary>
        private int _marketPage = 1;
        private int _talentPage = 1;
        /// <summary>
        /// True while a refresh or action is in flight; RefreshAsync and Act return at once when it
        /// is set, so a second click during a request is ignored.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Incremented by each SetSession; async methods capture it at start and skip all UI
        /// updates if it has changed by the time an await resumes.
        /// </summary>
        private int _sessionVersion;
        /// <summary>
        /// Source of the token passed to every API call; SetSession cancels and replaces it so
        /// requests for the old session end with OperationCanceledException.
        /// </summary>
        private CancellationTokenSource _operation = new CancellationTokenSource();

        public RecruitmentPage()
        {
            // Header is docked to the top so the ScrollViewer added last fills the remaining space
            // and only the body scrolls.
            var root = new DockPanel { Margin = new Thickness(18) };
            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            header.Children.Add(new TextBlock { Text = "人员招聘", FontSize = 20, FontWeight = FontWeights.SemiBold });
            header.Children.Add(new TextBlock
            {
                Text = "电网公司在电网大亨关卡内发布招聘；持岗位证书即可应聘。入职后在游戏首页点击“我的单位”进入单位关卡。"
                    + "员工或负责人任一方在对应关卡时计薪，双方退出即停薪；重叠时间只计一次，72 小时仅为考勤期限。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 10),
                Opacity = 0.8
            });
            // Each pair is a tab key and its button caption; the key must match one of the
            // branches in RefreshAsync, and any unmatched key falls through to the résumé view.
            foreach (var tab in new[] { new[] { "market", "招聘市场" }, new[] { "job", "我的岗位" }, new[] { "apps", "应聘与邀约" }, new[] { "staff", "我的员工" }, new[] { "talent", "人才市场" }, new[] { "resume", "我的简历" } })
            {
                // Copied into a local so each click handler captures its own key rather than the
                // shared loop variable.
                var key = tab[0];
                var button = new Button
                {
                    Content = tab[1],
                    Margin = new Thickness(0, 0, 8, 6),
                    Padding = new Thickness(12, 6, 12, 6),
                    MinHeight = 32
                };
                // Setting _tab before refreshing matters even when a refresh is already running:
                // that call returns early on _busy, and the running one sees the changed tab and
                // reloads.
                button.Click += async (s, e) => { _tab = key; await RefreshAsync(); };
                _tabs.Children.Add(button);
            }
            var refresh = new Button
            {
                Content = "刷新",
                Margin = new Thickness(0, 0, 8, 6),
                Padding = new Thickness(12, 6, 12, 6),
                MinHeight = 32
            };
            refresh.Click += async (s, e) => await RefreshAsync();
            _tabs.Children.Add(refresh);
            header.Children.Add(_tabs);
            header.Children.Add(_status);
            root.Children.Add(header);
            root.Children.Add(new ScrollViewer
            {
                Content = _body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            Content = root;
            _status.Text = "登录后自动读取招聘信息";
        }

        /// <summary>
        /// Switches the page to a new user (or to none when session is null) and discards
        /// everything tied to the previous one.
        /// </summary>
        public void SetSession(UserSession session, ApiClient api)
        {
            // The version is bumped before cancelling so that continuations woken by the
            // cancellation already see a mismatch and leave the UI and _busy alone.
            _sessionVersion++;
            _operation.Cancel();
            _operation.Dispose();
            _operation = new CancellationTokenSource();
            // Cleared here because the cancelled operation will not reset it: its finally block
            // only does so when its captured version still matches.
            _busy = false;
            _marketPage = _talentPage = 1;
            _session = session;
            _api = api;
            _catalog = null;
            _my = null;
            _body.Children.Clear();
            _status.Text = session == null ? "请先登录" : "正在读取招聘信息…";
            // Queued on the dispatcher rather than awaited, so SetSession returns immediately and
            // the first load runs after the caller finishes.
            if (session != null) Dispatcher.BeginInvoke(new Action(async () => await RefreshAsync()));
        }

        /// <summary>
        /// Sends one request under the current session and cancellation token; a null body is
        /// replaced with an empty dictionary so the API always receives an object.
        /// </summary>
        private Task<Dictionary<string, object>> Call(string path, Dictionary<string, object> body)
        {
            return _api.FeatureRequestAsync(Api + path, _session, body ?? new Dictionary<string, object>(), _operation.Token);
        }

        /// <summary>
        /// Loads data for the current tab and redraws the body. Awaits run in order: catalog (only
        /// if not cached), the user's record, then the paged list for market or talent. After each
        /// await the session version is rechecked.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (_session == null || _api == null || _busy) return;
            _busy = true;
            _status.Text = "正在读取…";
            var version = _sessionVersion;
            var requestedTab = _tab;
            try
            {
                // Only the catalog is cached; it is assigned to _catalog further down, after the
                // tab check, together with the new record.
                var catalog = _catalog ?? await Call("catalog", null);
                if (version != _sessionVersion) return;
                var my = await Call("my", null);
                if (version != _sessionVersion) return;
                Dictionary<string, object> market = null;
                Dictionary<string, object> talent = null;
                if (requestedTab == "market")
                {
                    market = await Call("market/postings", new Dictionary<string, object> { { "perPage", 30 }, { "page", _marketPage } });
                }

                if (version != _sessionVersion) return;
                if (requestedTab == "talent")
                {
                    talent = await Call("market/resumes", new Dictionary<string, object> { { "perPage", 30 }, { "page", _talentPage } });
                }

                if (version != _sessionVersion) return;
                // The user picked another tab while requests were running; _busy is cleared so the
                // nested call is not rejected, and the data just loaded is discarded in favour of
                // a fresh load for the new tab.
                if (requestedTab != _tab)
                {
                    _busy = false;
                    await RefreshAsync();
                    return;
                }
                _catalog = catalog;
                _my = my;
                // The body is cleared only after all requests have succeeded, so a failed load
                // keeps the previous view on screen with the error in the status line.
                _body.Children.Clear();
                if (_tab == "market") RenderMarket(market);
                else if (_tab == "job")
                {
                    // The job tab shows the user's own contracts in employee mode followed by
                    // their own duty journal.
                    RenderContracts(Json.Array(Json.Value(_my, "employment")), false);
                    RenderJournal("最近值班记录（单位采纳情况）", Json.Array(Json.Value(_my, "journal")), false);
                }
                else if (_tab == "apps") RenderApplications();
                else if (_tab == "staff") RenderStaff();
                else if (_tab == "talent") RenderTalent(talent);
                else RenderResume();
                // Only the two market tabs are paged; the pager is drawn below the list using the
                // page, perPage and total fields the server returned.
                if (requestedTab == "market" || requestedTab == "talent")
                {
                    RenderPager(requestedTab == "market" ? market : talent, requestedTab);
                }
                _status.Text = "已更新 · " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from an outdated session are dropped so they cannot overwrite the status
                // of the current one.
                if (version == _sessionVersion) _status.Text = "读取失败：" + ex.Message;
            }
            finally { if (version == _sessionVersion) _busy = false; }
        }

        /// <summary>
        /// Posts one action, then reloads the current tab and shows ok as the final status. Render
        /// buttons call it; each is ignored while another request holds _busy.
        /// </summary>
        private async Task Act(string path, Dictionary<string, object> body, string ok)
        {
            if (_busy) return;
            var version = _sessionVersion;
            try
            {
                _busy = true;
                _status.Text = "正在提交…";
                await Call(path, body);
                if (version != _sessionVersion) return;
                // Cleared before refreshing because RefreshAsync would otherwise see _busy and
                // return without reloading.
                _busy = false;
                await RefreshAsync();
                // Set after the refresh so the success message replaces the timestamp that
                // RefreshAsync writes.
                if (version == _sessionVersion) _status.Text = ok;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (version == _sessionVersion) _status.Text = "操作失败：" + ex.Message; }
            finally { if (version == _sessionVersion) _busy = false; }
        }

        /// <summary>
        /// Formats a numeric field with thousands separators and at most two decimals, e.g. 1234.5
        /// gives "1,234.5" and 1000 gives "1,000"; text that fails to parse leaves value at 0 and
        /// prints "0".
        /// </summary>
        private static string Money(IDictionary<string, object> o, string key)
        {
            decimal value;
            decimal.TryParse(Json.NumberText(o, key), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
            return value.ToString("#,0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses a timestamp as UTC and shows it in local time as year-month-day hour:minute;
        /// empty input shows a dash, and unparseable non-empty text is shown unchanged.
        /// </summary>
        private static string When(string iso)
        {
            DateTime value;
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                return string.IsNullOrEmpty(iso) ? "—" : iso;
            return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Linear search of a catalog list for the entry whose id matches; returns the id itself
        /// when no entry matches, so unknown codes still display.
        /// </summary>
        private string NameOf(string listKey, string id)
        {
            foreach (var item in Json.Array(Json.Value(_catalog, listKey)))
            {
                var o = Json.Object(item);
                if (Json.String(o, "id") == id) return Json.String(o, "name");
            }
            return id;
        }

        /// <summary>
        /// Status label lookup; null is looked up as an empty string, which has no entry, so the
        /// method then returns the original key, here null.
        /// </summary>
        private static string S(string key)
        {
            string value;
            return Status.TryGetValue(key ?? "", out value) ? value : key;
        }

        /// <summary>
        /// Adds a rounded card to _body as a side effect and returns its inner panel, which already
        /// holds the title, so callers append lines in display order.
        /// </summary>
        private StackPanel Card(string title)
        {
            var border = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) };
            // Brushes are resource references, so the card picks up the theme's brushes and
            // follows later changes to those resources.
            border.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            border.SetResourceReference(Border.BackgroundProperty, "CardSoftBrush");
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            border.Child = panel;
            _body.Children.Add(border);
            return panel;
        }

        private static void Line(StackPanel p, string text, double opacity = .85)
        {
            p.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Opacity = opacity });
        }

        /// <summary>
        /// Adds an empty button row to the card panel; callers fill it with Btn, and a row appended
        /// later lands below the earlier content.
        /// </summary>
        private static WrapPanel Buttons(StackPanel p)
        {
            var w = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            p.Children.Add(w);
            return w;
        }

        /// <summary>
        /// Adds a button that awaits action on click; enabled false draws it but blocks the click,
        /// as used for pager limits and missing certificates.
        /// </summary>
        private void Btn(WrapPanel w, string text, Func<Task> action, bool enabled = true)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 5, 12, 5), IsEnabled = enabled };
            button.Click += async (s, e) => await action();
            w.Children.Add(button);
        }

        /// <summary>
        /// Adds a dimmed message straight to _body, used in place of cards when a list is empty.
        /// </summary>
        private void Empty(string text)
        {
            _body.Children.Add(new TextBlock { Text = text, Opacity = .7, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        /// <summary>
        /// Draws previous and next buttons plus a page counter. The page count is total divided by
        /// perPage rounded up, e.g. total 61 with perPage 30 gives 3 pages, and never less than 1.
        /// </summary>
        private void RenderPager(Dictionary<string, object> result, string tab)
        {
            var page = Math.Max(1, Json.Int(result, "page"));
            var perPage = Math.Max(1, Json.Int(result, "perPage"));
            var pages = Math.Max(1, (int)Math.Ceiling(Json.Int(result, "total") / (double)perPage));
            var row = new WrapPanel();
            _body.Children.Add(row);
            Btn(row, "上一页", async () =>
            {
                // The new page is computed from the page the server reported, not from the stored
                // counter, so the buttons step from what is actually shown.
                if (tab == "market") _marketPage = page - 1; else _talentPage = page - 1;
                await RefreshAsync();
            }, page > 1);
            row.Children.Add(new TextBlock
            {
                Text = "第 " + page + "/" + pages + " 页 · 共 " + Json.Int(result, "total") + " 条",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 14, 0)
            });
            Btn(row, "下一页", async () =>
            {
                if (tab == "market") _marketPage = page + 1; else _talentPage = page + 1;
                await RefreshAsync();
            }, page < pages);
        }

        /// <summary>
        /// Lists job postings; the apply button is enabled only when the user holds a valid copy of
        /// the certificate the posting requires.
        /// </summary>
        private void RenderMarket(Dictionary<string, object> market)
        {
            // Collects ids of certificates marked valid in the user's record; certificates not
            // marked valid are left out and do not count as held.
            var ownedCertificates = new HashSet<string>();
            foreach (var item in Json.Array(Json.Value(_my, "certificates")))
                if (Json.Bool(Json.Object(item), "valid")) ownedCertificates.Add(Json.String(Json.Object(item), "certificateId"));
            var items = Json.Array(Json.Value(market, "items")).Select(Json.Object).ToList();
            if (items.Count == 0) { Empty("暂无招聘信息。"); return; }
            foreach (var posting in items)
            {
                var company = Json.Object(Json.Value(posting, "company"));
                var p = Card(Json.String(posting, "title") + " · " + NameOf("stationTypes", Json.String(posting, "stationType")) + " · " + NameOf("dutyCategories", Json.String(posting, "dutyCategory")));
                Line(p, Json.String(company, "companyName") + "（" + Json.String(company, "ownerName") + "） · 编制 " + Json.Int(company, "activeEmployees") + "/" + Json.Int(company, "capacity"));
                Line(p, "月薪 " + Money(posting, "monthlySalary") + " 收益券 · " + Json.Int(posting, "contractMonths") + " 个游戏月 · " + Json.String(posting, "workShift") + " · 已招 " + Json.Int(posting, "hiredCount") + "/" + Json.Int(posting, "headcount"));
                // Each responsibility goes on its own bullet line inside a single text block.
                Line(p, string.Join("\n", Json.Array(Json.Value(posting, "responsibilities")).Select(x => "· " + Convert.ToString(x, CultureInfo.InvariantCulture))), .75);
                var cert = Json.String(posting, "requiredCertificateId");
                var valid = ownedCertificates.Contains(cert);
                Line(p, "要求证书：" + NameOf("certificates", cert) + (valid ? "（已持有）" : "（未持有，请到“岗位证书”栏考试）"));
                var key = Json.String(posting, "postingKey");
                // key is a per-posting local, so each apply button sends its own posting key.
                Btn(Buttons(p), "应聘", () => Act("applications/apply", new Dictionary<string, object> { { "postingKey", key } }, "应聘已提交，等待单位审核"), valid);
            }
        }

        /// <summary>
        /// Renders contracts for either side: asEmployer selects the employee name or company name
        /// in the title, the empty-list message and the buttons offered (renew and dismiss for an
        /// employer, resign for an employee).
        /// </summary>
        private void RenderContracts(IEnumerable<object> list, bool asEmployer)
        {
            var rows = list.Select(Json.Object).ToList();
            if (!asEmployer)
            {
                _body.Children.Add(new TextBlock
                {
                    Text = "上岗：打开游戏 → 首页“我的单位” → 选择单位进入。员工或负责人任一方在对应单位关卡时计薪，双方退出即停薪；72 小时不是离线工资。",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }
            // In employee mode the duty note above has already been added, so it stays visible
            // even when there are no contracts.
            if (rows.Count == 0) { Empty(asEmployer ? "暂无员工。" : "暂无任职记录。"); return; }
            foreach (var c in rows)
            {
                var company = Json.Object(Json.Value(c, "company"));
                var no = Json.String(c, "contractNo");
                var st = Json.String(c, "status");
                var p = Card(Json.String(c, "positionName") + " · " + S(st) + (asEmployer ? " · " + Json.String(c, "employeeName") : " · " + Json.String(company, "companyName")));
                Line(p, "合同编号 " + no + " · 月薪 " + Money(c, "monthlySalary") + "（日薪 " + Money(c, "dailySalary") + "） · " + Json.Int(c, "contractMonths") + " 个游戏月");
                Line(p, "期限 " + When(Json.String(c, "startsAtUtc")) + " 至 " + When(Json.String(c, "endsAtUtc")));
                Line(p, "本月在线值班 " + Json.NumberText(c, "currentPeriodDutyGameDays") + " 游戏日 · 应计 " + Money(c, "currentPeriodAccruedWage") + " · 累计已发 " + Money(c, "totalPaid"));
                Line(p, "健康 " + Json.NumberText(c, "health") + " · 饥饿 " + Json.NumberText(c, "hunger") + (Json.Bool(c, "onDuty") ? " · 值班中" : ""));
                // Only active contracts show the attendance deadline and absence count, and only
                // they get action buttons.
                if (st == "active")
                {
                    Line(p, "考勤：须在 " + When(Json.String(c, "absenceDeadlineUtc")) + " 前上岗一次 · 已旷工 " + Json.Int(c, "absenceStrikes") + " 次");
                }
                Line(p, "岗位权限：" + string.Join("、", Json.Array(Json.Value(c, "permissions")).Select(x => NameOf("permissions", Convert.ToString(x, CultureInfo.InvariantCulture)))), .7);
                if (st == "active")
                {
                    var w = Buttons(p);
                    if (asEmployer)
                    {
                        // Renewal always proposes 36 months; the server returns it as a pending
                        // renewal item, which then appears in the applications tab.
                        Btn(w, "邀请续签 36 个月", () => Act("contracts/renew", new Dictionary<string, object> { { "contractNo", no }, { "months", 36 } }, "续签邀请已发送"));
                        Btn(w, "解聘", async () =>
                        {
                            // Dismissal goes ahead only after the user confirms in a yes/no
                            // dialog; any other answer does nothing.
                            if (MessageBox.Show("确认解聘？将结清当月在线工资，并按常规支付经济补偿（每满一年 1 个月 + 代通知金 1 个月，按游戏月折算）。", "解聘", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                await Act("contracts/terminate", new Dictionary<string, object> { { "contractNo", no }, { "reason", "启动器解聘" } }, "已解聘，实际支付与欠款请查看薪资流水");
                        });
                    }
                    else
                    {
                        Btn(w, "辞职", async () =>
                        {
                            if (MessageBox.Show("确认辞职？将结清当月在线工资，不享受经济补偿。", "辞职", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                await Act("contracts/resign", new Dictionary<string, object> { { "contractNo", no } }, "已办理离职");
                        });
                    }
                }
            }
        }

        /// <summary>
        /// For each company the user runs: a summary card with headcount, rest rooms, open slots
        /// and pending journal entries, plus one line per posting. Employee contracts and the staff
        /// journal follow.
        /// </summary>
        private void RenderStaff()
        {
            foreach (var item in Json.Array(Json.Value(_my, "companies")))
            {
                var o = Json.Object(item);
                var p = Card(Json.String(o, "companyName") + " · 编制 " + Json.Int(o, "activeEmployees") + "/" + Json.Int(o, "capacity"));
                // The pending journal note is added only when the count is above zero.
                Line(p, Json.String(o, "missionTitle") + " · 值班休息室 " + Json.Int(o, "dutyRestRooms") + " 座 · 招聘中名额 " + Json.Int(o, "openSlots") + (Json.Int(o, "pendingJournalEntries") > 0 ? " · 待应用员工工作记录 " + Json.Int(o, "pendingJournalEntries") + " 条" : ""));
                Line(p, "发布招聘：进入该电网大亨关卡，打开“人员招聘”面板选择岗位与薪资发布（招聘费用使用收益电网券）。", .7);
                foreach (var posting in Json.Array(Json.Value(o, "postings")))
                {
                    var pos = Json.Object(posting);
                    var key = Json.String(pos, "postingKey");
                    Line(p, "· " + Json.String(pos, "title") + " · " + S(Json.String(pos, "status")) + " · " + Money(pos, "monthlySalary") + "/月 · 已招 " + Json.Int(pos, "hiredCount") + "/" + Json.Int(pos, "headcount"));
                    // Only postings still open get a close button; each button's closure captures
                    // that posting's key.
                    if (Json.String(pos, "status") == "open")
                    {
                        var w = Buttons(p);
                        Btn(w, "关闭“" + Json.String(pos, "title") + "”", () => Act("postings/close", new Dictionary<string, object> { { "postingKey", key } }, "招聘已关闭"));
                    }
                }
            }
            RenderContracts(Json.Array(Json.Value(_my, "staff")), true);
            RenderJournal("员工值班记录（进入关卡自动回放，保存关卡后写入单位存档）", Json.Array(Json.Value(_my, "staffJournal")), true);
        }

        /// <summary>
        /// Writes one line per journal entry into a single card, with employee names only when
        /// withEmployee is set, as on the staff tab.
        /// </summary>
        private void RenderJournal(string title, IEnumerable<object> rows, bool withEmployee)
        {
            var p = Card(title);
            // Counted while iterating because rows is a plain sequence with no count; zero entries
            // adds a placeholder line.
            var count = 0;
            foreach (var item in rows)
            {
                var j = Json.Object(item);
                string label;
                JournalStatus.TryGetValue(Json.String(j, "status"), out label);
                var target = Json.String(j, "targetName");
                var note = Json.String(j, "note");
                var reason = Json.String(j, "applyNote");
                Line(p,
                    When(Json.String(j, "occurredAtUtc"))
                        + (withEmployee ? " · " + Json.String(j, "employeeName") : "")
                        + " · " + Json.String(j, "actionName")
                        + (string.IsNullOrEmpty(target) ? "" : " · " + target)
                        + (string.IsNullOrEmpty(note) ? "" : " · " + note)
                        + " —— " + (label ?? Json.String(j, "status"))
                        + (string.IsNullOrEmpty(reason) ? "" : "（" + reason + "）"),
                    Json.String(j, "status") == "rejected" ? 1.0 : .85);
                count++;
            }
            if (count == 0) Line(p, "暂无值班记录。", .7);
        }

        /// <summary>
        /// Shows two lists under separate headings: items the user's companies received, then items
        /// the user sent or received as a job seeker.
        /// </summary>
        private void RenderApplications()
        {
            _body.Children.Add(new TextBlock { Text = "收到的应聘（我是单位）", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 6) });
            RenderApplicationList(Json.Array(Json.Value(_my, "incomingApplications")), true);
            _body.Children.Add(new TextBlock { Text = "我的应聘与收到的邀约", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) });
            RenderApplicationList(Json.Array(Json.Value(_my, "myApplications")), false);
        }

        /// <summary>
        /// Renders application, offer and renewal items; incoming says whether the user is on the
        /// company side, which decides the applicant line and which buttons a pending item gets.
        /// </summary>
        private void RenderApplicationList(IEnumerable<object> list, bool incoming)
        {
            var rows = list.Select(Json.Object).ToList();
            if (rows.Count == 0) { Empty("暂无。"); return; }
            foreach (var a in rows)
            {
                var posting = Json.Object(Json.Value(a, "posting"));
                var applicant = Json.Object(Json.Value(a, "applicant"));
                var kind = Json.String(a, "kind");
                var st = Json.String(a, "status");
                var key = Json.String(a, "applicationKey");
                // Kind "offer" is a company's invitation, "renewal" a contract renewal invitation,
                // and anything else is shown as an application.
                var label = kind == "offer" ? "岗位邀约" : (kind == "renewal" ? "续签邀请" : "应聘");
                var p = Card(label + " · " + Json.String(posting, "title") + " · " + S(st));
                if (incoming) Line(p, "应聘人：" + Json.String(applicant, "displayName") + " · 证书：" + string.Join("、", Json.Array(Json.Value(applicant, "certificates")).Select(x => Json.String(Json.Object(x), "name"))));
                // Renewals show the months proposed in the renewal; other kinds show the posting's
                // contract length.
                Line(p, "月薪 " + Money(posting, "monthlySalary") + " · " + (kind == "renewal" ? Json.Int(a, "renewalMonths") : Json.Int(posting, "contractMonths")) + " 个游戏月 · " + When(Json.String(a, "createdAtUtc")));
                if (st == "pending")
                {
                    var w = Buttons(p);
                    // The side that did not start an item answers it and the side that did may
                    // withdraw it: incoming apply can be answered, incoming offer or renewal
                    // withdrawn; outgoing apply withdrawn, outgoing offer or renewal answered.
                    var canAnswer = incoming ? kind == "apply" : kind != "apply";
                    var canWithdraw = !incoming ? kind == "apply" : kind != "apply";
                    if (canAnswer)
                    {
                        Btn(w, incoming ? "录用（签订合同）" : "接受", () => Act("applications/decide", new Dictionary<string, object> { { "applicationKey", key }, { "decision", "accept" } }, "已同意"));
                        Btn(w, incoming ? "不录用" : "拒绝", () => Act("applications/decide", new Dictionary<string, object> { { "applicationKey", key }, { "decision", "reject" } }, "已拒绝"));
                    }
                    if (canWithdraw) Btn(w, "撤回", () => Act("applications/withdraw", new Dictionary<string, object> { { "applicationKey", key } }, "已撤回"));
                }
            }
        }

        /// <summary>
        /// Lists public résumés; when the user's companies have open postings, each card gets a
        /// posting picker and an offer button.
        /// </summary>
        private void RenderTalent(Dictionary<string, object> talent)
        {
            // Open postings across all of the user's companies, in listing order; the combo box
            // items are built from this list, so a selected index maps straight back to it.
            var open = new List<Dictionary<string, object>>();
            foreach (var item in Json.Array(Json.Value(_my, "companies")))
                foreach (var posting in Json.Array(Json.Value(Json.Object(item), "postings")))
                    if (Json.String(Json.Object(posting), "status") == "open") open.Add(Json.Object(posting));
            var rows = Json.Array(Json.Value(talent, "items")).Select(Json.Object).ToList();
            if (rows.Count == 0) { Empty("人才市场暂无公开简历。"); return; }
            foreach (var r in rows)
            {
                var emp = Json.Object(Json.Value(r, "employment"));
                var p = Card(Json.String(r, "displayName") + (Json.Bool(emp, "employed") ? " · 在职：" + Json.String(emp, "currentPositionName") : " · 求职中"));
                if (Json.String(r, "headline").Length > 0) Line(p, Json.String(r, "headline"));
                Line(p, "意向：" + string.Join("、", Json.Array(Json.Value(r, "desiredPositions")).Select(x => NameOf("positions", Convert.ToString(x, CultureInfo.InvariantCulture)))) + " · 期望 " + Money(r, "expectedSalary") + "/月 · 累计值班 " + Json.NumberText(emp, "totalDutyGameDays") + " 游戏日", .85);
                Line(p, "证书：" + string.Join("、", Json.Array(Json.Value(r, "certificates")).Select(x => { var z = Json.Object(x); return Json.String(z, "name") + "（" + Json.String(z, "certificateNo") + "，" + Json.NumberText(z, "score") + " 分）"; })), .8);
                // Without any open posting no offer controls are shown at all.
                if (open.Count > 0)
                {
                    var resumeKey = Json.String(r, "resumeKey");
                    var w = Buttons(p);
                    var posting = new ComboBox { MinWidth = 220, MaxWidth = 480, MaxDropDownHeight = 320, Margin = new Thickness(0, 4, 8, 4), ItemsSource = open.Select(x => Json.String(x, "title")).ToArray(), SelectedIndex = 0 };
                    w.Children.Add(posting);
                    Btn(w, "发送岗位邀约", async () =>
                    {
                        // Guards against an empty or cleared selection before indexing into open.
                        if (posting.SelectedIndex < 0 || posting.SelectedIndex >= open.Count) return;
                        var listedKey = Json.String(open[posting.SelectedIndex], "postingKey");
                        await Act("applications/offer", new Dictionary<string, object> { { "postingKey", listedKey }, { "resumeKey", resumeKey } }, "邀约已发送");
                    });
                }
            }
        }

        /// <summary>
        /// Builds an editable résumé form filled from the user's record and saves it with one
        /// request.
        /// </summary>
        private void RenderResume()
        {
            // A missing résumé gives an empty dictionary, so the form opens blank for first-time
            // users.
            var resume = Json.Object(Json.Value(_my, "resume")) ?? new Dictionary<string, object>();
            var p = Card("我的简历（公开展示在人才市场，证书自动附带）");
            var name = new TextBox { Text = Json.String(resume, "displayName"), MaxLength = 40, Margin = new Thickness(0, 4, 0, 6) };
            var headline = new TextBox { Text = Json.String(resume, "headline"), MaxLength = 120, Margin = new Thickness(0, 4, 0, 6) };
            var salary = new TextBox { Text = Json.NumberText(resume, "expectedSalary"), MaxLength = 12, Margin = new Thickness(0, 4, 0, 6) };
            var intro = new TextBox { Text = Json.String(resume, "intro"), MaxLength = 1500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, Margin = new Thickness(0, 4, 0, 6) };
            // Any visibility other than "hidden", including a missing value, starts checked as
            // public.
            var visible = new CheckBox { Content = "在人才市场公开", IsChecked = Json.String(resume, "visibility") != "hidden", Margin = new Thickness(0, 4, 0, 6) };
            Line(p, "显示名称"); p.Children.Add(name); Line(p, "一句话介绍"); p.Children.Add(headline); Line(p, "期望月薪（收益电网券）"); p.Children.Add(salary); Line(p, "个人简介"); p.Children.Add(intro); p.Children.Add(visible);
            Line(p, "意向岗位");
            // Desired position ids already on the résumé, used to pre-check matching boxes.
            var desired = new HashSet<string>(Json.Array(Json.Value(resume, "desiredPositions")).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            var checks = new List<CheckBox>();
            var grid = new WrapPanel();
            p.Children.Add(grid);
            foreach (var item in Json.Array(Json.Value(_catalog, "positions")))
            {
                var pos = Json.Object(item);
                // Positions not flagged enabled get no checkbox, so they are not in checks and are
                // never sent on save.
                if (!Json.Bool(pos, "enabled")) continue;
                // Tag holds the position id that the save handler reads back, while Content shows
                // the name.
                var c = new CheckBox { Content = Json.String(pos, "name"), Tag = Json.String(pos, "id"), IsChecked = desired.Contains(Json.String(pos, "id")), Margin = new Thickness(0, 2, 14, 2) };
                checks.Add(c); grid.Children.Add(c);
            }
            // All certificates in the user's record are listed, and those not marked valid are
            // labelled as expired.
            Line(p, "公开证书：" + string.Join("、", Json.Array(Json.Value(_my, "certificates")).Select(x => { var c = Json.Object(x); return Json.String(c, "name") + (Json.Bool(c, "valid") ? "" : "（已过期）"); })), .85);
            Btn(Buttons(p), "保存简历", () =>
            {
                decimal salaryValue;
                // A salary that fails to parse leaves salaryValue at 0, and 0 is sent.
                decimal.TryParse(salary.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out salaryValue);
                // The body is built when the button is clicked, so it holds the current text and
                // checkbox states, not those present when the form was drawn.
                return Act("resume", new Dictionary<string, object>
                {
                    { "displayName", name.Text }, { "headline", headline.Text }, { "intro", intro.Text },
                    { "expectedSalary", salaryValue },
                    { "visibility", visible.IsChecked == true ? "public" : "hidden" },
                    { "desiredPositions", checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray() }
                }, "简历已保存");
            });
        }
    }
}
