/*
 * Builds a modal form with one row per server, each pairing a name label with a numeric box. The
 * constructor merges the servers passed in with the servers that have saved overrides, and passes
 * the default and the saved targets through AccountHourlyTargetStore. Every box is recorded in
 * _rows. The ServerHourlyTargets getter reads those boxes back and normalizes them against the
 * same default. Apply closes the form with DialogResult OK, so the caller reads the property after
 * ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Edits the hourly relist count of each server. A server left at the default keeps no
    /// override, so ServerHourlyTargets holds only the servers that differ from it.
    /// </summary>
    internal sealed class ServerHourlyTargetDialog : Form
    {
        /// <summary>
        /// Normalized once in the constructor. It fills rows that have no override, feeds the reset
        /// button and is passed to the getter's normalization.
        /// </summary>
        private readonly int _defaultTarget;
        /// <summary>
        /// Name and box pairs in display order. The getter and the reset button both iterate this
        /// list. It stays empty when there are no servers, which also disables reset.
        /// </summary>
        private readonly List<KeyValuePair<string, NumericUpDown>> _rows = new List<KeyValuePair<string, NumericUpDown>>();

        internal Dictionary<string, int> ServerHourlyTargets
        {
            get
            {
                // Uses the same ordinal comparer as the constructor's seen set, so names that
                // differ only in case stay separate keys.
                var values = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, NumericUpDown> row in _rows)
                    values[row.Key] = (int)row.Value.Value;
                // Example with a default of 20: rows A=20 and B=35 go in, and, as the class
                // summary states, only B=35 should remain as an override.
                return AccountHourlyTargetStore.NormalizeServerTargets(values, _defaultTarget);
            }
        }

        internal ServerHourlyTargetDialog(
            int accountIndex,
            List<string> targetServers,
            Dictionary<string, int> serverHourlyTargets,
            int defaultTarget)
        {
            // NumericUpDown throws ArgumentOutOfRangeException for a Value outside Minimum to
            // Maximum. The row values therefore depend on these normalized numbers fitting 1 to
            // 150.
            _defaultTarget = AccountHourlyTargetStore.NormalizeTarget(defaultTarget);
            Dictionary<string, int> currentTargets = AccountHourlyTargetStore.NormalizeServerTargets(serverHourlyTargets, _defaultTarget);
            // The engine's servers come first in their order, then servers that only have a saved
            // override, so an override for a server not seen this session is not lost.
            var serverNames = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null server list is treated as empty.
            foreach (string server in targetServers ?? new List<string>())
            {
                string name = AccountHourlyTargetStore.NormalizeServerName(server);
                // Empty names are skipped. A repeated name fails seen.Add, so it keeps its first
                // position and gets no second row.
                if (name.Length > 0 && seen.Add(name)) serverNames.Add(name);
            }
            // Servers that have only a saved override are appended in dictionary order. Example:
            // servers [B, A] with overrides {C:40, A:30} give rows B, A, C.
            foreach (string name in currentTargets.Keys)
                if (seen.Add(name)) serverNames.Add(name);

            // The account index is zero-based, so index 0 is shown as account 1.
            Text = "계정 " + (accountIndex + 1) + " 서버별 시간 처리 횟수";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 560);
            Font = new Font("Malgun Gothic", 9.5F);
            BackColor = Color.White;

            var guide = new Label
            {
                Dock = DockStyle.Top,
                Height = 62,
                Padding = new Padding(18, 12, 18, 0),
                Text = "서버마다 한 시간에 처리할 횟수를 정합니다. 기본값 " + _defaultTarget
                    + "회와 같은 서버는 기본값을 따릅니다.",
                ForeColor = Color.FromArgb(65, 74, 88)
            };

            var rowsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                ColumnCount = 2,
                Padding = new Padding(18, 4, 24, 4)
            };
            rowsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rowsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            // With no servers, only this notice is added, in cell (0,0). No boxes are created, so
            // the getter has nothing to read.
            if (serverNames.Count == 0)
            {
                rowsPanel.Controls.Add(new Label
                {
                    AutoSize = false,
                    Size = new Size(400, 60),
                    Text = "아직 확인된 서버가 없습니다.\r\n자동재등록을 한 번 실행해 서버를 확인한 뒤 설정해 주세요.",
                    ForeColor = Color.FromArgb(190, 112, 0)
                }, 0, 0);
            }
            for (int index = 0; index < serverNames.Count; index++)
            {
                string name = serverNames[index];
                int value;
                // A server without an override starts at the default.
                if (!currentTargets.TryGetValue(name, out value)) value = _defaultTarget;
                // Each server row is a fixed 36 pixels high. Row index equals list index, so the
                // label in column 0 and the box in column 1 line up.
                rowsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
                rowsPanel.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    Text = name,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft
                }, 0, index);
                // The initializer sets Minimum and Maximum before Value, so any value from 1 to
                // 150 is accepted against the final range.
                var box = new NumericUpDown
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 4, 0, 4),
                    Minimum = 1,
                    Maximum = 150,
                    Value = value,
                    TextAlign = HorizontalAlignment.Center,
                    ImeMode = ImeMode.Disable
                };
                rowsPanel.Controls.Add(box, 1, index);
                _rows.Add(new KeyValuePair<string, NumericUpDown>(name, box));
            }
            // A last empty row takes the spare height, so the server rows keep their fixed height.
            rowsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The count is the server rows plus the filler row. With no servers, the notice sits
            // in that single filler row.
            rowsPanel.RowCount = rowsPanel.RowStyles.Count;

            // RightToLeft places the first control added at the right edge. The order runs cancel,
            // then apply, then reset at the far left.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(12, 11, 12, 9),
                BackColor = Color.FromArgb(247, 249, 252)
            };
            var cancelButton = new Button { Text = "취소", Size = new Size(100, 38), Margin = new Padding(4, 0, 4, 0), DialogResult = DialogResult.Cancel };
            var saveButton = new Button
            {
                Text = "적용",
                Size = new Size(110, 38),
                Margin = new Padding(4, 0, 4, 0),
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            saveButton.FlatAppearance.BorderSize = 0;
            // Apply sets the result explicitly, while cancel closes the modal form through its own
            // DialogResult property.
            saveButton.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            // Evaluated after the row loop, so reset is enabled only when at least one box exists.
            var resetButton = new Button { Text = "모두 기본값", Size = new Size(120, 38), Margin = new Padding(4, 0, 4, 0), Enabled = _rows.Count > 0 };
            resetButton.Click += delegate
            {
                // Reset changes only the boxes. Nothing is returned to the caller unless the
                // dialog then closes with OK and the getter is read.
                foreach (KeyValuePair<string, NumericUpDown> row in _rows) row.Value.Value = _defaultTarget;
            };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(saveButton);
            buttons.Controls.Add(resetButton);

            // Added first, the fill panel ends up in front in z-order, so docking lays out the
            // bottom buttons and the top guide before it. The panel then takes only the space that
            // remains.
            Controls.Add(rowsPanel);
            Controls.Add(guide);
            Controls.Add(buttons);
            // Enter triggers apply and Escape triggers cancel.
            AcceptButton = saveButton;
            CancelButton = cancelButton;
            // Waits for Shown so that button sizes are measured in the dialog's final font.
            Shown += delegate { UiLayoutHelper.NormalizeButtons(this); };
        }
    }
}
