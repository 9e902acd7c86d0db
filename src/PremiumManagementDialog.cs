/*
 * Builds a modal WinForms dialog that edits one account's automatic premium-registration settings:
 * an on/off switch, a paid duration in hours, and an optional daily exclusion window given as
 * start and end minutes of the day. The constructor lays out every control from the values passed
 * in, and the caller reads the edited values back through the read-only properties after
 * ShowDialog returns. Enabling cascades: actionsEnabled gates everything, the main checkbox gates
 * the hours box and the pause checkbox, and the pause checkbox gates the two time pickers, both at
 * construction and in the CheckedChanged handlers. The history button closes with Cancel but sets
 * HistoryRequested, so callers need that flag to tell it apart from a plain cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// The value properties read the live controls rather than a snapshot taken at close, so they
    /// return the edited state even after Cancel; callers should check DialogResult before using
    /// them.
    /// </summary>
    internal sealed class PremiumManagementDialog : Form
    {
        private readonly CheckBox _enabledBox;
        private readonly NumericUpDown _hoursBox;
        private readonly CheckBox _pauseEnabledBox;
        private readonly DateTimePicker _pauseStartPicker;
        private readonly DateTimePicker _pauseEndPicker;

        /// <summary>
        /// Set only by the history button handler; it stays false after save, cancel, Escape or
        /// closing the window.
        /// </summary>
        internal bool HistoryRequested { get; private set; }
        internal bool AutoPremiumEnabled { get { return _enabledBox.Checked; } }
        /// <summary>
        /// Hours pass through NormalizeHours again on every read, on top of the NumericUpDown's own
        /// 1 to 24 limits.
        /// </summary>
        internal int AutoPremiumHours { get { return AccountAutoPremiumSettingsStore.NormalizeHours(Decimal.ToInt32(_hoursBox.Value)); } }
        internal bool PauseEnabled { get { return _pauseEnabledBox.Checked; } }
        /// <summary>
        /// Minutes since midnight built from the picker's time of day, with the date part ignored;
        /// for example 22:30 gives 22 * 60 + 30 = 1350.
        /// </summary>
        internal int PauseStartMinute { get { return _pauseStartPicker.Value.Hour * 60 + _pauseStartPicker.Value.Minute; } }
        internal int PauseEndMinute { get { return _pauseEndPicker.Value.Hour * 60 + _pauseEndPicker.Value.Minute; } }

        /// <summary>
        /// accountIndex is zero-based and only used for display; enabled is the saved state and is
        /// also compared in the save handler to detect an off-to-on change; actionsEnabled false
        /// leaves only the history and cancel buttons usable.
        /// </summary>
        internal PremiumManagementDialog(
            int accountIndex,
            bool enabled,
            int hours,
            bool pauseEnabled,
            int pauseStartMinute,
            int pauseEndMinute,
            bool actionsEnabled,
            bool darkTheme)
        {
            // Shows a one-based number, so accountIndex 0 appears as account 1.
            Text = "계정 " + (accountIndex + 1) + " 프리미엄 관리";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 410);
            Font = new Font("Malgun Gothic", 9.2F);

            // Theme colors are picked once here and handed to the controls and factory helpers, so
            // the theme cannot change after construction.
            Color backgroundColor = darkTheme ? Color.FromArgb(8, 15, 26) : Color.FromArgb(241, 245, 251);
            Color panelColor = darkTheme ? Color.FromArgb(15, 24, 38) : Color.White;
            Color inputColor = darkTheme ? Color.FromArgb(10, 18, 30) : Color.FromArgb(248, 250, 253);
            Color borderColor = darkTheme ? Color.FromArgb(40, 54, 76) : Color.FromArgb(210, 219, 232);
            Color titleColor = darkTheme ? Color.FromArgb(235, 241, 251) : Color.FromArgb(32, 42, 58);
            Color mutedColor = darkTheme ? Color.FromArgb(150, 164, 186) : Color.FromArgb(91, 105, 126);
            BackColor = backgroundColor;

            var frame = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(18),
                Padding = new Padding(22, 18, 22, 18),
                CornerRadius = 12,
                BorderThickness = 1,
                BorderColor = borderColor,
                BackColor = panelColor
            };
            Controls.Add(frame);

            // Seven rows: title, main checkbox, hours row, pause checkbox, pause time row, the
            // note, and buttons. The fixed rows take 44 + 48 * 3 + 44 + 44 = 276 pixels, and the
            // percent row gives the note whatever height remains.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 1,
                RowCount = 7,
                BackColor = Color.Transparent
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            frame.Controls.Add(layout);

            Label title = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "♢  프리미엄 자동 등록",
                Font = new Font("Malgun Gothic", 13F, FontStyle.Bold),
                ForeColor = titleColor,
                TextAlign = ContentAlignment.MiddleLeft
            };
            layout.Controls.Add(title, 0, 0);

            _enabledBox = new CheckBox
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "정상 노출 프리미엄 글이 없으면 자동 등록",
                Checked = enabled,
                Enabled = actionsEnabled,
                ForeColor = titleColor,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Malgun Gothic", 9.2F, FontStyle.Bold)
            };
            layout.Controls.Add(_enabledBox, 0, 1);

            var premiumTimeRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            // The label column stretches while the number box and unit label keep fixed widths of
            // 92 and 58 pixels.
            premiumTimeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            premiumTimeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            premiumTimeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
            Label hoursLabel = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "자동 등록 결제 시간",
                ForeColor = mutedColor,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The initializer sets Minimum and Maximum before Value, which matters because
            // NumericUpDown throws for a Value outside its range; the incoming hours go through
            // NormalizeHours first. The initial Enabled matches what the main checkbox handler
            // would compute.
            _hoursBox = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 4, 8),
                Minimum = 1M,
                Maximum = 24M,
                Value = AccountAutoPremiumSettingsStore.NormalizeHours(hours),
                TextAlign = HorizontalAlignment.Center,
                Enabled = actionsEnabled && enabled,
                BackColor = inputColor,
                ForeColor = titleColor,
                BorderStyle = BorderStyle.FixedSingle,
                ImeMode = ImeMode.Disable
            };
            Label hoursUnit = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "시간",
                ForeColor = titleColor,
                TextAlign = ContentAlignment.MiddleLeft
            };
            premiumTimeRow.Controls.Add(hoursLabel, 0, 0);
            premiumTimeRow.Controls.Add(_hoursBox, 1, 0);
            premiumTimeRow.Controls.Add(hoursUnit, 2, 0);
            layout.Controls.Add(premiumTimeRow, 0, 2);
            // Keeps its saved Checked value even while disabled, so PauseEnabled can report true
            // while the main switch is off.
            _pauseEnabledBox = new CheckBox
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "프리미엄 자동등록 제외 시간 사용",
                Checked = pauseEnabled,
                Enabled = actionsEnabled && enabled,
                ForeColor = titleColor,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Malgun Gothic", 9.2F, FontStyle.Bold)
            };
            layout.Controls.Add(_pauseEnabledBox, 0, 3);

            var pauseRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            // The label stretches; two 92-pixel pickers sit on either side of a 30-pixel tilde
            // column.
            pauseRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pauseRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            pauseRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30F));
            pauseRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            Label pauseLabel = new Label
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Text = "제외 시간",
                ForeColor = mutedColor,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The pickers start enabled only when actions are allowed, the main switch is on and
            // the pause option is on.
            _pauseStartPicker = MakeTimePicker(pauseStartMinute, actionsEnabled && enabled && pauseEnabled, inputColor, titleColor);
            Label tilde = new Label { Dock = DockStyle.Fill, Margin = Padding.Empty, Text = "~", ForeColor = mutedColor, TextAlign = ContentAlignment.MiddleCenter };
            _pauseEndPicker = MakeTimePicker(pauseEndMinute, actionsEnabled && enabled && pauseEnabled, inputColor, titleColor);
            pauseRow.Controls.Add(pauseLabel, 0, 0);
            pauseRow.Controls.Add(_pauseStartPicker, 1, 0);
            pauseRow.Controls.Add(tilde, 2, 0);
            pauseRow.Controls.Add(_pauseEndPicker, 3, 0);
            layout.Controls.Add(pauseRow, 0, 4);

            // Text and color depend on actionsEnabled, with an amber warning color in read-only
            // mode. The dialog itself does not treat equal start and end times specially; it
            // returns both minutes as they are.
            Label note = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 4),
                Text = actionsEnabled
                    ? "입력한 시간만큼 실제 이용료가 사용됩니다. 같은 시작·종료 시각은 제외 시간을 사용하지 않는 것으로 처리합니다."
                    : "현재 계정 작업이 끝난 뒤 프리미엄 설정을 변경할 수 있습니다.",
                ForeColor = actionsEnabled ? mutedColor : Color.FromArgb(245, 174, 54),
                TextAlign = ContentAlignment.TopLeft
            };
            layout.Controls.Add(note, 0, 5);

            // The history button sits in the stretching first column; cancel and save take fixed
            // 116-pixel columns.
            var buttonRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Color.Transparent
            };
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));

            Button historyButton = MakeDialogButton(
                "자동등록 기록",
                panelColor,
                borderColor,
                titleColor);
            // Overrides the Fill dock set by MakeDialogButton so the button keeps a 136-pixel
            // width at the left instead of stretching across the percent column.
            historyButton.Dock = DockStyle.Left;
            historyButton.Width = 136;
            historyButton.Click += delegate
            {
                HistoryRequested = true;
                // Cancel is used so callers that only act on OK do not save anything when the user
                // opens the history.
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Button cancelButton = MakeDialogButton(
                "취소",
                panelColor,
                borderColor,
                titleColor);
            // In a modal dialog a button's DialogResult closes the form with that result on click,
            // so no handler is needed.
            cancelButton.DialogResult = DialogResult.Cancel;

            Button saveButton = MakeDialogButton(
                "저장",
                Color.FromArgb(59, 112, 255),
                Color.FromArgb(59, 112, 255),
                Color.White);
            // Disabled in read-only mode, so neither a click nor an Enter press through
            // AcceptButton can save.
            saveButton.Enabled = actionsEnabled;
            saveButton.Click += delegate
            {
                // Asks for confirmation only on an off-to-on change; re-saving an already enabled
                // account or changing only the hours does not prompt. Button2 makes No the
                // default, so Enter declines.
                if (_enabledBox.Checked && !enabled)
                {
                    var answer = MessageBox.Show(
                        this,
                        "실제 이용료를 사용하여 " + AutoPremiumHours + "시간 프리미엄을 자동 등록합니다.\r\n계정 " + (accountIndex + 1) + "에서 사용하시겠습니까?",
                        "유료 프리미엄 자동 등록",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2);
                    // Returning here leaves the dialog open with the edits intact.
                    if (answer != DialogResult.Yes)
                        return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            buttonRow.Controls.Add(historyButton, 0, 0);
            buttonRow.Controls.Add(cancelButton, 1, 0);
            buttonRow.Controls.Add(saveButton, 2, 0);
            layout.Controls.Add(buttonRow, 0, 6);

            // Recomputes every dependent control, so unchecking the main switch disables the
            // pickers even while the pause checkbox stays checked, and rechecking restores them
            // according to that checkbox.
            _enabledBox.CheckedChanged += delegate
            {
                bool on = actionsEnabled && _enabledBox.Checked;
                _hoursBox.Enabled = on;
                _pauseEnabledBox.Enabled = on;
                _pauseStartPicker.Enabled = on && _pauseEnabledBox.Checked;
                _pauseEndPicker.Enabled = on && _pauseEnabledBox.Checked;
            };
            // Also requires the main switch, so toggling the pause option cannot enable the
            // pickers while automatic registration is off.
            _pauseEnabledBox.CheckedChanged += delegate
            {
                bool on = actionsEnabled && _enabledBox.Checked && _pauseEnabledBox.Checked;
                _pauseStartPicker.Enabled = on;
                _pauseEndPicker.Enabled = on;
            };
            // Enter runs the save handler, including the confirmation prompt, and Escape closes
            // with Cancel.
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            // Runs on Shown, after the form's layout is complete.
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); };
        }

        /// <summary>
        /// Turns minutes since midnight into a time on today's date; only Hour and Minute are read
        /// back, so the date does not matter. For example 90 becomes 01:30. ShowUpDown gives a
        /// spinner instead of a calendar drop-down.
        /// </summary>
        private static DateTimePicker MakeTimePicker(
            int minute,
            bool enabled,
            Color background,
            Color foreground)
        {
            // Because of this normalization, the minute read back through PauseStartMinute or
            // PauseEndMinute can differ from the one passed in.
            int normalized = AccountAutoPremiumSettingsStore.NormalizeMinute(minute);
            return new DateTimePicker
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 8, 0, 8),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Value = DateTime.Today.AddMinutes(normalized),
                Enabled = enabled,
                CalendarMonthBackground = background,
                CalendarForeColor = foreground
            };
        }

        /// <summary>
        /// Returns a RoundedActionButton typed as Button with Dock Fill, which callers may
        /// override. The nested FlatAppearance initializer sets properties on the button's existing
        /// appearance object instead of replacing it.
        /// </summary>
        private static Button MakeDialogButton(
            string text,
            Color background,
            Color border,
            Color foreground)
        {
            return new RoundedActionButton
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 3, 0, 3),
                Text = text,
                BackColor = background,
                ForeColor = foreground,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 8.7F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                CornerRadius = 7,
                FlatAppearance = { BorderColor = border, BorderSize = 1 }
            };
        }
    }
}
