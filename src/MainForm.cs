/*
 * Builds the one window of a store-PC check tool. It loads the store list in the background, then
 * lets the user pick a store by typed search, by the suggestion list or by a match on the public
 * IP, and enter a machine number. It then runs the ReadinessEngine scan on a pool thread and shows
 * the report in four cards and an action box. Worker threads never touch controls directly: every
 * result comes back through BeginInvoke onto the UI thread. The _scanning and _dataLoading flags
 * are shared by the scan, the load, the idle countdown and the close guard, so each work path must
 * clear them when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MelnoZo
{
    /// <summary>
    /// Holds every control plus the selection and run state. The constructor wires the handlers,
    /// and the Load event starts the data load and, when needed, the elevation request.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Theme colours, set once in the constructor. PrimaryPink also colours the status line and
        /// the elapsed label while a scan runs.
        /// </summary>
        private readonly Color PrimaryPink;
        private readonly Color LightPink;
        private readonly Color AccentPink;
        private readonly Color BorderPink;
        private readonly Label _status;
        private readonly TextBox _log;
        private readonly Button _scanButton;
        private readonly Panel _selectionPanel;
        /// <summary>
        /// Free-text store search box, despite its name. Its text is matched against _stores on
        /// every edit, and at scan time it is resolved against "Id - StoreName", Id or StoreName.
        /// </summary>
        private readonly TextBox _storeCombo;
        /// <summary>
        /// Drop-down of up to 10 matches shown under the search box. Row i always displays the
        /// record at index i of _suggestedStores.
        /// </summary>
        private readonly ListBox _storeSuggestions;
        private readonly TextBox _pcNumber;
        private readonly List<StoreRecord> _stores;
        /// <summary>
        /// Kept in step with _storeSuggestions.Items by index, so a selected row can be mapped back
        /// to its StoreRecord without parsing the display text.
        /// </summary>
        private readonly List<StoreRecord> _suggestedStores;
        /// <summary>
        /// True while the code itself writes _storeCombo.Text. The TextChanged handler then calls
        /// UpdateStoreSuggestions, which returns early instead of clearing _selectedStore and
        /// reopening the list.
        /// </summary>
        private bool _selectingStore;
        /// <summary>
        /// Record last committed from the list or matched by IP. Any user edit of the box resets it
        /// to null, and the scan uses it only if the box text still equals its display text or Id.
        /// </summary>
        private StoreRecord _selectedStore;
        private readonly Label _cardWin;
        private readonly Label _cardDisk;
        private readonly Label _cardMgmt;
        private readonly Label _cardVerdict;
        private readonly TextBox _actionPlan;
        private readonly Label _footer;
        /// <summary>
        /// Shared by the UI thread (public IP check, report read) and the pool threads (loading,
        /// scanning, submitting).
        /// </summary>
        private readonly ReadinessEngine _engine;
        private readonly System.Windows.Forms.Timer _idleTimer;
        /// <summary>
        /// Seconds before the idle timer closes the window. It is reset to 30 by user activity,
        /// after the data load, and on every tick while scanning or loading.
        /// </summary>
        private int _idleSecondsLeft;
        /// <summary>
        /// Set only after the user confirms a scan and cleared on both completion paths. It blocks
        /// a second scan, cancels closing and holds the idle countdown.
        /// </summary>
        private bool _scanning;
        private readonly System.Windows.Forms.Timer _elapsedTimer;
        private readonly Label _elapsedLabel;
        private readonly Stopwatch _stopwatch;
        /// <summary>
        /// True from the start of the store-data load until it succeeds or fails. It holds the idle
        /// countdown so a slow download does not close the window.
        /// </summary>
        private bool _dataLoading;

        public MainForm(string[] args)
        {
            PrimaryPink = Color.FromArgb(199, 73, 190);
            LightPink = Color.FromArgb(253, 242, 250);
            AccentPink = Color.FromArgb(233, 30, 99);
            BorderPink = Color.FromArgb(244, 187, 237);
            _stores = new List<StoreRecord>();
            _suggestedStores = new List<StoreRecord>();
            _idleSecondsLeft = 30;
            _stopwatch = new Stopwatch();

            _engine = new ReadinessEngine();
            // Cancels any close request while a scan is running and tells the user to wait.
            // Outside a scan the close goes ahead unchanged.
            FormClosing += (sender, e) =>
            {
                if (!_scanning)
                {
                    return;
                }
                e.Cancel = true;
                MessageBox.Show("Tool đang xử lý. Vui lòng chờ hoàn tất để tránh gián đoạn cài đặt hoặc chính sách WPS.", "Đang xử lý", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            };

            Text = "PRILEVO - KIEM TRA NANG CAP MAY TINH";
            Width = 960;
            Height = 730;
            MinimumSize = new Size(860, 650);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);

            Panel headerPanel = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = PrimaryPink };
            Label titleLabel = new Label { Text = "PRILEVO TOOL PC", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 16f, FontStyle.Bold) };
            Label subtitleLabel = new Label { Text = "Kiem Tra Cau Hinh Nang Cap may tinh", Dock = DockStyle.Bottom, Height = 25, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(255, 230, 250), Font = new Font("Segoe UI", 9.5f, FontStyle.Regular) };
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(subtitleLabel);

            // Selection strip at its base height of 46. Every code path that hides the suggestions
            // sets it back to 46, and UpdateStoreSuggestions grows it to make room for the list.
            _selectionPanel = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = LightPink, Padding = new Padding(15, 8, 15, 6) };
            Label storeLabel = new Label { Text = "Cửa hàng:", AutoSize = true, Location = new Point(16, 12), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(120, 30, 110) };
            _storeCombo = new TextBox { Location = new Point(90, 9), Width = 540, Height = 26, Font = new Font("Segoe UI", 10f), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            Label pcLabel = new Label { Text = "Số máy:", AutoSize = true, Location = new Point(650, 12), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(120, 30, 110) };
            _pcNumber = new TextBox { Text = "", Location = new Point(715, 9), Width = 55, Height = 26, TextAlign = HorizontalAlignment.Center, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            // Placed inside the selection panel just below the search box (y 38) at the same x and
            // width. It stays hidden until UpdateStoreSuggestions finds matches.
            _storeSuggestions = new ListBox { Visible = false, Font = new Font("Segoe UI", 10f), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Cursor = Cursors.Hand, Height = 180, Width = 540, Location = new Point(90, 38) };
            _selectionPanel.Controls.Add(storeLabel);
            _selectionPanel.Controls.Add(_storeCombo);
            _selectionPanel.Controls.Add(pcLabel);
            _selectionPanel.Controls.Add(_pcNumber);
            _selectionPanel.Controls.Add(_storeSuggestions);

            _status = new Label { Text = "San sang. Vui long kiem tra Cua Hang, nhap So May va nhan nut bat dau.", Dock = DockStyle.Top, Height = 38, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White, ForeColor = Color.FromArgb(120, 30, 110), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };

            Panel cardsPanel = new Panel { Dock = DockStyle.Top, Height = 85, BackColor = Color.White, Padding = new Padding(12, 4, 12, 6) };
            // Four equal 25% columns, one per result card, filled left to right in column order.
            TableLayoutPanel cardsTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            cardsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            cardsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            cardsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            cardsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            _cardWin = CreateCard("HE DIEU HANH & CPU", "Chua kiem tra", LightPink);
            _cardDisk = CreateCard("O C & ZALO", "Chua kiem tra", LightPink);
            _cardMgmt = CreateCard("NOTE Z/T", "Chua kiem tra", LightPink);
            _cardVerdict = CreateCard("KET LUAN", "Chua kiem tra", LightPink);
            cardsTable.Controls.Add(_cardWin, 0, 0);
            cardsTable.Controls.Add(_cardDisk, 1, 0);
            cardsTable.Controls.Add(_cardMgmt, 2, 0);
            cardsTable.Controls.Add(_cardVerdict, 3, 0);
            cardsPanel.Controls.Add(cardsTable);

            Panel buttonPanel = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            _scanButton = new Button { Text = "⚡ BAT DAU KIEM TRA", Width = 280, Height = 42, BackColor = PrimaryPink, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Cursor = Cursors.Hand };
            _scanButton.FlatAppearance.BorderSize = 0;
            _elapsedLabel = new Label { Text = "", AutoSize = true, Font = new Font("Consolas", 12f, FontStyle.Bold), ForeColor = PrimaryPink, TextAlign = ContentAlignment.MiddleLeft, Visible = false };
            buttonPanel.Controls.Add(_scanButton);
            buttonPanel.Controls.Add(_elapsedLabel);

            // Redraws the running time once a second from _stopwatch, as minutes and seconds. For
            // example, 75 s elapsed shows "⏱ 01:15".
            _elapsedTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _elapsedTimer.Tick += (s, e) =>
            {
                TimeSpan elapsed = _stopwatch.Elapsed;
                _elapsedLabel.Text = "⏱ " + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
            };

            // Centres the scan button, or the button plus the elapsed label and a 12 px gap when
            // the label is visible. Example: with a client width of 944 and the label hidden, left
            // = (944 - 280) / 2 = 332. With a 70 px label it is (944 - 362) / 2 = 291, and the
            // label sits at 291 + 292. Math.Max keeps both at 0 or more when the panel is narrower
            // than its content.
            Action centerScanButton = () =>
            {
                int totalWidth = _scanButton.Width + (_elapsedLabel.Visible ? _elapsedLabel.Width + 12 : 0);
                int left = Math.Max(0, (buttonPanel.ClientSize.Width - totalWidth) / 2);
                int top = Math.Max(0, (buttonPanel.ClientSize.Height - _scanButton.Height) / 2);
                _scanButton.Location = new Point(left, top);
                _elapsedLabel.Location = new Point(left + _scanButton.Width + 12, top + (_scanButton.Height - _elapsedLabel.Height) / 2);
            };
            // Re-centred on every resize and again on Shown, because the panel's client size is
            // only final after layout. The direct call gives a position before the first layout.
            buttonPanel.Resize += (s, e) => centerScanButton();
            Shown += (s, e) => centerScanButton();
            centerScanButton();

            Panel actionPanel = new Panel { Dock = DockStyle.Top, Height = 132, BackColor = Color.FromArgb(255, 250, 238), Padding = new Padding(15, 5, 15, 7) };
            Label actionTitle = new Label { Text = "HÀNH ĐỘNG ĐỀ XUẤT (LÀM THEO THỨ TỰ)", Dock = DockStyle.Top, Height = 24, ForeColor = Color.FromArgb(170, 75, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            _actionPlan = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = "Chạy kiểm tra để nhận kế hoạch xử lý cho máy này.", BackColor = Color.FromArgb(255, 250, 238), ForeColor = Color.FromArgb(80, 55, 25), Font = new Font("Segoe UI", 9.2f), BorderStyle = BorderStyle.None };
            actionPanel.Controls.Add(_actionPlan);
            actionPanel.Controls.Add(actionTitle);

            _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.FromArgb(253, 248, 252), ForeColor = Color.FromArgb(50, 40, 50), Font = new Font("Consolas", 9.5f), BorderStyle = BorderStyle.None, Margin = new Padding(10) };
            Panel logPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15, 0, 15, 10), BackColor = Color.White };
            logPanel.Controls.Add(_log);

            _footer = new Label { Text = "(c) 2026 PRILEVO QLDA TEAM  |  Dashboard Connected  |  Tu dong tat sau: 30s", Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleCenter, BackColor = LightPink, ForeColor = Color.FromArgb(140, 50, 130), Font = new Font("Segoe UI", 8.5f) };

            // WinForms docks the last-added control first. Adding in this order puts the footer at
            // the bottom, then header, selection strip, status, cards, buttons and action box from
            // the top down. The log panel, added first, fills whatever space is left.
            Controls.Add(logPanel);
            Controls.Add(actionPanel);
            Controls.Add(buttonPanel);
            Controls.Add(cardsPanel);
            Controls.Add(_status);
            Controls.Add(_selectionPanel);
            Controls.Add(headerPanel);
            Controls.Add(_footer);

            // Three triggers, so the list opens on typing, on focus and on click, each filtered by
            // the current text.
            _storeCombo.TextChanged += (sender, e) => UpdateStoreSuggestions(_storeCombo.Text);
            _storeCombo.Enter += (sender, e) => UpdateStoreSuggestions(_storeCombo.Text);
            _storeCombo.Click += (sender, e) => UpdateStoreSuggestions(_storeCombo.Text);
            // Down moves focus into a visible, non-empty list and selects row 0 if nothing is
            // selected. Return or Tab commits the selected row, or the top row, and moves to the
            // machine number; SuppressKeyPress stops the key from also reaching the box. Escape
            // only closes the list.
            _storeCombo.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Down)
                {
                    if (_storeSuggestions.Visible && _storeSuggestions.Items.Count > 0)
                    {
                        _storeSuggestions.Focus();
                        if (_storeSuggestions.SelectedIndex < 0)
                        {
                            _storeSuggestions.SelectedIndex = 0;
                        }
                        e.Handled = true;
                    }
                }
                else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    CommitStoreSuggestion();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _pcNumber.Focus();
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    _storeSuggestions.Visible = false;
                    _selectionPanel.Height = 46;
                    e.Handled = true;
                }
            };

            // A single click and a double click both commit the row under the selection and move
            // on to the machine number.
            _storeSuggestions.Click += (sender, e) =>
            {
                CommitStoreSuggestion();
                _pcNumber.Focus();
            };
            _storeSuggestions.DoubleClick += (sender, e) =>
            {
                CommitStoreSuggestion();
                _pcNumber.Focus();
            };
            // Same Return/Tab commit as the search box. Escape here also sends focus back to the
            // search box, because focus is in the list.
            _storeSuggestions.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    CommitStoreSuggestion();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    _pcNumber.Focus();
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    _storeSuggestions.Visible = false;
                    _selectionPanel.Height = 46;
                    _storeCombo.Focus();
                    e.Handled = true;
                }
            };

            // Counts down once a second. Example: after 30 ticks with no activity, scan or load,
            // the counter reaches 0 and the timer stops itself before closing. The close guard
            // does not interfere, because _scanning is false on that path.
            _idleTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _idleTimer.Tick += (s, e) =>
            {
                if (_scanning || _dataLoading)
                {
                    _idleSecondsLeft = 30;
                    return;
                }
                _idleSecondsLeft--;
                if (_idleSecondsLeft > 0)
                {
                    _footer.Text = "(c) 2026 PRILEVO QLDA TEAM  |  Dashboard Connected  |  Tu dong tat sau: " + _idleSecondsLeft + "s";
                    return;
                }
                _idleTimer.Stop();
                Close();
            };
            _idleTimer.Start();

            // Message filter registered for the whole application. Its activity event puts the
            // countdown back to 30.
            ActivityMessageFilter activityFilter = new ActivityMessageFilter();
            activityFilter.OnUserActivity += () => { _idleSecondsLeft = 30; };
            Application.AddMessageFilter(activityFilter);

            _scanButton.Click += ScanButton_Click;

            // The engine may log from a pool thread during a scan. BeginInvoke queues the append
            // on the UI thread without making the worker wait for it.
            _engine.OnLog += msg =>
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => AppendLog(msg)));
                    return;
                }
                AppendLog(msg);
            };

            // Started on Load rather than in the constructor because BeginInvoke in the completion
            // needs the window handle, which exists only once the form is loading.
            Load += (s, e) => BeginStoreDataLoad();

            // When the process is not elevated, a second Load handler is added after the data-load
            // one. On success it starts an elevated copy and exits this process.
            if (!IsAdministrator())
            {
                _status.Text = "Can quyen Administrator. Dang yeu cau nang quyen...";
                Load += (s, e) => RequestAdminAndRelaunch(args);
            }
        }

        /// <summary>
        /// Locks all inputs, then downloads the store list on a pool thread. On success it fills
        /// _stores on the UI thread, unlocks the inputs and queues the IP match. On failure the
        /// inputs stay disabled and the error message is shown, so the tool cannot scan without
        /// data. A BeginInvoke that throws itself, for example because the handle is gone, is
        /// dropped.
        /// </summary>
        private void BeginStoreDataLoad()
        {
            _dataLoading = true;
            _scanButton.Enabled = false;
            _storeCombo.Enabled = false;
            _pcNumber.Enabled = false;
            _status.Text = "DANG TAI DU LIEU CUA HANG TU GOOGLE DRIVE, VUI LONG CHO...";
            _status.ForeColor = Color.FromArgb(120, 30, 110);
            _footer.Text = "(c) 2026 PRILEVO QLDA TEAM  |  Dang tai du lieu cua hang...";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Runs off the UI thread. _stores is only replaced later, inside the
                    // BeginInvoke callback, so the UI never sees a half-filled list.
                    List<StoreRecord> loadedStores = _engine.LoadStoreRecords();
                    BeginInvoke(new Action(() =>
                    {
                        _stores.Clear();
                        _stores.AddRange(loadedStores);
                        _dataLoading = false;
                        _scanButton.Enabled = true;
                        _storeCombo.Enabled = true;
                        _pcNumber.Enabled = true;
                        _status.Text = "DA TAI XONG DU LIEU. DANG NHAN DIEN CUA HANG THEO IP...";
                        _status.ForeColor = Color.FromArgb(120, 30, 110);
                        _idleSecondsLeft = 30;
                        // Queued only after _stores is filled, because the IP match walks that
                        // list.
                        ThreadPool.QueueUserWorkItem(__ => AutoSelectStoreByIp());
                    }));
                }
                catch (Exception ex)
                {
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            _dataLoading = false;
                            _status.Text = "KHONG TAI DUOC DU LIEU CUA HANG - VUI LONG LIEN HE ADMIN";
                            _status.ForeColor = Color.Red;
                            _scanButton.Enabled = false;
                            _storeCombo.Enabled = false;
                            _pcNumber.Enabled = false;
                            MessageBox.Show(ex.Message, "Loi tai du lieu", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }));
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Rebuilds the suggestions from _stores in list order. It skips records with a blank Id or
        /// name and stops at 10 matches. An empty query lists the first 10. The height is 22 px per
        /// row plus 6, kept between 50 and 220: 3 matches give 72 (panel 124), 1 match gives 50,
        /// and 10 matches give 226, capped at 220 (panel 272). No match hides the list and shrinks
        /// the strip to 46.
        /// </summary>
        private void UpdateStoreSuggestions(string query)
        {
            if (_selectingStore)
            {
                return;
            }
            string search = (query ?? "").Trim();
            // Any edit drops the committed record, so the scan must re-resolve the typed text
            // unless a row is committed again.
            _selectedStore = null;
            _suggestedStores.Clear();
            _storeSuggestions.BeginUpdate();
            try
            {
                _storeSuggestions.Items.Clear();
                foreach (StoreRecord store in _stores)
                {
                    if (string.IsNullOrWhiteSpace(store.Id) || string.IsNullOrWhiteSpace(store.StoreName))
                    {
                        continue;
                    }
                    string display = store.Id + " - " + store.StoreName;
                    // Case-insensitive substring test in the current culture. For example, part of
                    // an Id or part of a name both match.
                    if (search.Length == 0
                        || display.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || store.Id.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || store.StoreName.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        _suggestedStores.Add(store);
                        _storeSuggestions.Items.Add(display);
                        if (_suggestedStores.Count == 10)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                _storeSuggestions.EndUpdate();
            }

            bool hasSuggestions = _suggestedStores.Count > 0;
            _storeSuggestions.Visible = hasSuggestions;
            if (hasSuggestions)
            {
                int listHeight = Math.Min(220, Math.Max(50, _suggestedStores.Count * 22 + 6));
                // Sets the list size to match the rows, and the strip grows by that height plus 6
                // px so the list is not clipped.
                _storeSuggestions.SetBounds(90, 38, 540, listHeight);
                _selectionPanel.Height = 46 + listHeight + 6;
                _storeSuggestions.BringToFront();
                return;
            }
            _selectionPanel.Height = 46;
        }

        /// <summary>
        /// Takes the selected row, or row 0 when none is selected or the index is out of range, and
        /// writes its text into the box. It does nothing but close the list when nothing is
        /// suggested or a commit is already running.
        /// </summary>
        private void CommitStoreSuggestion()
        {
            if (_selectingStore || _storeSuggestions.Items.Count == 0 || _suggestedStores.Count == 0)
            {
                _storeSuggestions.Visible = false;
                _selectionPanel.Height = 46;
                return;
            }
            int index = _storeSuggestions.SelectedIndex;
            if (index < 0 || index >= _suggestedStores.Count)
            {
                index = 0;
            }
            // Raised before the Text write so that the TextChanged handler's call to
            // UpdateStoreSuggestions returns early. Without it, the commit would clear
            // _selectedStore and reopen the list. The finally block resets the flag even if the
            // write throws.
            _selectingStore = true;
            try
            {
                _selectedStore = _suggestedStores[index];
                _storeCombo.Text = _storeSuggestions.Items[index].ToString();
                // Puts the caret after the committed text with nothing selected, so further typing
                // appends.
                _storeCombo.SelectionStart = _storeCombo.Text.Length;
                _storeCombo.SelectionLength = 0;
                _storeSuggestions.Visible = false;
                _selectionPanel.Height = 46;
            }
            finally
            {
                _selectingStore = false;
            }
        }

        /// <summary>
        /// Runs on a pool thread. It asks the engine for the public IP and picks the first record
        /// in _stores whose AllowedIp list contains it. _selectedStore is set here, and the box
        /// text is then set on the UI thread under the _selectingStore guard so TextChanged keeps
        /// the choice. Any exception is dropped, leaving the status from the load step.
        /// </summary>
        private void AutoSelectStoreByIp()
        {
            try
            {
                string publicIp = _engine.GetPublicIP();
                string matchedStoreText = "";
                foreach (StoreRecord store in _stores)
                {
                    if (StoreAllowsIp(store.AllowedIp, publicIp))
                    {
                        matchedStoreText = store.Id + " - " + store.StoreName;
                        _selectedStore = store;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(matchedStoreText))
                {
                    BeginInvoke(new Action(() =>
                    {
                        _selectingStore = true;
                        _storeCombo.Text = matchedStoreText;
                        _selectingStore = false;
                        _storeSuggestions.Visible = false;
                        _selectionPanel.Height = 46;
                        _status.Text = "SAN SANG. DA NHAN DIEN CUA HANG THEO IP.";
                    }));
                }
                else
                {
                    BeginInvoke(new Action(() =>
                    {
                        _status.Text = "SAN SANG. KHONG TIM THAY IP, VUI LONG CHON CUA HANG.";
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits the allowed text on comma, semicolon, pipe, slash, space or tab and compares each
        /// entry with the current IP, ignoring case. Trailing dots are trimmed from both sides.
        /// Example: "x, y." gives entries x and y, so a current IP of y matches. Blank input on
        /// either side never matches.
        /// </summary>
        private static bool StoreAllowsIp(string allowedIpText, string currentIp)
        {
            if (string.IsNullOrWhiteSpace(allowedIpText) || string.IsNullOrWhiteSpace(currentIp))
            {
                return false;
            }
            string current = currentIp.Trim().TrimEnd('.');
            string[] allowedIps = allowedIpText.Split(new[] { ',', ';', '|', '/', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string allowed in allowedIps)
            {
                if (string.Equals(allowed.Trim().TrimEnd('.'), current, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Two-line card: title, then content. Scan results later replace Text with the same title
        /// prefix and new content.
        /// </summary>
        private Label CreateCard(string title, string content, Color bg)
        {
            Label card = new Label
            {
                Text = title + "\n" + content,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = bg,
                ForeColor = Color.FromArgb(100, 30, 95),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(3)
            };
            return card;
        }

        /// <summary>
        /// Checks in a fixed order: store text present, text resolves to a record, machine number
        /// 1–99, IP consistent with the store, user consent. Each failure returns before any run
        /// state changes, so there is nothing to undo.
        /// </summary>
        private void ScanButton_Click(object sender, EventArgs e)
        {
            if (_scanning)
            {
                return;
            }
            string storeText = _storeCombo.Text.Trim();
            if (string.IsNullOrWhiteSpace(storeText))
            {
                _status.Text = "⚠\uFE0F VUI LÒNG CHỌN CỬA HÀNG TRƯỚC KHI BẮT ĐẦU KIỂM TRA!";
                _status.ForeColor = Color.Red;
                MessageBox.Show("Vui lòng chọn hoặc tìm kiếm Cửa Hàng trong danh sách trước khi kiểm tra!", "Chưa chọn Cửa Hàng", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                _storeCombo.Focus();
                return;
            }

            // Uses the committed record if the box still shows its display text or Id. Otherwise
            // it takes the first record in _stores whose display text, Id or name equals the text,
            // ignoring case.
            StoreRecord store = null;
            if (_selectedStore != null
                && (storeText.Equals(_selectedStore.Id + " - " + _selectedStore.StoreName, StringComparison.OrdinalIgnoreCase)
                    || storeText.Equals(_selectedStore.Id, StringComparison.OrdinalIgnoreCase)))
            {
                store = _selectedStore;
            }
            else
            {
                foreach (StoreRecord candidate in _stores)
                {
                    if (string.Equals(candidate.Id + " - " + candidate.StoreName, storeText, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.Id, storeText, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(candidate.StoreName, storeText, StringComparison.OrdinalIgnoreCase))
                    {
                        store = candidate;
                        break;
                    }
                }
            }

            if (store == null)
            {
                _status.Text = "⚠\uFE0F CHƯA CHỌN ĐÚNG CỬA HÀNG TRONG DANH SÁCH!";
                _status.ForeColor = Color.Red;
                MessageBox.Show("Cửa hàng bạn vừa nhập không hợp lệ hoặc chưa được chọn từ danh sách gợi ý.\n\nVui lòng gõ và chọn đúng tên cửa hàng từ danh sách!", "Chưa chọn đúng Cửa Hàng", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Reopens the suggestions filtered by the rejected text, so the user can pick a
                // valid row straight away.
                UpdateStoreSuggestions(storeText);
                _storeCombo.Focus();
                return;
            }

            string pcText = _pcNumber.Text.Trim();
            int pcNumber = 0;
            // Example: " 7 " is trimmed and accepted as 7, while "0", "100", "abc" or an empty box
            // are rejected.
            if (string.IsNullOrWhiteSpace(pcText) || !int.TryParse(pcText, out pcNumber) || pcNumber < 1 || pcNumber > 99)
            {
                _status.Text = "⚠\uFE0F VUI LÒNG NHẬP SỐ MÁY (VÍ DỤ: 1, 2, 3...) TRƯỚC KHI BẮT ĐẦU KIỂM TRA!";
                _status.ForeColor = Color.Red;
                MessageBox.Show("Vui lòng nhập Số Máy tại cửa hàng (Ví dụ: 1, 2, 3...) trước khi kiểm tra!", "Chưa nhập Số Máy", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                _pcNumber.Focus();
                return;
            }

            // Called on the UI thread, so the window waits for this lookup before the scan starts.
            string publicIp = _engine.GetPublicIP();
            string storeIp = store.AllowedIp.Trim().TrimEnd('.');
            // The check is skipped when either side is empty or the public IP came back as
            // "UNKNOWN", so a failed lookup never blocks a scan. Otherwise the public IP must be
            // one of the addresses the store lists, as for the pick by IP.
            if (!string.IsNullOrEmpty(storeIp) && !string.IsNullOrEmpty(publicIp) && publicIp != "UNKNOWN" && !StoreAllowsIp(storeIp, publicIp))
            {
                _status.Text = "⛔ BẠN ĐÃ CHỌN SAI CỬA HÀNG (IP KHÔNG KHỚP)!";
                _status.ForeColor = Color.Red;
                MessageBox.Show("Bạn đã chọn sai tên Cửa Hàng!\n\n- Cửa hàng đã chọn: " + store.Id + " - " + store.StoreName + "\n- IP mạng cửa hàng trong hệ thống: " + storeIp + "\n- IP mạng thực tế máy tính này: " + publicIp + "\n\nVui lòng kiểm tra và chọn đúng cửa hàng nơi máy đang đặt!", "Sai Cửa Hàng", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                _storeCombo.Focus();
                return;
            }

            // No is the default button, so pressing Enter on the dialog does not give consent.
            if (MessageBox.Show("Tool sẽ gỡ WPS nếu có và áp dụng chính sách chặn cài/mở lại WPS.\n\nHãy lưu và đóng tài liệu WPS của các user trước khi tiếp tục.\n\nBạn đã lưu tài liệu và đồng ý tiếp tục?", "Gỡ và chặn WPS", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // The engine is told the user confirmed the document warning. The state changes follow
            // before the work is queued, so the close guard and idle hold apply from the first
            // moment of the scan.
            _engine.WpsCloseDocumentsConfirmed = true;
            _scanning = true;
            _scanButton.Enabled = false;
            _scanButton.Text = "⏳ DANG KIEM TRA...";
            _stopwatch.Restart();
            _elapsedLabel.Text = "⏱ 00:00";
            _elapsedLabel.Visible = true;
            _elapsedTimer.Start();
            _status.Text = "Dang quet cau hinh may, kiem tra Z / T va dong bo Dashboard...";
            _status.ForeColor = PrimaryPink;
            _log.Clear();
            _actionPlan.Text = "Đang phân tích kết quả và lập kế hoạch xử lý...";
            _selectedStore = store;
            // Passes the resolved store and machine number to the engine before the worker starts,
            // so the scan and the submission use them.
            _engine.SetCustomStoreInfo(store.Id, store.StoreName, store.PcName, pcNumber);

            // The scan runs first and the report is submitted second. An exception from either
            // skips the result display and goes to the error path. The report is read on the UI
            // thread only after both calls return.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    _engine.RunFullScan();
                    _engine.SubmitGoogleForm();
                    BeginInvoke(new Action(() =>
                    {
                        Dictionary<string, string> report = _engine.GetReport();
                        // A missing key falls back to a default: "Unknown" for Windows, a fixed
                        // sentence for the action, and an empty string for the rest.
                        string currentWindows = report.ContainsKey("Windows hien tai") ? report["Windows hien tai"] : "Unknown";
                        string freeDisk = report.ContainsKey("O C con trong (GB)") ? report["O C con trong (GB)"] : "";
                        string zaloSize = report.ContainsKey("Tong Zalo (GB)") ? report["Tong Zalo (GB)"] : "";
                        string zabbixStatus = report.ContainsKey("Trang thai Zabbix Agent") ? report["Trang thai Zabbix Agent"] : "";
                        string teamViewerStatus = report.ContainsKey("Trang thai TeamViewer Host") ? report["Trang thai TeamViewer Host"] : "";
                        string win11Verdict = report.ContainsKey("Kha nang nang cap Win 11") ? report["Kha nang nang cap Win 11"] : "";
                        string overallStatus = report.ContainsKey("Trang thai tong") ? report["Trang thai tong"] : "";
                        string suggestedAction = report.ContainsKey("Huong xu ly goi y") ? report["Huong xu ly goi y"] : "Không có hướng xử lý.";

                        // Cut to 24 characters so the Windows name fits the card.
                        _cardWin.Text = "HE DIEU HANH & CPU\n" + (currentWindows.Length > 24 ? currentWindows.Substring(0, 24) : currentWindows);
                        _cardDisk.Text = "O C & ZALO\nTrong: " + freeDisk + " | Zalo: " + zaloSize;
                        // LOCAL_OK together with SERVER_PORT_OK shows "Local OK". LOCAL_OK alone
                        // shows "Loi mang". Anything else, including an empty value, shows "Chua".
                        // All tests are case-insensitive substrings.
                        string zabbixText = zabbixStatus.IndexOf("LOCAL_OK", StringComparison.OrdinalIgnoreCase) >= 0
                            ? (zabbixStatus.IndexOf("SERVER_PORT_OK", StringComparison.OrdinalIgnoreCase) >= 0 ? "Local OK" : "Loi mang")
                            : "Chua";
                        // Any one of the four markers in the status counts as "Assignment OK".
                        // Otherwise the card shows "Chua".
                        string teamViewerText = teamViewerStatus.IndexOf("Group", StringComparison.OrdinalIgnoreCase) >= 0
                            || teamViewerStatus.IndexOf("Easy Access", StringComparison.OrdinalIgnoreCase) >= 0
                            || teamViewerStatus.IndexOf("Da lien ket", StringComparison.OrdinalIgnoreCase) >= 0
                            || teamViewerStatus.IndexOf("Da co assignment", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "Assignment OK"
                            : "Chua";
                        _cardMgmt.Text = "NOTE Z/T\nZ: " + zabbixText + " | T: " + teamViewerText;
                        _cardVerdict.Text = "KET LUAN\n" + win11Verdict;
                        // Reset first because an earlier run may have left the card green, and
                        // only the OK/READY branch sets it again.
                        _cardMgmt.BackColor = LightPink;
                        _actionPlan.Text = suggestedAction;

                        // Exact, case-sensitive comparison. OK or READY is green, BLOCKED is red,
                        // and any other value, including an empty one, takes the orange "needs
                        // action" branch.
                        if (overallStatus == "OK" || overallStatus == "READY")
                        {
                            _status.Text = "✅ HOÀN TẤT - ĐÃ ĐỒNG BỘ LÊN GOOGLE SHEET!";
                            _status.ForeColor = Color.DarkGreen;
                            _cardVerdict.BackColor = Color.FromArgb(235, 255, 235);
                            _cardMgmt.BackColor = Color.FromArgb(235, 255, 235);
                        }
                        else if (overallStatus == "BLOCKED")
                        {
                            _status.Text = "⛔ KHÔNG ĐỦ ĐIỀU KIỆN NÂNG CẤP - ĐÃ GỬI BÁO CÁO.";
                            _status.ForeColor = Color.Red;
                            _cardVerdict.BackColor = Color.FromArgb(255, 235, 235);
                        }
                        else
                        {
                            _status.Text = "⚠\uFE0F CẦN XỬ LÝ (XEM HƯỚNG DẪN BÊN DƯỚI) - ĐÃ GỬI BÁO CÁO.";
                            _status.ForeColor = Color.FromArgb(190, 80, 0);
                            _cardVerdict.BackColor = Color.FromArgb(255, 248, 230);
                        }

                        // Both completion paths re-enable the button, clear _scanning and stop the
                        // timer and stopwatch. The label then shows the final time.
                        _scanButton.Text = "🔄 KIEM TRA LAI";
                        _scanButton.Enabled = true;
                        _scanning = false;
                        _elapsedTimer.Stop();
                        _stopwatch.Stop();
                        TimeSpan elapsed = _stopwatch.Elapsed;
                        _elapsedLabel.Text = "✅ " + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
                        _elapsedLabel.ForeColor = Color.FromArgb(0, 150, 0);
                    }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(() =>
                    {
                        _status.Text = "❌ LỖI: " + ex.Message;
                        _status.ForeColor = Color.Red;
                        _scanButton.Text = "🔄 THỬ LẠI";
                        _scanButton.Enabled = true;
                        _scanning = false;
                        _elapsedTimer.Stop();
                        _stopwatch.Stop();
                        TimeSpan elapsed = _stopwatch.Elapsed;
                        _elapsedLabel.Text = "❌ " + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
                        _elapsedLabel.ForeColor = Color.Red;
                    }));
                }
            });
        }

        /// <summary>
        /// Only called on the UI thread; the OnLog handler marshals worker calls here.
        /// </summary>
        private void AppendLog(string message)
        {
            _log.AppendText(message + Environment.NewLine);
        }

        /// <summary>
        /// Starts this executable again with the "runas" verb. That verb needs UseShellExecute and
        /// asks for elevation. On success this process ends at once with exit code 0. If the start
        /// fails, for example because the elevation prompt is refused, this instance keeps running
        /// with a red warning.
        /// </summary>
        private void RequestAdminAndRelaunch(string[] args)
        {
            try
            {
                // Example of the escaping: an argument a"b becomes "a\"b". A trailing backslash in
                // c:\dir\ is doubled to "c:\dir\\" so it cannot escape the closing quote.
                ProcessStartInfo startInfo = new ProcessStartInfo(Application.ExecutablePath)
                {
                    // Each argument is quoted, with its backslashes and quotes escaped, so the
                    // elevated copy gets the same arguments.
                    Arguments = string.Join(" ", Array.ConvertAll(args ?? new string[0], arg => "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"")),
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                Process.Start(startInfo);
                Environment.Exit(0);
            }
            catch
            {
                _status.Text = "Khong the nang quyen Admin. Mot so kiem tra se bi han che.";
                _status.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Checks whether the current token is in the built-in Administrators role. Any failure
        /// counts as not elevated, which leads the constructor to request elevation.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
