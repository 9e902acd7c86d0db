/*
 * Builds a resizable premium-inspection dialog. It lists the stored listings from the premium
 * source accounts, lets the user edit the pause window, the random auto-inquiry interval and the
 * excluded words, and passes profile and inquiry actions back to the host through the constructor
 * delegates. Everything is built inside the constructor, and each settings row writes to its store
 * as soon as it is read back or edited. Two WinForms timers start on Shown and are stopped and
 * disposed on FormClosed: one polls the stores and the profile log, the other refreshes the
 * next-inquiry countdown. The local snapshot variable is shared by the polling timer, the clear
 * button and the copy and inquiry text builders, so each of them uses whatever snapshot was loaded
 * last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// The dialog's behaviour lives in constructor-local controls and closures. The only instance
    /// field that changes after construction is the receipt-window reference.
    /// </summary>
    internal sealed class PremiumListingStatisticsDialog : Form
    {
        /// <summary>
        /// Key under which the collection profile's excluded words and enabled flag are read and
        /// saved, and which is passed to the host's collection toggle. It is separate from the
        /// source account indexes used to read and clear listing data.
        /// </summary>
        private const int CollectionProfileIndex = 10000;
        /// <summary>
        /// Receives the prepared inquiry text. When it is null, the inquiry button is disabled.
        /// </summary>
        private readonly Action<string> _openCustomerInquiryForm;
        /// <summary>
        /// When this is null, the profile settings button is disabled.
        /// </summary>
        private readonly Action _configureProfile;
        /// <summary>
        /// When this is null, the login button is disabled.
        /// </summary>
        private readonly Action _openProfile;
        /// <summary>
        /// Polled for the log text at open and on every 800 ms tick. A null delegate or a null
        /// result shows an empty log.
        /// </summary>
        private readonly Func<string> _getProfileLog;
        /// <summary>
        /// Used only to set the background checkbox's initial state. Later changes go to the host
        /// through the setter delegate.
        /// </summary>
        private readonly bool _profileBackgroundMode;
        private readonly Action<bool> _setProfileBackgroundMode;
        /// <summary>
        /// Called with CollectionProfileIndex and the checkbox's new state.
        /// </summary>
        private readonly Action<int, bool> _setCollectionEnabled;
        /// <summary>
        /// Called only from the interval apply button, never from the opening save.
        /// </summary>
        private readonly Action _customerInquiryIntervalChanged;
        /// <summary>
        /// Never null after construction, because a null argument is replaced with a provider that
        /// returns null. Its result is compared with DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime?> _getNextCustomerInquiryTime;
        /// <summary>
        /// Never null after construction. It is called at open and on every log-timer tick.
        /// </summary>
        private readonly Func<string> _getActiveProfileDescription;
        /// <summary>
        /// The open receipt-history window, or null. FormClosed on that window resets this field,
        /// so a closed window is never reused.
        /// </summary>
        private CustomerInquiryReceiptDialog _inquiryReceiptDialog;
        /// <summary>
        /// Each access calls the account config again, so the clear loop and every reload read the
        /// current index list rather than a copy taken at open.
        /// </summary>
        private static int[] SourceAccountIndexes
        {
            get { return AccountConfig.GetPremiumSourceAccountIndexes(); }
        }

        internal PremiumListingStatisticsDialog(
            Action<string> openCustomerInquiryForm,
            Action configureProfile,
            Action openProfile,
            Func<string> getProfileLog,
            bool profileBackgroundMode,
            Action<bool> setProfileBackgroundMode,
            Action<int, bool> setCollectionEnabled,
            Action customerInquiryIntervalChanged,
            Func<DateTime?> getNextCustomerInquiryTime,
            Func<string> getActiveProfileDescription)
        {
            _openCustomerInquiryForm = openCustomerInquiryForm;
            _configureProfile = configureProfile;
            _openProfile = openProfile;
            _getProfileLog = getProfileLog;
            _profileBackgroundMode = profileBackgroundMode;
            _setProfileBackgroundMode = setProfileBackgroundMode;
            _setCollectionEnabled = setCollectionEnabled;
            _customerInquiryIntervalChanged = customerInquiryIntervalChanged;
            // A missing provider becomes one that returns null. The countdown then shows the
            // not-set text.
            _getNextCustomerInquiryTime = getNextCustomerInquiryTime ?? (() => null);
            // A missing provider becomes one that returns a fixed placeholder, so the label can be
            // assigned on every tick without a null check.
            _getActiveProfileDescription = getActiveProfileDescription ?? (() => "현재 접수 계정 확인 중");
            // Initial data is read once here. The snapshot is replaced later by the polling timer
            // and by the clear action. The loaded interval range stays as the parse fallback for
            // the interval boxes for the dialog's whole lifetime.
            PremiumListingMonitorSnapshot snapshot = PremiumListingMonitorStore.GetCombinedSnapshot(SourceAccountIndexes);
            string excludedWords = AccountPremiumListingExcludedWordsStore.GetWords(CollectionProfileIndex);
            AutoPremiumPauseSchedule pauseSchedule = PremiumInspectionPauseSettingsStore.GetSchedule();
            PremiumInquiryIntervalRange inquiryIntervalRange = PremiumInquiryIntervalSettingsStore.GetRange();

            Text = "프리미엄 검열";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            // The minimum size keeps the fixed-width columns of the setting rows visible.
            MinimumSize = new Size(1000, 650);
            Size = new Size(1160, 780);
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Regular);
            BackColor = Color.FromArgb(246, 248, 252);

            // Nine rows, from top to bottom: header, profile controls, pause window, inquiry
            // interval, statistics line, excluded words, listing list, profile log and buttons.
            // The list row is the only percent-sized row, so it takes all spare height when the
            // window is resized.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(16);
            root.ColumnCount = 1;
            root.RowCount = 9;
            root.Tag = "premium-inspection-root";
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 142));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            Controls.Add(root);

            Panel titleCard = new Panel();
            titleCard.Dock = DockStyle.Fill;
            titleCard.BackColor = Color.FromArgb(245, 248, 255);
            titleCard.Margin = new Padding(0, 0, 0, 8);
            titleCard.Padding = new Padding(8, 0, 8, 0);
            titleCard.Tag = "premium-inspection-header";

            Label title = new Label();
            title.Text = "프리미엄 검열";
            title.AutoSize = true;
            title.Location = new Point(16, 8);
            title.ForeColor = Color.FromArgb(53, 79, 144);
            title.Font = new Font("Malgun Gothic", 16f, FontStyle.Bold);
            title.Tag = "premium-title";

            Label summary = new Label();
            summary.Text = "통계·문의 전용 프로필로 프리미엄 글을 확인합니다. 재등록 계정과 저장·브라우저 영역이 분리되어 있습니다.";
            summary.AutoSize = false;
            summary.Location = new Point(18, 37);
            summary.Size = new Size(1050, 22);
            summary.ForeColor = Color.FromArgb(80, 91, 110);
            summary.Font = new Font("Malgun Gothic", 8.8f, FontStyle.Regular);
            summary.TextAlign = ContentAlignment.MiddleLeft;
            summary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            titleCard.Controls.Add(title);
            titleCard.Controls.Add(summary);
            root.Controls.Add(titleCard, 0, 0);

            // Row 0 holds five controls. Row 1 holds only the countdown label, placed in column 3
            // and spanning column 4, so it sits under the two profile buttons.
            TableLayoutPanel profilePanel = new TableLayoutPanel();
            profilePanel.Dock = DockStyle.Fill;
            profilePanel.ColumnCount = 5;
            profilePanel.RowCount = 2;
            profilePanel.Margin = new Padding(0, 0, 0, 2);
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 162));
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 232));
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 174));
            profilePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 184));
            profilePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            profilePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            CheckBox collectionProfileBox = new CheckBox();
            collectionProfileBox.Text = "전용 프로필 검열 사용";
            // Checked is set before the CheckedChanged handler is attached further down, so
            // restoring the saved state does not call the host. The background checkbox works the
            // same way.
            collectionProfileBox.Checked = AccountOtherListingReviewSettingsStore.GetEnabled(CollectionProfileIndex);
            collectionProfileBox.Dock = DockStyle.Fill;
            collectionProfileBox.Margin = new Padding(0, 3, 6, 3);
            collectionProfileBox.TextAlign = ContentAlignment.MiddleLeft;
            collectionProfileBox.Font = new Font("Malgun Gothic", 8.8f, FontStyle.Bold);
            profilePanel.Controls.Add(collectionProfileBox, 0, 0);

            CheckBox backgroundProfileBox = new CheckBox();
            backgroundProfileBox.Text = "백그라운드 실행 (창 숨김)";
            backgroundProfileBox.Checked = _profileBackgroundMode;
            backgroundProfileBox.Dock = DockStyle.Fill;
            backgroundProfileBox.Margin = new Padding(0, 3, 6, 3);
            backgroundProfileBox.TextAlign = ContentAlignment.MiddleLeft;
            backgroundProfileBox.Font = new Font("Malgun Gothic", 8.8f, FontStyle.Regular);
            profilePanel.Controls.Add(backgroundProfileBox, 1, 0);

            Label activeProfileLabel = new Label();
            activeProfileLabel.Dock = DockStyle.Fill;
            activeProfileLabel.Text = _getActiveProfileDescription();
            activeProfileLabel.Margin = Padding.Empty;
            activeProfileLabel.ForeColor = Color.FromArgb(53, 79, 144);
            activeProfileLabel.Font = new Font("Malgun Gothic", 8.6f, FontStyle.Bold);
            activeProfileLabel.TextAlign = ContentAlignment.MiddleCenter;
            profilePanel.Controls.Add(activeProfileLabel, 2, 0);

            Button profileButton = new Button();
            profileButton.Text = "접수 계정 설정";
            profileButton.Dock = DockStyle.Fill;
            profileButton.Margin = new Padding(3);
            profileButton.BackColor = Color.FromArgb(45, 132, 111);
            profileButton.ForeColor = Color.White;
            profileButton.FlatStyle = FlatStyle.Flat;
            // Buttons are disabled when their callback is missing. The Click handlers below also
            // check for null before calling.
            profileButton.Enabled = _configureProfile != null;
            profileButton.FlatAppearance.BorderSize = 0;
            profilePanel.Controls.Add(profileButton, 3, 0);

            Label nextInquiryLabel = new Label();
            nextInquiryLabel.AutoSize = false;
            nextInquiryLabel.Dock = DockStyle.Fill;
            nextInquiryLabel.Padding = new Padding(4, 0, 0, 0);
            nextInquiryLabel.ForeColor = Color.FromArgb(70, 90, 112);
            nextInquiryLabel.Font = new Font("Malgun Gothic", 8.8f, FontStyle.Bold);
            nextInquiryLabel.TextAlign = ContentAlignment.MiddleLeft;
            profilePanel.Controls.Add(nextInquiryLabel, 3, 1);
            profilePanel.SetColumnSpan(nextInquiryLabel, 2);

            Button openProfileButton = new Button();
            openProfileButton.Text = "현재 접수 계정 로그인";
            openProfileButton.Dock = DockStyle.Fill;
            openProfileButton.Margin = new Padding(3);
            openProfileButton.BackColor = Color.FromArgb(49, 104, 205);
            openProfileButton.ForeColor = Color.White;
            openProfileButton.FlatStyle = FlatStyle.Flat;
            openProfileButton.Enabled = _openProfile != null;
            openProfileButton.FlatAppearance.BorderSize = 0;
            profilePanel.Controls.Add(openProfileButton, 4, 0);
            root.Controls.Add(profilePanel, 0, 1);

            TableLayoutPanel pausePanel = new TableLayoutPanel();
            pausePanel.Dock = DockStyle.Fill;
            pausePanel.ColumnCount = 6;
            pausePanel.Margin = new Padding(0, 1, 0, 1);
            pausePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 214));
            pausePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
            pausePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            pausePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 26));
            pausePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            pausePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            CheckBox pauseEnabledBox = new CheckBox();
            pauseEnabledBox.Dock = DockStyle.Fill;
            pauseEnabledBox.Text = "카드 확인·자동접수 제외 시간";
            pauseEnabledBox.Checked = pauseSchedule.Enabled;
            pauseEnabledBox.Margin = new Padding(0, 3, 6, 3);
            pauseEnabledBox.TextAlign = ContentAlignment.MiddleLeft;
            pauseEnabledBox.Font = new Font("Malgun Gothic", 8.7f, FontStyle.Bold);
            ThemedTextBox pauseStartPicker = new ThemedTextBox();
            pauseStartPicker.Dock = DockStyle.Fill;
            // The stored minute goes through NormalizeMinute before it is split into hours and
            // minutes. For example, 570 is shown as "09:30".
            pauseStartPicker.Text = string.Format(
                CultureInfo.InvariantCulture,
                "{0:00}:{1:00}",
                AccountAutoPremiumSettingsStore.NormalizeMinute(pauseSchedule.StartMinute) / 60,
                AccountAutoPremiumSettingsStore.NormalizeMinute(pauseSchedule.StartMinute) % 60);
            pauseStartPicker.Enabled = pauseSchedule.Enabled;
            pauseStartPicker.Margin = new Padding(0, 5, 0, 5);
            pauseStartPicker.TextAlign = HorizontalAlignment.Center;
            pauseStartPicker.BorderStyle = BorderStyle.FixedSingle;
            // Five characters fit the HH:mm form that readPauseMinute writes back into the box.
            pauseStartPicker.MaxLength = 5;
            ThemedTextBox pauseEndPicker = new ThemedTextBox();
            pauseEndPicker.Dock = DockStyle.Fill;
            pauseEndPicker.Text = string.Format(
                CultureInfo.InvariantCulture,
                "{0:00}:{1:00}",
                AccountAutoPremiumSettingsStore.NormalizeMinute(pauseSchedule.EndMinute) / 60,
                AccountAutoPremiumSettingsStore.NormalizeMinute(pauseSchedule.EndMinute) % 60);
            pauseEndPicker.Enabled = pauseSchedule.Enabled;
            pauseEndPicker.Margin = new Padding(0, 5, 0, 5);
            pauseEndPicker.TextAlign = HorizontalAlignment.Center;
            pauseEndPicker.BorderStyle = BorderStyle.FixedSingle;
            pauseEndPicker.MaxLength = 5;
            Label pauseStatusLabel = new Label();
            pauseStatusLabel.Dock = DockStyle.Fill;
            pauseStatusLabel.Margin = new Padding(10, 0, 0, 0);
            pauseStatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            pauseStatusLabel.ForeColor = Color.FromArgb(83, 94, 111);
            pauseStatusLabel.Font = new Font("Malgun Gothic", 8.4f, FontStyle.Regular);
            pausePanel.Controls.Add(pauseEnabledBox, 0, 0);
            pausePanel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "시작", TextAlign = ContentAlignment.MiddleCenter }, 1, 0);
            pausePanel.Controls.Add(pauseStartPicker, 2, 0);
            pausePanel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "~", TextAlign = ContentAlignment.MiddleCenter }, 3, 0);
            pausePanel.Controls.Add(pauseEndPicker, 4, 0);
            pausePanel.Controls.Add(pauseStatusLabel, 5, 0);
            // Trims the text and parses it with "HH:mm", "H:mm", "HHmm" or "Hmm". On success it
            // rewrites the box in zero-padded HH:mm form and returns the minutes since midnight;
            // for example, "9:30" returns 570 and the box shows "09:30". Empty text or text that
            // does not parse, such as "24:00" (hour 24 is out of range), falls back to the
            // normalized fallback minute, which is also written into the box.
            Func<TextBox, int, int> readPauseMinute = delegate(TextBox input, int fallback)
            {
                DateTime parsed;
                if (!DateTime.TryParseExact(
                    (input.Text ?? "").Trim(),
                    new string[] { "HH:mm", "H:mm", "HHmm", "Hmm" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsed))
                {
                    int safeFallback = AccountAutoPremiumSettingsStore.NormalizeMinute(fallback);
                    input.Text = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", safeFallback / 60, safeFallback % 60);
                    return safeFallback;
                }
                int value = parsed.Hour * 60 + parsed.Minute;
                input.Text = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", parsed.Hour, parsed.Minute);
                return value;
            };
            // Fallback minutes come from the stored schedule, re-read on every call, so a bad
            // entry reverts to the last saved time rather than the time shown at open. Every call
            // saves the enabled flag and both minutes, then enables or disables the time boxes and
            // sets the status line. There are three states: disabled; start equal to end (for
            // example both 09:00, which the status line says excludes nothing); or the formatted
            // range, shown in red.
            Action saveInspectionPause = delegate
            {
                AutoPremiumPauseSchedule schedule = PremiumInspectionPauseSettingsStore.GetSchedule();
                int start = readPauseMinute(pauseStartPicker, schedule.StartMinute);
                int end = readPauseMinute(pauseEndPicker, schedule.EndMinute);
                // Save runs even when the checkbox is unchecked, so the typed times are kept for
                // when the window is enabled again.
                PremiumInspectionPauseSettingsStore.Save(pauseEnabledBox.Checked, start, end);
                pauseStartPicker.Enabled = pauseEnabledBox.Checked;
                pauseEndPicker.Enabled = pauseEnabledBox.Checked;
                if (!pauseEnabledBox.Checked)
                {
                    pauseStatusLabel.Text = "제외 시간 사용 안 함";
                    pauseStatusLabel.ForeColor = Color.FromArgb(83, 94, 111);
                }
                else if (start == end)
                {
                    pauseStatusLabel.Text = "시작·종료가 같아 제외되지 않습니다.";
                    pauseStatusLabel.ForeColor = Color.FromArgb(176, 95, 34);
                }
                else
                {
                    pauseStatusLabel.Text = AutoPremiumPausePolicy.FormatRange(start, end) + " 동안 카드 확인과 자동접수를 중지합니다.";
                    pauseStatusLabel.ForeColor = Color.FromArgb(176, 65, 65);
                }
            };
            // Saving on CheckedChanged and on Leave of each time box means typed times are stored
            // once focus moves away. The direct call below also runs once at open, which writes
            // the loaded schedule back and fills in the status line.
            pauseEnabledBox.CheckedChanged += delegate { saveInspectionPause(); };
            pauseStartPicker.Leave += delegate { saveInspectionPause(); };
            pauseEndPicker.Leave += delegate { saveInspectionPause(); };
            saveInspectionPause();
            root.Controls.Add(pausePanel, 0, 2);

            TableLayoutPanel inquiryIntervalPanel = new TableLayoutPanel();
            inquiryIntervalPanel.Dock = DockStyle.Fill;
            inquiryIntervalPanel.ColumnCount = 7;
            inquiryIntervalPanel.Margin = new Padding(0, 1, 0, 1);
            inquiryIntervalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 214));
            inquiryIntervalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            inquiryIntervalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
            inquiryIntervalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            inquiryIntervalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
            inquiryIntervalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126));
            inquiryIntervalPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            inquiryIntervalPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "자동접수 무작위 간격",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Malgun Gothic", 8.7f, FontStyle.Bold),
            }, 0, 0);
            // MaxLength 3 limits typing to three characters. The store's Save decides which values
            // are accepted.
            ThemedTextBox inquiryMinMinutesBox = new ThemedTextBox
            {
                Dock = DockStyle.Fill,
                Text = inquiryIntervalRange.MinimumMinutes.ToString(CultureInfo.InvariantCulture),
                TextAlign = HorizontalAlignment.Center,
                Margin = new Padding(0, 5, 0, 5),
                BorderStyle = BorderStyle.FixedSingle,
                MaxLength = 3,
            };
            ThemedTextBox inquiryMaxMinutesBox = new ThemedTextBox
            {
                Dock = DockStyle.Fill,
                Text = inquiryIntervalRange.MaximumMinutes.ToString(CultureInfo.InvariantCulture),
                TextAlign = HorizontalAlignment.Center,
                Margin = new Padding(0, 5, 0, 5),
                BorderStyle = BorderStyle.FixedSingle,
                MaxLength = 3,
            };
            Label inquiryIntervalStatusLabel = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(10, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(83, 94, 111),
                Font = new Font("Malgun Gothic", 8.4f, FontStyle.Regular),
            };
            inquiryIntervalPanel.Controls.Add(inquiryMinMinutesBox, 1, 0);
            inquiryIntervalPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "~",
                TextAlign = ContentAlignment.MiddleCenter,
            }, 2, 0);
            inquiryIntervalPanel.Controls.Add(inquiryMaxMinutesBox, 3, 0);
            inquiryIntervalPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "분",
                TextAlign = ContentAlignment.MiddleCenter,
            }, 4, 0);
            Button saveInquiryIntervalButton = new Button();
            saveInquiryIntervalButton.Dock = DockStyle.Fill;
            saveInquiryIntervalButton.Text = "간격 적용";
            saveInquiryIntervalButton.Margin = new Padding(4, 3, 4, 3);
            saveInquiryIntervalButton.FlatStyle = FlatStyle.Flat;
            saveInquiryIntervalButton.BackColor = Color.FromArgb(49, 104, 205);
            saveInquiryIntervalButton.ForeColor = Color.White;
            saveInquiryIntervalButton.FlatAppearance.BorderSize = 0;
            inquiryIntervalPanel.Controls.Add(saveInquiryIntervalButton, 5, 0);
            inquiryIntervalPanel.Controls.Add(inquiryIntervalStatusLabel, 6, 0);
            // Text that does not parse falls back to the range loaded when the dialog opened, not
            // to the latest saved range. The store's Save returns the range it actually kept, and
            // that range is written back to both boxes and the status line. Only the apply button
            // passes resetTimer as true, so only an explicit apply asks the host to reschedule.
            Action<bool> saveInquiryInterval = delegate(bool resetTimer)
            {
                int minimum;
                if (!int.TryParse((inquiryMinMinutesBox.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out minimum))
                {
                    minimum = inquiryIntervalRange.MinimumMinutes;
                }
                int maximum;
                if (!int.TryParse((inquiryMaxMinutesBox.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out maximum))
                {
                    maximum = inquiryIntervalRange.MaximumMinutes;
                }
                PremiumInquiryIntervalRange saved = PremiumInquiryIntervalSettingsStore.Save(minimum, maximum);
                inquiryMinMinutesBox.Text = saved.MinimumMinutes.ToString(CultureInfo.InvariantCulture);
                inquiryMaxMinutesBox.Text = saved.MaximumMinutes.ToString(CultureInfo.InvariantCulture);
                inquiryIntervalStatusLabel.Text = saved.MinimumMinutes + "~" + saved.MaximumMinutes + "분 사이에서 매번 무작위로 실행됩니다.";
                if (resetTimer && _customerInquiryIntervalChanged != null)
                {
                    _customerInquiryIntervalChanged();
                }
            };
            saveInquiryIntervalButton.Click += delegate { saveInquiryInterval(true); };
            // Runs at open to fill the status line. It also saves the loaded range, but does not
            // notify the host.
            saveInquiryInterval(false);
            root.Controls.Add(inquiryIntervalPanel, 0, 3);

            // Reassigns summary from the header subtitle to a new statistics label. The subtitle
            // stays in titleCard, and refreshSnapshot, defined after this point, writes only to
            // the statistics label.
            summary = new Label();
            summary.Dock = DockStyle.Fill;
            summary.Text = "검열 저장 글 " + snapshot.Entries.Count + "건   ·   마지막 확인 " +
                (string.IsNullOrWhiteSpace(snapshot.LastCheckedAt) ? "아직 확인 전" : snapshot.LastCheckedAt) +
                "   ·   마지막 신규 " + snapshot.LastNewCount + "건";
            summary.ForeColor = Color.FromArgb(45, 96, 145);
            summary.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            summary.TextAlign = ContentAlignment.MiddleLeft;
            root.Controls.Add(summary, 0, 4);

            TableLayoutPanel excludedWordsPanel = new TableLayoutPanel();
            excludedWordsPanel.Dock = DockStyle.Fill;
            excludedWordsPanel.ColumnCount = 3;
            excludedWordsPanel.Margin = new Padding(0, 1, 0, 1);
            excludedWordsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            excludedWordsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            excludedWordsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));

            Label excludedLabel = new Label();
            excludedLabel.Dock = DockStyle.Fill;
            excludedLabel.Text = "검열 제외 단어 (,로 구분)";
            excludedLabel.TextAlign = ContentAlignment.MiddleLeft;
            excludedLabel.Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold);
            excludedWordsPanel.Controls.Add(excludedLabel, 0, 0);

            ThemedTextBox excludedWordsBox = new ThemedTextBox();
            excludedWordsBox.Dock = DockStyle.Fill;
            excludedWordsBox.Margin = new Padding(0, 3, 6, 3);
            // Text is set before TextChanged is wired below, so loading the saved words does not
            // trigger a save.
            excludedWordsBox.Text = AccountPremiumListingExcludedWordsStore.NormalizeWords(excludedWords);
            excludedWordsBox.MaxLength = 500;
            excludedWordsBox.BorderStyle = BorderStyle.FixedSingle;
            excludedWordsPanel.Controls.Add(excludedWordsBox, 1, 0);

            Button saveExcluded = new Button();
            saveExcluded.Dock = DockStyle.Fill;
            saveExcluded.Text = "제외 단어 저장";
            saveExcluded.Margin = new Padding(0, 3, 0, 3);
            saveExcluded.FlatStyle = FlatStyle.Flat;
            saveExcluded.BackColor = Color.FromArgb(45, 132, 111);
            saveExcluded.ForeColor = Color.White;
            saveExcluded.FlatAppearance.BorderSize = 0;
            excludedWordsPanel.Controls.Add(saveExcluded, 2, 0);
            // Normalizes the box text and stores it under CollectionProfileIndex. If the
            // normalized form differs, the box is rewritten, which raises TextChanged and
            // re-enters this delegate; that second pass makes no further change once the text
            // matches its normalized form. Failures are reported only when showConfirmation is
            // true. The per-edit and closing saves pass false, so their failures are dropped.
            Action<bool> saveExcludedWords = delegate(bool showConfirmation)
            {
                try
                {
                    string normalizedWords = AccountPremiumListingExcludedWordsStore.NormalizeWords(excludedWordsBox.Text);
                    AccountPremiumListingExcludedWordsStore.SaveWords(CollectionProfileIndex, normalizedWords);
                    if (!string.Equals(excludedWordsBox.Text, normalizedWords, StringComparison.Ordinal))
                    {
                        excludedWordsBox.Text = normalizedWords;
                    }
                    if (showConfirmation)
                    {
                        MessageBox.Show(
                            this,
                            "프리미엄 검열 제외 단어를 저장했습니다.",
                            "제외 단어 저장",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }
                catch (Exception ex)
                {
                    if (showConfirmation)
                    {
                        MessageBox.Show(
                            this,
                            "제외 단어를 저장하지 못했습니다.\r\n" + ex.Message,
                            "제외 단어 저장",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }
            };
            saveExcluded.Click += delegate { saveExcludedWords(true); };
            // Every edit is saved at once without a message box. The button only adds the
            // confirmation.
            excludedWordsBox.TextChanged += delegate { saveExcludedWords(false); };
            // Forwards the toggle with CollectionProfileIndex. Without a host callback the
            // checkbox still changes, but nothing else happens in this dialog.
            collectionProfileBox.CheckedChanged += delegate
            {
                if (_setCollectionEnabled == null)
                {
                    return;
                }
                _setCollectionEnabled(CollectionProfileIndex, collectionProfileBox.Checked);
            };
            backgroundProfileBox.CheckedChanged += delegate
            {
                if (_setProfileBackgroundMode != null)
                {
                    _setProfileBackgroundMode(backgroundProfileBox.Checked);
                }
            };
            root.Controls.Add(excludedWordsPanel, 0, 5);

            BufferedListView list = new BufferedListView();
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.GridLines = true;
            list.HideSelection = false;
            list.ShowItemToolTips = true;
            list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            list.Margin = new Padding(0, 4, 0, 6);
            // The column order matches the SubItems built in refreshSnapshot: number, title, first
            // seen, last seen, inquiry time. Selection restore reads the product number from
            // SubItems[0], so the number must stay in the first column.
            list.Columns.Add("물품번호", 170, HorizontalAlignment.Left);
            list.Columns.Add("제목", 350, HorizontalAlignment.Left);
            list.Columns.Add("처음 확인", 160, HorizontalAlignment.Left);
            list.Columns.Add("마지막 확인", 160, HorizontalAlignment.Left);
            list.Columns.Add("고객센터 접수시간", 180, HorizontalAlignment.Left);
            // Maps a normalized product number to its latest inquiry submission time. The log
            // timer reloads this map only when the store's change token differs from the one
            // captured here.
            Dictionary<string, string> latestInquiryTimes = CustomerInquiryReceiptStore.GetLatestSubmittedAtByProductNumber();
            string inquiryReceiptChangeToken = CustomerInquiryReceiptStore.GetChangeToken();
            // Joins LastCheckedAt, LastNewCount and, for each entry, its number, title, last-seen
            // time, missed-confirmation count and latest inquiry time. ASCII unit separators go
            // between entries and record separators between fields. Because the inquiry time comes
            // from latestInquiryTimes, reloading that map changes the signature even when the
            // snapshot itself is unchanged. FirstSeenAt is not part of the signature.
            Func<PremiumListingMonitorSnapshot, string> getSnapshotSignature = delegate(PremiumListingMonitorSnapshot value)
            {
                return value.LastCheckedAt + "|" + value.LastNewCount + "|" + string.Join("\u001F", value.Entries.Select(delegate(PremiumListingMonitorEntry entry)
                {
                    // The lookup key uses the same normalization as the row rendering, so the
                    // signature and the displayed column agree on which inquiry time belongs to an
                    // entry.
                    string key = PremiumListingMonitorStore.NormalizeProductNumber(entry == null ? null : entry.ProductNumber);
                    string inquiryTime;
                    latestInquiryTimes.TryGetValue(key, out inquiryTime);
                    return (entry == null ? null : entry.ProductNumber) + "\u001E" +
                        (entry == null ? null : entry.Title) + "\u001E" +
                        (entry == null ? null : entry.LastSeenAt) + "\u001E" +
                        (entry == null ? 0 : entry.MissingConfirmations) + "\u001E" +
                        inquiryTime;
                }));
            };
            string renderedSnapshotSignature = "";
            // When not forced and the signature equals the last rendered one, the delegate returns
            // early, so an unchanged 800 ms poll does not rebuild the list. Otherwise it rebuilds
            // every row inside BeginUpdate/EndUpdate and updates the statistics line. The
            // signature is recorded last, only after the render has finished without throwing.
            Action<PremiumListingMonitorSnapshot, bool> refreshSnapshot = delegate(PremiumListingMonitorSnapshot value, bool force)
            {
                string signature = getSnapshotSignature(value);
                if (!force && string.Equals(renderedSnapshotSignature, signature, StringComparison.Ordinal))
                {
                    return;
                }
                // Only a single selection is restored, matched by exact product-number text. With
                // no rows or several rows selected, nothing is reselected after the rebuild.
                string selectedProductNumber = list.SelectedItems.Count == 1
                    ? list.SelectedItems[0].SubItems[0].Text ?? ""
                    : "";
                list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    foreach (PremiumListingMonitorEntry item in value.Entries)
                    {
                        ListViewItem row = new ListViewItem(item.ProductNumber ?? "");
                        row.SubItems.Add(item.Title ?? "");
                        row.SubItems.Add(item.FirstSeenAt ?? "");
                        row.SubItems.Add(item.LastSeenAt ?? "");
                        string productKey = PremiumListingMonitorStore.NormalizeProductNumber(item.ProductNumber);
                        string latestInquiryTime;
                        // Products with no recorded inquiry show "-" in the last column.
                        row.SubItems.Add(latestInquiryTimes.TryGetValue(productKey, out latestInquiryTime)
                            ? latestInquiryTime
                            : "-");
                        // Entries with exactly one missed confirmation are drawn in red with an
                        // explanatory tooltip. Any other count gets default styling.
                        if (item.MissingConfirmations == 1)
                        {
                            row.ForeColor = Color.FromArgb(195, 45, 45);
                            row.ToolTipText = "이번 전체 프리미엄 확인에서 1회 미확인되었습니다. 다음 전체 확인에서도 미확인이면 삭제됩니다.";
                        }
                        if (selectedProductNumber.Length > 0 &&
                            string.Equals(selectedProductNumber, item.ProductNumber ?? "", StringComparison.Ordinal))
                        {
                            row.Selected = true;
                        }
                        list.Items.Add(row);
                    }
                }
                finally
                {
                    list.EndUpdate();
                }
                // Uses the same format as the initial statistics text, recomputed from the
                // snapshot just rendered.
                summary.Text = "검열 저장 글 " + value.Entries.Count + "건   ·   마지막 확인 " +
                    (string.IsNullOrWhiteSpace(value.LastCheckedAt) ? "아직 확인 전" : value.LastCheckedAt) +
                    "   ·   마지막 신규 " + value.LastNewCount + "건";
                renderedSnapshotSignature = signature;
            };
            // The forced first render fills the list at open regardless of the stored signature.
            refreshSnapshot(snapshot, true);
            root.Controls.Add(list, 0, 6);

            ThemedTextBox profileLogBox = new ThemedTextBox();
            TableLayoutPanel profileLogPanel = new TableLayoutPanel();
            profileLogPanel.Dock = DockStyle.Fill;
            profileLogPanel.ColumnCount = 1;
            profileLogPanel.RowCount = 2;
            profileLogPanel.Margin = new Padding(0, 0, 0, 4);
            profileLogPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            profileLogPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            profileLogPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            profileLogPanel.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "프리미엄 검열 전용 프로필 처리 로그",
                Padding = new Padding(4, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Malgun Gothic", 8.7f, FontStyle.Bold),
            }, 0, 0);
            profileLogBox.Dock = DockStyle.Fill;
            profileLogBox.Multiline = true;
            profileLogBox.ReadOnly = true;
            profileLogBox.ScrollBars = ScrollBars.Vertical;
            profileLogBox.BackColor = Color.FromArgb(25, 30, 38);
            profileLogBox.ForeColor = Color.White;
            profileLogBox.Font = new Font("Consolas", 8.5f, FontStyle.Regular);
            // Initial log text. The timer later replaces it only when the text changes.
            profileLogBox.Text = _getProfileLog == null ? "" : (_getProfileLog() ?? "");
            profileLogBox.BorderStyle = BorderStyle.FixedSingle;
            profileLogPanel.Controls.Add(profileLogBox, 0, 1);
            root.Controls.Add(profileLogPanel, 0, 7);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Fill;
            // Right-to-left flow places the first-added control at the right edge. The close
            // button therefore sits rightmost and the clear button ends up leftmost.
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.WrapContents = false;
            buttonPanel.Padding = new Padding(0, 6, 0, 0);

            Button close = new Button();
            close.Text = "닫기";
            close.Size = new Size(96, 32);
            close.DialogResult = DialogResult.Cancel;
            close.FlatStyle = FlatStyle.Flat;
            close.Tag = "premium-close-button";
            // Click calls Close directly, so the button closes the dialog whether it is shown
            // modally or not. CancelButton below also maps Esc to it.
            close.Click += delegate { Close(); };

            Button copyAll = new Button();
            copyAll.Text = "전체 번호 복사";
            copyAll.Size = new Size(126, 32);
            copyAll.BackColor = Color.FromArgb(41, 137, 105);
            copyAll.ForeColor = Color.White;
            copyAll.FlatStyle = FlatStyle.Flat;
            copyAll.FlatAppearance.BorderSize = 0;

            // Reads the shared snapshot at click time, normalizes each product number, drops
            // numbers shorter than six characters, removes ordinal duplicates and prefixes each
            // line. For example, entries that normalize to 1234567, 1234567 and 123 produce a
            // single line for 1234567.
            Func<string> buildAllNumberText = delegate
            {
                return string.Join(Environment.NewLine, snapshot.Entries.Select(delegate(PremiumListingMonitorEntry entry)
                {
                    return PremiumListingMonitorStore.NormalizeProductNumber(entry == null ? null : entry.ProductNumber);
                }).Where(delegate(string number)
                {
                    return number.Length >= 6;
                }).Distinct(StringComparer.Ordinal).Select(delegate(string number)
                {
                    // 물품번호만 각 줄에 하나씩 표시합니다. 제목·시간 등 부가 정보는 복사하지 않습니다.
                    return "물품번호 : " + number;
                }));
            };
            // Uses the same filtering as the copy text. It returns an empty string when no number
            // survives; otherwise it appends a blank line and a fixed request sentence for the
            // customer-centre form.
            Func<string> buildInquiryText = delegate
            {
                string numberText = string.Join(Environment.NewLine, snapshot.Entries.Select(delegate(PremiumListingMonitorEntry entry)
                {
                    return PremiumListingMonitorStore.NormalizeProductNumber(entry == null ? null : entry.ProductNumber);
                }).Where(delegate(string number)
                {
                    return number.Length >= 6;
                }).Distinct(StringComparer.Ordinal).Select(delegate(string number)
                {
                    // 물품번호만 각 줄에 하나씩 표시합니다.
                    return "물품번호 : " + number;
                }));
                if (numberText.Length == 0)
                {
                    return "";
                }
                return numberText + Environment.NewLine + Environment.NewLine + "게임대리 비거래 물품입니다 확인 후 조취부탁드립니다";
            };
            // An empty result shows an information message and leaves the clipboard untouched. An
            // ExternalException from Clipboard.SetText, raised when the clipboard cannot be
            // opened, is reported instead of propagating.
            copyAll.Click += delegate
            {
                string allNumbers = buildAllNumberText();
                if (allNumbers.Length == 0)
                {
                    MessageBox.Show(this, "복사할 물품번호가 아직 없습니다.", "전체번호 복사", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                try { Clipboard.SetText(allNumbers); }
                catch (ExternalException) { MessageBox.Show(this, "클립보드를 사용할 수 없습니다. 잠시 후 다시 시도해 주세요.", "전체번호 복사", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };

            Button inquiry = new Button();
            inquiry.Text = "접수";
            inquiry.Size = new Size(150, 32);
            inquiry.BackColor = Color.FromArgb(49, 104, 205);
            inquiry.ForeColor = Color.White;
            inquiry.FlatStyle = FlatStyle.Flat;
            inquiry.Enabled = _openCustomerInquiryForm != null;
            inquiry.FlatAppearance.BorderSize = 0;
            // The text is rebuilt from the current snapshot on every click. The host is called
            // only when at least one valid number exists.
            inquiry.Click += delegate
            {
                string text = buildInquiryText();
                if (text.Length == 0)
                {
                    MessageBox.Show(this, "고객센터 문의에 넣을 저장된 물품번호가 아직 없습니다.", "기타문의 작성", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (_openCustomerInquiryForm != null)
                {
                    _openCustomerInquiryForm(text);
                }
            };

            Button receiptHistoryButton = new Button();
            receiptHistoryButton.Text = "접수 기록 확인";
            receiptHistoryButton.Size = new Size(126, 32);
            receiptHistoryButton.BackColor = Color.FromArgb(98, 82, 159);
            receiptHistoryButton.ForeColor = Color.White;
            receiptHistoryButton.FlatStyle = FlatStyle.Flat;
            receiptHistoryButton.FlatAppearance.BorderSize = 0;
            // Keeps a single receipt window. If one exists and is not disposed, it is restored
            // from minimized, shown and activated instead of opening a second. A new window is
            // owned by this dialog through Show(this), and its FormClosed handler clears the field
            // so the next click creates a fresh one.
            receiptHistoryButton.Click += delegate
            {
                if (_inquiryReceiptDialog != null && !_inquiryReceiptDialog.IsDisposed)
                {
                    if (_inquiryReceiptDialog.WindowState == FormWindowState.Minimized) _inquiryReceiptDialog.WindowState = FormWindowState.Normal;
                    _inquiryReceiptDialog.Show();
                    _inquiryReceiptDialog.BringToFront();
                    _inquiryReceiptDialog.Activate();
                    return;
                }
                _inquiryReceiptDialog = new CustomerInquiryReceiptDialog();
                _inquiryReceiptDialog.FormClosed += delegate { _inquiryReceiptDialog = null; };
                _inquiryReceiptDialog.Show(this);
            };

            openProfileButton.Click += delegate
            {
                if (_openProfile != null)
                {
                    _openProfile();
                }
            };
            profileButton.Click += delegate
            {
                if (_configureProfile != null)
                {
                    _configureProfile();
                }
            };

            Button clear = new Button();
            clear.Text = "검열 기록 초기화";
            clear.Size = new Size(128, 32);
            clear.BackColor = Color.FromArgb(183, 74, 74);
            clear.ForeColor = Color.White;
            clear.FlatStyle = FlatStyle.Flat;
            clear.FlatAppearance.BorderSize = 0;
            // Asks for confirmation, then clears each source account's stored listings. It then
            // reloads the combined snapshot into the shared variable and forces a render, so the
            // list and statistics line update without waiting for the poll. An exception stops any
            // remaining clears and is shown with its message.
            clear.Click += delegate
            {
                DialogResult answer = MessageBox.Show(
                    this,
                    "저장된 프리미엄 검열 기록(물품번호·제목·확인시간)을 모두 초기화할까요?\r\n제외 단어 설정은 유지됩니다.",
                    "프리미엄 검열 기록 초기화",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    return;
                }
                try
                {
                    for (int index = 0; index < SourceAccountIndexes.Length; index++)
                    {
                        PremiumListingMonitorStore.Clear(SourceAccountIndexes[index]);
                    }
                    snapshot = PremiumListingMonitorStore.GetCombinedSnapshot(SourceAccountIndexes);
                    refreshSnapshot(snapshot, true);
                    MessageBox.Show(this, "프리미엄 검열 기록을 초기화했습니다.", "프리미엄 검열 기록 초기화", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "프리미엄 검열 기록을 초기화하지 못했습니다.\r\n" + ex.Message, "프리미엄 검열 기록 초기화", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            buttonPanel.Controls.Add(close);
            buttonPanel.Controls.Add(copyAll);
            buttonPanel.Controls.Add(inquiry);
            buttonPanel.Controls.Add(receiptHistoryButton);
            buttonPanel.Controls.Add(clear);
            root.Controls.Add(buttonPanel, 0, 8);
            // Esc triggers the close button, which goes through the same FormClosing path as the X
            // button.
            CancelButton = close;

            // The pause window is checked against local time first and takes priority over the
            // countdown. Otherwise the host's next time is compared with DateTime.UtcNow, so it is
            // treated as UTC, and a negative remainder is clamped to zero. For example, 1 day 2 h
            // 3 min 4 s shows "1일 02:03:04", and 5 h 7 min shows "05:07:00" from the truncated
            // TotalHours. Any exception, including one from the host callback, shows the not-set
            // text.
            Action refreshInquiryCountdown = delegate
            {
                try
                {
                    AutoPremiumPauseSchedule currentSchedule = PremiumInspectionPauseSettingsStore.GetSchedule();
                    if (AutoPremiumPausePolicy.IsPaused(DateTime.Now, currentSchedule.Enabled, currentSchedule.StartMinute, currentSchedule.EndMinute))
                    {
                        nextInquiryLabel.Text = "제외 시간 " +
                            AutoPremiumPausePolicy.FormatRange(currentSchedule.StartMinute, currentSchedule.EndMinute) +
                            " · 자동문의 대기";
                        return;
                    }
                    DateTime? nextAt = _getNextCustomerInquiryTime == null
                        ? null
                        : _getNextCustomerInquiryTime();
                    if (!nextAt.HasValue)
                    {
                        nextInquiryLabel.Text = "다음 자동문의 실행: 미설정";
                        return;
                    }
                    TimeSpan remaining = nextAt.Value - DateTime.UtcNow;
                    if (remaining < TimeSpan.Zero)
                    {
                        remaining = TimeSpan.Zero;
                    }
                    string text = remaining.Days > 0
                        ? string.Format("{0}일 {1:00}:{2:00}:{3:00}",
                            remaining.Days,
                            remaining.Hours,
                            remaining.Minutes,
                            remaining.Seconds)
                        : string.Format("{0:00}:{1:00}:{2:00}",
                            (int)remaining.TotalHours,
                            remaining.Minutes,
                            remaining.Seconds);
                    nextInquiryLabel.Text = "다음 자동문의 실행까지: " + text;
                }
                catch (Exception)
                {
                    nextInquiryLabel.Text = "다음 자동문의 실행: 미설정";
                }
            };
            refreshInquiryCountdown();
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // 닫기, X 버튼, Esc 모두 같은 처리 경로를 통과하므로 마지막 입력도 저장합니다.
                saveExcludedWords(false);
            };

            // This is the WinForms timer, so ticks run on the UI thread and can touch controls
            // directly. Each tick reloads the receipt map if its token changed, re-reads the
            // combined snapshot, renders it only if its signature changed, and then stores it in
            // the shared variable. Store errors are swallowed, so the log and profile label still
            // refresh on the same tick.
            Timer profileLogTimer = new Timer();
            profileLogTimer.Interval = 800;
            profileLogTimer.Tick += delegate
            {
                try
                {
                    string currentInquiryChangeToken = CustomerInquiryReceiptStore.GetChangeToken();
                    if (!string.Equals(inquiryReceiptChangeToken, currentInquiryChangeToken, StringComparison.Ordinal))
                    {
                        latestInquiryTimes = CustomerInquiryReceiptStore.GetLatestSubmittedAtByProductNumber();
                        inquiryReceiptChangeToken = currentInquiryChangeToken;
                    }

                    PremiumListingMonitorSnapshot latest = PremiumListingMonitorStore.GetCombinedSnapshot(SourceAccountIndexes);
                    refreshSnapshot(latest, false);
                    // The shared snapshot is replaced only after the render call returns, so the
                    // copy and inquiry builders see the same data the list shows.
                    snapshot = latest;
                }
                catch { }
                string log = _getProfileLog == null ? "" : (_getProfileLog() ?? "");
                activeProfileLabel.Text = _getActiveProfileDescription();
                // The log is replaced only when its text differs, so an unchanged log does not
                // reset the box on every tick.
                if (!string.Equals(profileLogBox.Text, log, StringComparison.Ordinal))
                {
                    LogTextBoxViewport.ReplaceText(profileLogBox, log);
                }
            };
            // One-second countdown timer, running independently of the log timer.
            Timer inquiryCountdownTimer = new Timer();
            inquiryCountdownTimer.Interval = 1000;
            inquiryCountdownTimer.Tick += delegate
            {
                refreshInquiryCountdown();
            };
            // Both timers are stopped and disposed when the form closes, so no tick runs against
            // the closed form's controls.
            FormClosed += delegate
            {
                profileLogTimer.Stop();
                profileLogTimer.Dispose();
                inquiryCountdownTimer.Stop();
                inquiryCountdownTimer.Dispose();
            };
            UiLayoutHelper.ApplyRoundedButtonCards(this, 8);
            // The timers start only on Shown, so no polling happens before the window is visible.
            // Button normalization also waits until the form is shown.
            Shown += delegate
            {
                UiLayoutHelper.NormalizeButtons(this);
                profileLogTimer.Start();
                inquiryCountdownTimer.Start();
            };
        }
    }

}
