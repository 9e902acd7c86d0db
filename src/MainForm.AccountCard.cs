/*
 * Builds one account's dashboard card: a rounded white panel holding a colored header, a strip of
 * three metrics, a workspace with an owner-drawn server list beside an overview panel, and a
 * hidden row of start and stop buttons. The method fills an AccountDashboard with the root panel
 * and the controls that later code updates, so a caller places dashboard.Root in the form and
 * keeps the object to refresh the labels, badge and server list. The account index sets the header
 * color, the displayed number and the outer margins. Disposing the root panel releases the alert
 * timer, and disposing the server list releases its row-height image list.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Timers;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The index is not range-checked: it only drives the color, the margins and the shown
        /// number (index + 1). An index of 3 would get the purple color and 6-pixel margins on both
        /// sides.
        /// </summary>
        private AccountDashboard BuildAccountDashboard(int accountIndex)
        {
            AccountDashboard dashboard = new AccountDashboard();
            // Index 0 is blue and index 1 is green. Every other value, including negatives, falls
            // through to purple.
            Color accountColor = accountIndex == 0 ? Color.FromArgb(49, 104, 205)
                : accountIndex == 1 ? Color.FromArgb(45, 132, 111) : Color.FromArgb(111, 81, 176);

            RoundedPanel root = new RoundedPanel();
            root.Dock = DockStyle.Fill;
            // The margins assume three cards in a row with no outer gap. Index 0 gets (0, 6),
            // index 1 gets (6, 6) and index 2 gets (6, 0), so neighboring cards end up 12 pixels
            // apart.
            root.Margin = new Padding(accountIndex == 0 ? 0 : 6, 0, accountIndex == 2 ? 0 : 6, 0);
            root.Padding = new Padding(10);
            root.BackColor = Color.White;
            root.CornerRadius = 12;
            root.BorderThickness = 0;
            root.Tag = "account-card";
            dashboard.Root = root;
            // The alert timer is stopped, disposed and set to null when the card is disposed. Code
            // that checks it for null afterwards therefore never touches a disposed timer.
            root.Disposed += delegate
            {
                if (dashboard.AlertAnimationTimer != null)
                {
                    dashboard.AlertAnimationTimer.Stop();
                    dashboard.AlertAnimationTimer.Dispose();
                    dashboard.AlertAnimationTimer = null;
                }
            };

            TableLayoutPanel rootLayout = new TableLayoutPanel();
            rootLayout.Dock = DockStyle.Fill;
            rootLayout.Margin = Padding.Empty;
            rootLayout.Tag = "dashboard-root";
            rootLayout.ColumnCount = 1;
            // There are four rows: a 64-pixel header, a 58-pixel metrics strip, the workspace
            // taking all remaining height, and a zero-height action row.
            rootLayout.RowCount = 4;
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Because this row is zero pixels tall, the action buttons take no space even if they
            // are made visible, unless this style is changed.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            root.Controls.Add(rootLayout);

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.Margin = new Padding(0, 0, 0, 8);
            // There are four header columns: the title fills the width, column 1 is 82 pixels
            // wide, and columns 2 and 3 have zero width.
            header.ColumnCount = 4;
            header.RowCount = 1;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            header.BackColor = accountColor;
            header.Tag = "account-header";
            dashboard.HeaderLayout = header;
            rootLayout.Controls.Add(header, 0, 0);

            Label title = new Label();
            title.Dock = DockStyle.Fill;
            title.Margin = Padding.Empty;
            // The title is the Korean word for account plus a one-based number, so index 0 is
            // shown as 1.
            title.Text = "계정 " + (accountIndex + 1).ToString();
            title.Font = new Font("Malgun Gothic", 13.5f, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.BackColor = accountColor;
            // The 38-pixel left padding moves the text past the status dot, which spans x = 16 to
            // 30.
            title.Padding = new Padding(38, 0, 0, 0); title.TextAlign = ContentAlignment.MiddleLeft;
            title.AutoEllipsis = true; dashboard.HeaderTitle = title;
            Panel titleHost = new Panel(); titleHost.Dock = DockStyle.Fill; titleHost.Margin = Padding.Empty;
            titleHost.Tag = "account-header"; titleHost.Controls.Add(title);
            Label statusDot = new Label(); statusDot.AutoSize = false; statusDot.Size = new Size(14, 14);
            // The dot is positioned absolutely inside titleHost rather than by layout, so only the
            // Resize handler below keeps it vertically centered.
            statusDot.Location = new Point(16, 24); statusDot.Text = "●"; statusDot.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
            statusDot.ForeColor = Color.FromArgb(88, 211, 126); statusDot.BackColor = Color.Transparent; statusDot.TextAlign = ContentAlignment.MiddleCenter;
            titleHost.Controls.Add(statusDot); statusDot.BringToFront();
            // The dot is re-centered on each resize. With a 64-pixel row minus the header's
            // 8-pixel bottom margin, the host is 56 pixels tall and the dot's top becomes (56 -
            // 14) / 2 = 21. Math.Max keeps the top at 0 if the host is shorter than 14 pixels.
            titleHost.Resize += delegate { statusDot.Top = Math.Max(0, (titleHost.ClientSize.Height - statusDot.Height) / 2); };
            header.Controls.Add(titleHost, 0, 0);
            dashboard.TitleButton = new Button();
            dashboard.TitleButton.Dock = DockStyle.Fill;
            dashboard.TitleButton.Margin = new Padding(2, 3, 2, 3);
            dashboard.TitleButton.Text = "설정";
            dashboard.TitleButton.FlatStyle = FlatStyle.Flat;
            dashboard.TitleButton.FlatAppearance.BorderSize = 0;
            dashboard.TitleButton.BackColor = Color.White;
            dashboard.TitleButton.ForeColor = accountColor;
            dashboard.TitleButton.Font = new Font("Malgun Gothic", 7.8f, FontStyle.Bold);
            dashboard.TitleButton.TextAlign = ContentAlignment.MiddleCenter;
            dashboard.TitleButton.Padding = Padding.Empty;
            dashboard.TitleButton.AutoEllipsis = false;
            dashboard.TitleButton.Cursor = Cursors.Hand;
            // The settings button is placed in the 82-pixel column 1. It is hidden below, and the
            // status badge is also given that cell.
            header.Controls.Add(dashboard.TitleButton, 1, 0);
            dashboard.PremiumHistoryButton = new Button();
            dashboard.PremiumHistoryButton.Dock = DockStyle.Fill;
            dashboard.PremiumHistoryButton.Margin = new Padding(2, 3, 2, 3);
            dashboard.PremiumHistoryButton.Text = "프리미엄 기록";
            dashboard.PremiumHistoryButton.FlatStyle = FlatStyle.Flat;
            dashboard.PremiumHistoryButton.FlatAppearance.BorderSize = 0;
            dashboard.PremiumHistoryButton.BackColor = Color.FromArgb(225, 239, 255);
            dashboard.PremiumHistoryButton.ForeColor = Color.FromArgb(35, 91, 170);
            dashboard.PremiumHistoryButton.Font = new Font("Malgun Gothic", 7.5f, FontStyle.Bold);
            dashboard.PremiumHistoryButton.TextAlign = ContentAlignment.MiddleCenter;
            dashboard.PremiumHistoryButton.Padding = Padding.Empty;
            dashboard.PremiumHistoryButton.AutoEllipsis = false; dashboard.PremiumHistoryButton.Cursor = Cursors.Hand;
            // Columns 2 and 3 have zero width, so the premium history and credential buttons would
            // get no room unless those column styles change.
            header.Controls.Add(dashboard.PremiumHistoryButton, 2, 0);
            dashboard.CredentialButton = new Button(); dashboard.CredentialButton.Dock = DockStyle.Fill;
            dashboard.CredentialButton.Margin = new Padding(2, 3, 2, 3); dashboard.CredentialButton.Text = "로그인 설정";
            dashboard.CredentialButton.FlatStyle = FlatStyle.Flat; dashboard.CredentialButton.FlatAppearance.BorderSize = 0;
            dashboard.CredentialButton.BackColor = Color.White; dashboard.CredentialButton.ForeColor = accountColor;
            dashboard.CredentialButton.Font = new Font("Malgun Gothic", 8f, FontStyle.Bold);
            dashboard.CredentialButton.TextAlign = ContentAlignment.MiddleCenter;
            dashboard.CredentialButton.Padding = Padding.Empty;
            dashboard.CredentialButton.AutoEllipsis = false;
            dashboard.CredentialButton.Cursor = Cursors.Hand; header.Controls.Add(dashboard.CredentialButton, 3, 0);
            // All three header buttons start hidden. Their click handlers and any code that shows
            // them are not attached in this method.
            dashboard.TitleButton.Visible = false; dashboard.PremiumHistoryButton.Visible = false;
            dashboard.CredentialButton.Visible = false;

            dashboard.StatusBadge = new RoundedLabel();
            dashboard.StatusBadge.Dock = DockStyle.Fill;
            dashboard.StatusBadge.Margin = new Padding(8, 14, 12, 14);
            dashboard.StatusBadge.CornerRadius = 7;
            dashboard.StatusBadge.Text = "정상";
            dashboard.StatusBadge.Font = new Font("Malgun Gothic", 8.2f, FontStyle.Bold);
            dashboard.StatusBadge.ForeColor = Color.FromArgb(88, 211, 126);
            dashboard.StatusBadge.BackColor = Color.FromArgb(18, 48, 35);
            dashboard.StatusBadge.TextAlign = ContentAlignment.MiddleCenter;
            // The badge goes into column 1, the same cell the hidden settings button was given. It
            // starts as the "normal" text on a dark green background.
            header.Controls.Add(dashboard.StatusBadge, 1, 0);

            RoundedTableLayoutPanel metricsCard = new RoundedTableLayoutPanel();
            metricsCard.Dock = DockStyle.Fill; metricsCard.Margin = new Padding(0, 0, 0, 8);
            metricsCard.Padding = new Padding(12, 6, 12, 6); metricsCard.CornerRadius = 10;
            metricsCard.BorderThickness = 1; metricsCard.Tag = "summary-card"; dashboard.MetricsCard = metricsCard;
            // The metrics columns are 25%, 25% and 50%. The wide third column holds the combined
            // memory, browser-data and public-IP metric.
            metricsCard.ColumnCount = 3; metricsCard.RowCount = 1;
            metricsCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            metricsCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            metricsCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            metricsCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.Controls.Add(metricsCard, 0, 1);
            // MakeMetric returns each value label through an out argument straight into an
            // AccountDashboard member. Those members must therefore stay fields, because C# does
            // not allow a property as an out argument.
            metricsCard.Controls.Add(MakeMetric("브라우저", out dashboard.ConnectionValue), 0, 0);
            metricsCard.Controls.Add(MakeMetric("실행 상태", out dashboard.RunValue), 1, 0);
            metricsCard.Controls.Add(MakeMemoryMetric(out dashboard.MemoryValue, out dashboard.BrowserDataValue,
                out dashboard.PublicIpValue), 2, 0);

            // The workspace is split 52% for the server card and 48% for the operation overview
            // panel.
            TableLayoutPanel operationWorkspace = new TableLayoutPanel();
            operationWorkspace.Dock = DockStyle.Fill; operationWorkspace.Margin = Padding.Empty;
            operationWorkspace.ColumnCount = 2; operationWorkspace.RowCount = 1;
            operationWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            operationWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            operationWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            operationWorkspace.Tag = "operation-workspace";
            rootLayout.Controls.Add(operationWorkspace, 0, 2);

            RoundedTableLayoutPanel serverCard = new RoundedTableLayoutPanel();
            serverCard.Dock = DockStyle.Fill; serverCard.Margin = new Padding(0, 0, 8, 0);
            serverCard.Padding = new Padding(1); serverCard.CornerRadius = 10;
            serverCard.BorderThickness = 1; serverCard.ColumnCount = 1; serverCard.RowCount = 3;
            serverCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The server card rows are a 44-pixel title bar, the list filling the middle, and a
            // 32-pixel summary footer.
            serverCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            serverCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            serverCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            serverCard.Tag = "summary-card"; dashboard.ServerCard = serverCard;
            operationWorkspace.Controls.Add(serverCard, 0, 0);
            Label serverTitle = new Label(); serverTitle.Dock = DockStyle.Fill; serverTitle.Margin = Padding.Empty;
            serverTitle.Padding = new Padding(10, 2, 0, 0); serverTitle.Text = "서버 상태 요약";
            serverTitle.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold); serverTitle.TextAlign = ContentAlignment.MiddleLeft;
            Panel serverHeader = new Panel(); serverHeader.Dock = DockStyle.Fill; serverHeader.Margin = Padding.Empty;
            serverHeader.Padding = new Padding(8, 5, 8, 3); serverHeader.Controls.Add(serverTitle);
            // The refresh label is docked right with a fixed 94-pixel width; no click handler is
            // attached here.
            Label serverRefresh = new Label(); serverRefresh.Dock = DockStyle.Right; serverRefresh.Width = 94;
            serverRefresh.Margin = Padding.Empty; serverRefresh.Text = "⟳  새로고침"; serverRefresh.Font = new Font("Malgun Gothic", 8f);
            serverRefresh.ForeColor = Color.FromArgb(142, 155, 176); serverRefresh.TextAlign = ContentAlignment.MiddleCenter;
            serverHeader.Controls.Add(serverRefresh);
            // The list is added to the card before its properties are set; the properties that
            // follow apply just the same.
            serverCard.Controls.Add(serverHeader, 0, 0); dashboard.ServerList = new BufferedListView();
            serverCard.Controls.Add(dashboard.ServerList, 0, 1);
            dashboard.ServerFooterValue = new ServerStatusSummaryControl(); dashboard.ServerFooterValue.Dock = DockStyle.Fill;
            dashboard.ServerFooterValue.Margin = new Padding(12, 0, 12, 2); dashboard.ServerFooterValue.Font = new Font("Malgun Gothic", 8f, FontStyle.Bold);
            dashboard.ServerFooterValue.ForeColor = Color.FromArgb(142, 155, 176); dashboard.ServerFooterValue.BackColor = Color.Transparent;
            serverCard.Controls.Add(dashboard.ServerFooterValue, 0, 2);
            dashboard.ServerList.Dock = DockStyle.Fill;
            dashboard.ServerList.Margin = new Padding(16,2,16,12);
            dashboard.ServerList.View = View.Details;
            dashboard.ServerList.FullRowSelect = false;
            dashboard.ServerList.MultiSelect = false;
            dashboard.ServerList.GridLines = false; dashboard.ServerList.HideSelection = true;
            dashboard.ServerList.ShowItemToolTips = true; dashboard.ServerList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            dashboard.ServerList.OwnerDraw = true; dashboard.ServerList.BorderStyle = BorderStyle.None;
            dashboard.ServerList.Font = new Font("Malgun Gothic", 8.7f);
            // In Details view a ListView sizes its rows to fit its small image. Setting a 1×27
            // transparent image list makes every row at least 27 pixels tall, which the owner-draw
            // handlers rely on for their cell height.
            dashboard.ServerRowHeightImages = new ImageList { ImageSize = new Size(1, 27), ColorDepth = ColorDepth.Depth32Bit };
            dashboard.ServerRowHeightImages.Images.Add(new Bitmap(1, 27));
            dashboard.ServerList.SmallImageList = dashboard.ServerRowHeightImages;
            // The image list is not owned by the list view. It is disposed when the list is
            // disposed, and the null check covers a dashboard whose field was cleared.
            dashboard.ServerList.Disposed += delegate { if (dashboard.ServerRowHeightImages != null) dashboard.ServerRowHeightImages.Dispose(); };
            dashboard.ServerList.DrawColumnHeader += DrawServerListColumnHeader;
            // OwnerDraw is on, so the header and the cells are painted only by these two handlers.
            dashboard.ServerList.DrawSubItem += DrawServerListSubItem;
            // The six columns total 524 pixels at creation; the Resize handler below gets the
            // chance to redistribute them.
            dashboard.ServerList.Columns.Add("서버명", 118, HorizontalAlignment.Left);
            dashboard.ServerList.Columns.Add("월드", 58, HorizontalAlignment.Center);
            dashboard.ServerList.Columns.Add("상태", 72, HorizontalAlignment.Center);
            dashboard.ServerList.Columns.Add("횟수 / 예상", 88, HorizontalAlignment.Center);
            dashboard.ServerList.Columns.Add("프리미엄", 72, HorizontalAlignment.Center);
            dashboard.ServerList.Columns.Add("마지막 숨김", 116, HorizontalAlignment.Center);
            // Any selection is undone as soon as it happens, so the list works as a read-only
            // display with no selected row.
            dashboard.ServerList.ItemSelectionChanged += (sender, e) =>
            {
                if (e.IsSelected) e.Item.Selected = false;
            };
            // Each resize passes the list to ResizeServerColumns. The "as" cast passes null if the
            // sender is not a ListView.
            dashboard.ServerList.Resize += (sender, e) =>
            {
                ResizeServerColumns(sender as ListView);
            };
            // The overview panel receives the same dashboard object, so it can store its own
            // controls on it before this method returns.
            operationWorkspace.Controls.Add(BuildOperationOverviewPanel(dashboard, accountIndex), 1, 0);

            TableLayoutPanel actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.Margin = new Padding(8, 0, 8, 8);
            actions.ColumnCount = 2;
            actions.RowCount = 1;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // MakeButton's position and width arguments are overridden by Dock = Fill. The buttons
            // split the row 50/50 with a 4-pixel margin on each facing side.
            dashboard.StartButton = MakeButton("계정" + (accountIndex + 1).ToString() + " 자동재등록 시작", 0, 0, 120);
            dashboard.StartButton.Dock = DockStyle.Fill;
            dashboard.StartButton.Margin = new Padding(0, 0, 4, 0);
            dashboard.StartButton.BackColor = accountColor;
            actions.Controls.Add(dashboard.StartButton, 0, 0);
            dashboard.StopButton = MakeButton("계정" + (accountIndex + 1).ToString() + " 중지", 0, 0, 120);
            dashboard.StopButton.Dock = DockStyle.Fill;
            dashboard.StopButton.Margin = new Padding(4, 0, 0, 0);
            dashboard.StopButton.BackColor = Color.FromArgb(100, 108, 120);
            // Stop starts disabled and Start enabled, matching an account that is not running yet.
            dashboard.StopButton.Enabled = false;
            actions.Controls.Add(dashboard.StopButton, 1, 0);
            // The action row is hidden and sits in the zero-height root row, so the buttons exist
            // and are reachable through the dashboard without being shown.
            actions.Visible = false;
            rootLayout.Controls.Add(actions, 0, 3);

            // The caller receives both the root panel to place and every control reference needed
            // for later updates.
            return dashboard;
        }
    }
}
