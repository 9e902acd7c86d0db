/*
 * Shows a modal sign-in window for the program account and, on success, exposes the resulting
 * ProductAuthSession through Session with DialogResult.OK. When the form is first shown, it tries
 * to restore a remembered session. Otherwise the user types credentials or uses the purchase
 * dialog, whose credentials feed the same LoginAsync path. Both paths then run the same chain: a
 * forced first-login password change when the license demands it, a release check, cloud settings
 * synchronization, saving or deleting the stored session, and CompleteLogin. The _working flag,
 * set through SetWorking, blocks re-entry and disables inputs for the whole chain.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// The constructor creates the controls with a first fixed layout, and ApplyModernLayout then
    /// moves them, so the positions that end up on screen are the ones set there.
    /// </summary>
    internal sealed class ProductLoginDialog : Form
    {
        /// <summary>
        /// Internal so other windows can show the same contact line; here it goes into the support
        /// label inside the account panel.
        /// </summary>
        internal const string SupportContactText = "카카오톡 ID : support_id     ·     디스코드 : support_handle";

        /// <summary>
        /// Used for sign-in, restore, the release lookup and the initial password change; the
        /// constructor requires it to be non-null.
        /// </summary>
        private readonly FirebaseProductAuthClient _client;
        private readonly TextBox _emailBox;
        private readonly TextBox _passwordBox;
        private readonly CheckBox _rememberBox;
        private readonly Label _statusLabel;
        private readonly Label _deviceCodeLabel;
        private readonly Button _loginButton;
        private readonly Button _purchaseButton;
        private readonly Button _cancelButton;
        /// <summary>
        /// Read once in the constructor from the stored appearance mode, so a mode change while the
        /// dialog is open is not picked up.
        /// </summary>
        private readonly bool _darkTheme;
        /// <summary>
        /// True from SetWorking(true) until the finally of the running flow. LoginAsync and
        /// PurchaseAsync return at once while it is set, so a second Enter press or click cannot
        /// start a parallel sign-in.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Makes the Shown handler attempt the remembered-session restore at most once per dialog
        /// instance.
        /// </summary>
        private bool _restoreAttempted;

        /// <summary>
        /// Stays null unless CompleteLogin ran, so callers should read it only after ShowDialog
        /// returns OK.
        /// </summary>
        internal ProductAuthSession Session { get; private set; }

        internal ProductLoginDialog(FirebaseProductAuthClient client)
        {
            _client = client ?? throw new ArgumentNullException("client");
            _darkTheme = ApplicationAppearanceSettingsStore.ResolveDarkTheme(ApplicationAppearanceSettingsStore.GetMode());
            Text = "obrimex 자동재등록 로그인";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            // ApplyModernLayout replaces this size with 560x566, and the control positions below
            // are likewise interim.
            ClientSize = new Size(500, 438);
            Font = new Font("Malgun Gothic", 10F);
            BackColor = Color.White;

            Label title = new Label
            {
                Location = new Point(28, 22),
                Size = new Size(444, 38),
                Text = "프로그램 계정 로그인",
                Font = new Font("Malgun Gothic", 17F, FontStyle.Bold),
                ForeColor = Color.FromArgb(49, 104, 205),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(title);

            Label guide = new Label
            {
                Location = new Point(30, 66),
                Size = new Size(440, 44),
                Text = "구매 시 안내받은 이메일과 비밀번호를 입력하세요.\r\n아이템매니아 계정 로그인과는 별개의 프로그램 이용 계정입니다.",
                ForeColor = Color.FromArgb(70, 78, 92)
            };
            Controls.Add(guide);

            Label emailLabel = new Label
            {
                Location = new Point(30, 125),
                Size = new Size(100, 28),
                Text = "이메일",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _emailBox = new TextBox { Location = new Point(132, 123), Size = new Size(338, 30) };
            Controls.Add(emailLabel);
            Controls.Add(_emailBox);

            Label passwordLabel = new Label
            {
                Location = new Point(30, 169),
                Size = new Size(100, 28),
                Text = "비밀번호",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _passwordBox = new TextBox
            {
                Location = new Point(132, 167),
                Size = new Size(338, 30),
                UseSystemPasswordChar = true
            };
            Controls.Add(passwordLabel);
            Controls.Add(_passwordBox);

            _rememberBox = new CheckBox
            {
                Location = new Point(132, 207),
                Size = new Size(180, 28),
                Text = "로그인 상태 유지",
                Checked = true
            };
            Controls.Add(_rememberBox);

            Label supportContactLabel = new Label
            {
                Location = new Point(30, 242),
                Size = new Size(440, 36),
                Text = SupportContactText,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(49, 104, 205),
                BackColor = Color.FromArgb(239, 245, 255),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(supportContactLabel);

            _deviceCodeLabel = new Label
            {
                Location = new Point(30, 286),
                Size = new Size(440, 24),
                Text = "현재 PC 코드: " + ProductDeviceIdentity.GetShortDeviceCode(),
                ForeColor = Color.FromArgb(100, 108, 120),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_deviceCodeLabel);

            // When auth settings are not configured, the status shows a red notice and the login
            // and purchase buttons start disabled; SetWorking keeps them disabled after every flow
            // for the same reason.
            _statusLabel = new Label
            {
                Location = new Point(30, 316),
                Size = new Size(440, 44),
                Text = ProductAuthSettings.IsConfigured
                    ? "로그인 정보를 입력해 주세요."
                    : "로그인 서버 설정이 아직 완료되지 않았습니다.",
                ForeColor = ProductAuthSettings.IsConfigured
                    ? Color.FromArgb(65, 74, 88)
                    : Color.FromArgb(190, 54, 54),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_statusLabel);

            _loginButton = new Button
            {
                Location = new Point(256, 374),
                Size = new Size(104, 38),
                Text = "로그인",
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = ProductAuthSettings.IsConfigured
            };
            _loginButton.FlatAppearance.BorderSize = 0;
            // Async void handler; LoginAsync turns failures inside its sign-in chain into status
            // text rather than letting them escape.
            _loginButton.Click += async delegate { await LoginAsync(); };
            Controls.Add(_loginButton);

            _purchaseButton = new Button
            {
                Location = new Point(30, 374),
                Size = new Size(210, 38),
                Text = "이용권 구매",
                BackColor = Color.FromArgb(28, 126, 96),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = ProductAuthSettings.IsConfigured
            };
            _purchaseButton.FlatAppearance.BorderSize = 0;
            _purchaseButton.Click += async delegate { await PurchaseAsync(); };
            Controls.Add(_purchaseButton);

            _cancelButton = new Button
            {
                Location = new Point(366, 374),
                Size = new Size(104, 38),
                Text = "종료",
                DialogResult = DialogResult.Cancel
            };
            // The button's DialogResult of Cancel already ends a modal ShowDialog; Close also
            // closes the form when it is shown modelessly.
            _cancelButton.Click += delegate { Close(); };
            Controls.Add(_cancelButton);

            // Must run after every control has been added to Controls, because it finds the email
            // and password labels there by their text and moves controls into panels.
            ApplyModernLayout(title, guide, supportContactLabel);
            // Enter presses the login button, and the _working check in LoginAsync stops a
            // repeated press while a flow is running.
            AcceptButton = _loginButton;
            CancelButton = _cancelButton;
            Shown += async delegate
            {
                // Button normalization happens on Shown, after the layout from ApplyModernLayout
                // is in place.
                UiLayoutHelper.NormalizeButtons(this);
                if (!_restoreAttempted)
                {
                    _restoreAttempted = true;
                    // Awaited inside the Shown handler, so the form is already visible while the
                    // saved session is being checked.
                    await RestoreSavedSessionAsync();
                }
            };
        }

        /// <summary>
        /// Rebuilds the constructor layout into three rounded panels (credentials, support and
        /// device code, status) with theme colours and enlarges the client area to 560x566. Adding
        /// a control to a panel's Controls removes it from the form's, so the coordinates below are
        /// relative to each panel, not to the form.
        /// </summary>
        private void ApplyModernLayout(Label title, Label guide, Label supportContactLabel)
        {
            Color pageBack = _darkTheme ? Color.FromArgb(10, 15, 23) : Color.FromArgb(244, 247, 252);
            Color panelBack = _darkTheme ? Color.FromArgb(16, 23, 34) : Color.White;
            Color inputBack = _darkTheme ? Color.FromArgb(15, 22, 33) : Color.White;
            Color border = _darkTheme ? Color.FromArgb(40, 52, 72) : Color.FromArgb(210, 219, 232);
            Color primaryText = _darkTheme ? Color.FromArgb(238, 243, 250) : Color.FromArgb(34, 43, 57);
            Color secondaryText = _darkTheme ? Color.FromArgb(142, 155, 176) : Color.FromArgb(90, 98, 112);
            // The accent is the same in both themes; StyleModernButton compares against this exact
            // ARGB value to drop the button border.
            Color accent = Color.FromArgb(59, 112, 255);

            ClientSize = new Size(560, 566);
            BackColor = pageBack;

            title.Location = new Point(24, 20);
            title.Size = new Size(512, 38);
            title.Font = new Font("Malgun Gothic", 18F, FontStyle.Bold);
            title.ForeColor = primaryText;

            guide.Location = new Point(26, 62);
            guide.Size = new Size(510, 42);
            guide.ForeColor = secondaryText;

            RoundedPanel loginPanel = new RoundedPanel
            {
                Location = new Point(20, 116),
                Size = new Size(520, 188),
                BackColor = panelBack,
                BorderColor = border,
                BorderThickness = 1,
                CornerRadius = 12
            };

            // Labels are matched by their exact text. If that text changes, the lookup returns
            // null and the label stays on the form at its constructor position instead of moving
            // into the panel.
            Label emailLabel = Controls.OfType<Label>().FirstOrDefault(delegate(Label label)
            {
                return label.Text == "이메일";
            });
            Label passwordLabel = Controls.OfType<Label>().FirstOrDefault(delegate(Label label)
            {
                return label.Text == "비밀번호";
            });

            if (emailLabel != null)
            {
                emailLabel.Location = new Point(20, 22);
                emailLabel.Size = new Size(105, 30);
                emailLabel.ForeColor = primaryText;
                emailLabel.BackColor = Color.Transparent;
                loginPanel.Controls.Add(emailLabel);
            }

            if (passwordLabel != null)
            {
                passwordLabel.Location = new Point(20, 72);
                passwordLabel.Size = new Size(105, 30);
                passwordLabel.ForeColor = primaryText;
                passwordLabel.BackColor = Color.Transparent;
                loginPanel.Controls.Add(passwordLabel);
            }

            _emailBox.Location = new Point(130, 22);
            _emailBox.Size = new Size(366, 30);
            _passwordBox.Location = new Point(130, 72);
            _passwordBox.Size = new Size(366, 30);
            // Both text boxes get the same colours and a flat single border, then join the
            // credentials panel.
            foreach (TextBox box in new TextBox[] { _emailBox, _passwordBox })
            {
                box.BackColor = inputBack;
                box.ForeColor = primaryText;
                box.BorderStyle = BorderStyle.FixedSingle;
                loginPanel.Controls.Add(box);
            }

            _rememberBox.Location = new Point(130, 124);
            _rememberBox.Size = new Size(200, 30);
            _rememberBox.ForeColor = primaryText;
            _rememberBox.BackColor = Color.Transparent;
            loginPanel.Controls.Add(_rememberBox);
            Controls.Add(loginPanel);

            RoundedPanel accountPanel = new RoundedPanel
            {
                Location = new Point(20, 316),
                Size = new Size(520, 88),
                BackColor = panelBack,
                BorderColor = border,
                BorderThickness = 1,
                CornerRadius = 12
            };
            supportContactLabel.Location = new Point(16, 10);
            supportContactLabel.Size = new Size(488, 32);
            supportContactLabel.BackColor = Color.Transparent;
            supportContactLabel.BorderStyle = BorderStyle.None;
            supportContactLabel.ForeColor = _darkTheme ? Color.FromArgb(126, 164, 255) : Color.FromArgb(49, 104, 205);

            _deviceCodeLabel.Location = new Point(18, 48);
            _deviceCodeLabel.Size = new Size(484, 26);
            _deviceCodeLabel.ForeColor = secondaryText;
            _deviceCodeLabel.TextAlign = ContentAlignment.MiddleCenter;
            accountPanel.Controls.Add(supportContactLabel);
            accountPanel.Controls.Add(_deviceCodeLabel);
            Controls.Add(accountPanel);

            RoundedPanel statusPanel = new RoundedPanel
            {
                Location = new Point(20, 416),
                Size = new Size(520, 58),
                BackColor = panelBack,
                BorderColor = border,
                BorderThickness = 1,
                CornerRadius = 12
            };
            _statusLabel.Location = new Point(16, 7);
            _statusLabel.Size = new Size(488, 44);
            _statusLabel.BackColor = Color.Transparent;
            // Repeats the configured check so an unconfigured setup keeps a red notice after the
            // theme colours are applied.
            _statusLabel.ForeColor = ProductAuthSettings.IsConfigured ? secondaryText : Color.FromArgb(235, 86, 86);
            statusPanel.Controls.Add(_statusLabel);
            Controls.Add(statusPanel);

            // Example: the purchase fill (38,151,112) and the login accent (59,112,255) get border
            // size 0 in StyleModernButton, while the cancel fill matches neither and gets a
            // 1-pixel border in the border colour.
            StyleModernButton(_purchaseButton, new Point(20, 492), new Size(232, 46), Color.FromArgb(38, 151, 112), Color.White, border);
            StyleModernButton(_loginButton, new Point(262, 492), new Size(132, 46), accent, Color.White, border);
            StyleModernButton(_cancelButton, new Point(404, 492), new Size(136, 46), _darkTheme ? Color.FromArgb(32, 42, 58) : Color.FromArgb(232, 237, 245), primaryText, border);

            // The title and guide were added to the form before the panels; bringing them to the
            // front keeps them above the panels in the z-order.
            title.BringToFront();
            guide.BringToFront();
        }

        /// <summary>
        /// Applies position, colours and a bold font, then clips the button to a rounded rectangle
        /// of radius 8 through its Region. The border is hidden only when the background equals one
        /// of the two filled colours this dialog uses.
        /// </summary>
        private static void StyleModernButton(Button button, Point location, Size size, Color background, Color foreground, Color border)
        {
            button.Location = location;
            button.Size = size;
            button.BackColor = background;
            button.ForeColor = foreground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = (background.ToArgb() == Color.FromArgb(59, 112, 255).ToArgb() || background.ToArgb() == Color.FromArgb(38, 151, 112).ToArgb()) ? 0 : 1;
            button.Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold);
            // Recomputed on every Resize so the clip region follows the new client size; the guard
            // skips disposed buttons and zero-sized client areas, where no path can be built.
            Action updateShape = delegate
            {
                if (button.IsDisposed || button.ClientSize.Width <= 0 || button.ClientSize.Height <= 0)
                {
                    return;
                }

                using (System.Drawing.Drawing2D.GraphicsPath path = RoundedControlGeometry.CreatePath(
                    new Rectangle(0, 0, button.ClientSize.Width, button.ClientSize.Height), 8))
                {
                    // The new region is assigned before the previous one is disposed, so the
                    // button never holds a disposed Region; the using block disposes the path
                    // itself.
                    Region oldRegion = button.Region;
                    button.Region = new Region(path);
                    if (oldRegion != null)
                    {
                        oldRegion.Dispose();
                    }
                }
            };
            button.Resize += delegate { updateShape(); };
            // Called once directly, because the size was set before the Resize handler was
            // attached and no Resize event will report it.
            updateShape();
        }

        /// <summary>
        /// Opens the purchase dialog prefilled with the current email. On OK it copies the
        /// purchased credentials into the boxes and runs the normal LoginAsync chain with them.
        /// </summary>
        private async Task PurchaseAsync()
        {
            if (_working)
            {
                return;
            }

            using (ProductPurchaseDialog dialog = new ProductPurchaseDialog(_emailBox.Text))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                _emailBox.Text = dialog.PurchasedEmail;
                _passwordBox.Text = dialog.PurchasedPassword;
                // LoginAsync clears the password box in its finally block, so the copied password
                // does not stay in the form after this call.
                await LoginAsync();
                // Runs after LoginAsync finishes, whether it logged in or left an error in the
                // status line.
                dialog.PurchasedPassword = "";
            }
        }

        /// <summary>
        /// Loads the remembered session and, if one exists, refreshes it through the client with a
        /// 20-second timeout, then runs the same post-sign-in chain as LoginAsync. It saves the
        /// restored session regardless of the remember check box. Failures leave the dialog open
        /// with an error status so the user can sign in manually.
        /// </summary>
        private async Task RestoreSavedSessionAsync()
        {
            RememberedProductSession remembered = null;
            try
            {
                remembered = ProductSessionStore.Load();
            }
            catch
            {
                // A stored session that cannot be loaded is deleted so the next start does not
                // fail on it again; a failing delete is ignored and remembered stays null.
                try
                {
                    ProductSessionStore.Delete();
                }
                catch
                {
                }
            }

            // With no saved session, focus goes straight to the email box and the status text is
            // left unchanged.
            if (remembered == null)
            {
                _emailBox.Focus();
                return;
            }

            // Prefilling the email means that after a failed restore, only the password still has
            // to be typed.
            _emailBox.Text = remembered.Email ?? "";
            SetWorking(true, "저장된 로그인 상태를 확인하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    ProductAuthSession session = await _client.RestoreAsync(remembered, timeout.Token);
                    // No password is held for a restored session, so the change dialog gets an
                    // empty current password.
                    session = await EnsureInitialPasswordChangedAsync(session, "");
                    if (session == null)
                    {
                        // Null means the user cancelled the required password change. The status
                        // set there stays because SetWorking(false, null) in finally does not
                        // overwrite it.
                        return;
                    }
                    await CheckForProductUpdateAsync(session);
                    await PrepareCloudSettingsAsync(session);
                    ProductSessionStore.Save(session);
                    CompleteLogin(session);
                }
            }
            catch (ProductAuthException ex)
            {
                // Only errors flagged with ClearStoredSession remove the stored session; any other
                // auth error keeps it for a later retry.
                if (ex.ClearStoredSession)
                {
                    try { ProductSessionStore.Delete(); } catch { }
                }

                SetStatus(ex.Message, true);
            }
            catch (OperationCanceledException)
            {
                SetStatus("로그인 서버 응답이 늦습니다. [로그인]을 눌러 다시 시도해 주세요.", true);
            }
            catch
            {
                SetStatus("저장된 로그인 상태를 확인하지 못했습니다. 다시 로그인해 주세요.", true);
            }
            finally
            {
                // Reached only with a non-null remembered, since the null case returns before the
                // try; blanks the refresh token held in that object.
                remembered.RefreshToken = "";
                SetWorking(false, null);
            }
        }

        private async Task LoginAsync()
        {
            if (_working)
            {
                return;
            }

            string email = _emailBox.Text.Trim();
            string password = _passwordBox.Text;
            // An email of only spaces trims to length 0 and is rejected here without any server
            // call.
            if (email.Length == 0 || password.Length == 0)
            {
                SetStatus("이메일과 비밀번호를 모두 입력해 주세요.", true);
                return;
            }

            SetWorking(true, "계정과 이용권을 확인하고 있습니다.");
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    ProductAuthSession session = await _client.SignInAsync(email, password, timeout.Token);
                    session = await EnsureInitialPasswordChangedAsync(session, password);
                    if (session == null)
                    {
                        return;
                    }
                    await CheckForProductUpdateAsync(session);
                    await PrepareCloudSettingsAsync(session);
                    // Unchecking the box also deletes a session saved by an earlier run, so the
                    // next start will not restore it.
                    if (_rememberBox.Checked)
                    {
                        ProductSessionStore.Save(session);
                    }
                    else
                    {
                        ProductSessionStore.Delete();
                    }

                    CompleteLogin(session);
                }
            }
            catch (ProductAuthException ex)
            {
                // Unlike the restore path, an auth error here never touches the stored session.
                SetStatus(ex.Message, true);
            }
            catch (OperationCanceledException)
            {
                SetStatus("로그인 서버 응답 시간이 초과되었습니다. 잠시 후 다시 시도해 주세요.", true);
            }
            catch (Exception ex)
            {
                SetStatus("로그인을 완료하지 못했습니다: " + ex.Message, true);
            }
            finally
            {
                // The password box is emptied after every attempt, success or failure, so a retry
                // needs the password typed again.
                _passwordBox.Clear();
                SetWorking(false, null);
            }
        }

        /// <summary>
        /// Asks the server for release info with a 12-second timeout and records the outcome as
        /// text on session.UpdateCheckMessage. Every exception is caught here, so a failed check
        /// never stops the login.
        /// </summary>
        private async Task CheckForProductUpdateAsync(ProductAuthSession session)
        {
            if (session == null)
            {
                return;
            }

            SetStatus("최신 프로그램 버전을 확인하고 있습니다.", false);
            try
            {
                ProductReleaseInfo release;
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    release = await _client.GetProductReleaseAsync(session, timeout.Token);
                }

                // A null release means nothing is published yet; the login still continues.
                if (release == null)
                {
                    session.UpdateCheckMessage = "업데이트 확인: 배포 버전 정보가 아직 등록되지 않았습니다.";
                    return;
                }

                // Even when the server reports no update, the versions are compared to tell a
                // newer local build apart from an up-to-date one. Example: running 2.1.0 against a
                // published 2.0.5 gives a positive Compare result and the newer-than-server
                // message; an unparsable LatestVersion falls through to the up-to-date message.
                if (!release.IsUpdateAvailable)
                {
                    Version serverVersion;
                    if (ProductApplicationVersion.TryParse(release.LatestVersion, out serverVersion) &&
                        ProductApplicationVersion.Compare(ProductApplicationVersion.Current, serverVersion) > 0)
                    {
                        session.UpdateCheckMessage =
                            "업데이트 확인: 현재 v" + ProductApplicationVersion.CurrentText +
                            "는 서버 배포 버전 v" + release.LatestVersion + "보다 새 버전입니다.";
                        return;
                    }

                    session.UpdateCheckMessage = "업데이트 확인: 현재 v" + ProductApplicationVersion.CurrentText + "가 최신 버전입니다.";
                    return;
                }

                // Recorded before the prompt opens, so the version counts as announced even if the
                // prompt fails or is dismissed.
                session.LastNotifiedUpdateVersion = release.LatestVersion;
                // The prompt reports progress through SetStatus and returns the text that becomes
                // the update message.
                session.UpdateCheckMessage = await ProductUpdatePrompt.ShowAsync(
                    this,
                    release,
                    delegate(string message, bool isError) { SetStatus(message, isError); },
                    null);
            }
            catch (OperationCanceledException)
            {
                session.UpdateCheckMessage = "업데이트 확인: 서버 응답이 지연되어 이번 실행에서는 건너뜁니다.";
            }
            catch (ProductAuthException ex)
            {
                session.UpdateCheckMessage = "업데이트 확인: " + ex.Message;
            }
            catch (Exception ex)
            {
                session.UpdateCheckMessage = "업데이트 확인을 완료하지 못했습니다: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the session unchanged unless its license demands a password change. Otherwise it
        /// shows the change dialog and returns the session from CompleteInitialPasswordChangeAsync
        /// (30-second timeout), or null when the user cancels.
        /// </summary>
        private async Task<ProductAuthSession> EnsureInitialPasswordChangedAsync(ProductAuthSession session, string currentPassword)
        {
            if (session == null || session.License == null || !session.License.PasswordChangeRequired)
            {
                return session;
            }

            string newPassword = "";
            // The wait cursor is turned off while the modal dialog waits for input; finally sets
            // it back to match _working.
            UseWaitCursor = false;
            try
            {
                using (ProductInitialPasswordChangeDialog dialog = new ProductInitialPasswordChangeDialog(session.Email, currentPassword))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        SetStatus("최초 로그인에서는 새 비밀번호 설정을 완료해야 프로그램을 사용할 수 있습니다.", true);
                        return null;
                    }

                    // Taken from the dialog only after OK, so on cancel newPassword stays empty
                    // and the finally block skips its overwrite.
                    newPassword = dialog.TakeNewPassword();
                    SetStatus("새 비밀번호를 저장하고 최초 로그인 설정을 완료하고 있습니다.", false);
                    using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    {
                        return await _client.CompleteInitialPasswordChangeAsync(session, newPassword, timeout.Token);
                    }
                }
            }
            finally
            {
                if (!string.IsNullOrEmpty(newPassword))
                {
                    newPassword = new string('\0', newPassword.Length);
                }

                UseWaitCursor = _working;
            }
        }

        /// <summary>
        /// Scopes local account storage to session.UserId before syncing, then stores the sync
        /// result in session.CloudSettingsBootstrap. A timeout after 60 seconds or any other error
        /// becomes a Failed bootstrap result with a message, so login continues on local settings.
        /// </summary>
        private async Task PrepareCloudSettingsAsync(ProductAuthSession session)
        {
            // Runs outside the try, so an error here reaches the caller's catch and does stop the
            // login.
            ProductAccountStorageScope.Initialize(session.UserId);
            SetStatus("로그인 계정의 설정과 등록 사진을 동기화하고 있습니다.", false);
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    FirebaseProductCloudSettingsClient cloudClient = new FirebaseProductCloudSettingsClient();
                    session.CloudSettingsBootstrap = await cloudClient.SynchronizeOnLoginAsync(session, timeout.Token);
                }
            }
            catch (OperationCanceledException)
            {
                session.CloudSettingsBootstrap = ProductCloudSettingsBootstrapResult.Failed(
                    "클라우드 설정 응답이 지연되어 로컬 설정으로 시작합니다. 실행 중 자동으로 다시 시도합니다.");
            }
            catch (Exception ex)
            {
                session.CloudSettingsBootstrap = ProductCloudSettingsBootstrapResult.Failed(
                    "클라우드 설정을 불러오지 못해 로컬 설정으로 시작합니다: " + ex.Message);
            }
        }

        /// <summary>
        /// Session is assigned before DialogResult, so a caller reacting to the OK result already
        /// sees it; setting DialogResult on a modal form also ends ShowDialog.
        /// </summary>
        private void CompleteLogin(ProductAuthSession session)
        {
            Session = session;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Disables every input and button while a flow runs and switches the wait cursor; login
        /// and purchase stay disabled afterwards when auth is not configured. A null or blank
        /// message leaves the current status text, which is how the finally blocks keep the last
        /// error visible.
        /// </summary>
        private void SetWorking(bool working, string message)
        {
            _working = working;
            _emailBox.Enabled = !working;
            _passwordBox.Enabled = !working;
            _rememberBox.Enabled = !working;
            _loginButton.Enabled = !working && ProductAuthSettings.IsConfigured;
            _purchaseButton.Enabled = !working && ProductAuthSettings.IsConfigured;
            _cancelButton.Enabled = !working;
            UseWaitCursor = working;
            if (!string.IsNullOrWhiteSpace(message))
            {
                SetStatus(message, false);
            }
        }

        private void SetStatus(string message, bool isError)
        {
            // A null message becomes an empty label. Error text is red and normal text uses the
            // accent blue, each with a lighter shade for the dark theme.
            _statusLabel.Text = message ?? "";
            _statusLabel.ForeColor = isError
                ? (_darkTheme ? Color.FromArgb(255, 107, 107) : Color.FromArgb(190, 54, 54))
                : (_darkTheme ? Color.FromArgb(126, 164, 255) : Color.FromArgb(49, 104, 205));
        }
    }
}
