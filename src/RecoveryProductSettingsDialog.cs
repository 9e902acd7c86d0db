/*
 * Builds and runs a WinForms dialog for one account's relisting settings: registration photo,
 * product title, seller character name, product body text, marketplace game and trade category,
 * default sale terms, per-server hourly targets, VPN choice and purchase-application alerts. Every
 * control is placed at hard-coded coordinates. At the end of the constructor, two offset passes
 * push the lower blocks down so the product-content and sale-terms blocks fit. Callers read the
 * outcome after closing, through internal properties and through RequestedAction, which the action
 * buttons set before closing; most properties pass control contents through the matching store's
 * normalizer. CompleteWithAction checks and normalizes inputs before save and the listing actions
 * report OK. PrepareForEmbedding rehosts the controls in a scrolling card with a width-dependent
 * two-column layout, and the game list is refreshed in the background once the dialog is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Filled from the constructor's current values and read through its properties after it
    /// closes; RequestedAction tells the caller which follow-up, if any, was picked alongside the
    /// saved values.
    /// </summary>
    internal sealed class RecoveryProductSettingsDialog : Form
    {
        /// <summary>
        /// Vertical shift added in the second layout pass to every control at Top 346 or lower,
        /// except the product-content label, box and note, which occupy 352 to 524 and would
        /// otherwise overlap the rows placed at 346 to 490. For example the hourly-target label
        /// moves from 352 to 536.
        /// </summary>
        private const int ProductContentLayoutOffset = 184;
        /// <summary>
        /// Shift added in the first layout pass to controls at Top 490 or lower, except the four
        /// sale-terms controls in moveOnlyControls; it opens room for the goods-type row,
        /// sale-terms panel and note that start at 490. The VPN checkbox, for instance, goes from
        /// 490 to 680 here and to 864 after the second pass.
        /// </summary>
        private const int RegistrationTermsLayoutOffset = 190;
        /// <summary>
        /// In the embedded two-column layout, controls whose final Top is below this value stay in
        /// the left column and the rest move to the right. With both offsets applied, everything
        /// from the hourly-target row (536) downward lands on the right.
        /// </summary>
        private const int ProductContentRightColumnStartTop = 530;
        /// <summary>
        /// Subtracted from the Top of right-column controls so that column starts near the top of
        /// the card: the hourly-target label at 536 becomes 78, close to the photo block at 72 on
        /// the left.
        /// </summary>
        private const int ProductContentRightColumnVerticalOffset = 458;
        /// <summary>
        /// Scroll height for the standalone dialog and for the narrow embedded layout; after both
        /// offsets the bottom button row ends at 1192, leaving 42 pixels below it.
        /// </summary>
        private const int ProductContentScrollableHeight = 1234;
        private readonly TextBox _titleBox;
        private readonly TextBox _characterBox;
        private readonly TextBox _productContentBox;
        private readonly TextBox _imageBox;
        private readonly ComboBox _marketplaceGameBox;
        private readonly ComboBox _marketplaceTradeCategoryBox;
        private readonly ComboBox _registrationGoodsTypeBox;
        private readonly TextBox _registrationQuantityBox;
        private readonly TextBox _registrationPriceBox;
        private readonly TextBox _registrationQuantityMinBox;
        private readonly TextBox _registrationQuantityMaxBox;
        private readonly TextBox _registrationDivisionUnitBox;
        private readonly TextBox _registrationDivisionPriceBox;
        /// <summary>
        /// Quantity and price label/box pairs, visible only for general sale;
        /// RefreshRegistrationSaleTermVisibility toggles them against the division set, and
        /// VerifyActionControlsForSelfTest expects four entries.
        /// </summary>
        private readonly Control[] _registrationGeneralSaleControls;
        /// <summary>
        /// Minimum and maximum quantity, division unit and unit price label/box pairs, visible only
        /// when the goods-type box has index 1; VerifyActionControlsForSelfTest expects eight
        /// entries.
        /// </summary>
        private readonly Control[] _registrationDivisionSaleControls;
        private readonly NumericUpDown _hourlyTargetBox;
        private readonly CheckBox _vpnEnabledBox;
        private readonly CheckBox _autoPremiumOneHourEnabledBox;
        private readonly NumericUpDown _autoPremiumHoursBox;
        private readonly CheckBox _autoPremiumPauseEnabledBox;
        private readonly DateTimePicker _autoPremiumPauseStartPicker;
        private readonly DateTimePicker _autoPremiumPauseEndPicker;
        private readonly ComboBox _vpnProviderBox;
        private readonly CheckBox _purchaseApplicationAlertEnabledBox;
        private readonly NumericUpDown _purchaseApplicationAlertVolumeBox;
        private readonly CheckBox _purchaseApplicationPopupEnabledBox;
        private readonly CheckBox _otherListingReviewEnabledBox;
        private readonly Button _openOtherListingReviewButton;
        private readonly Button _listingsPerServerButton;
        private readonly Button _replaceContentImageButton;
        private readonly Button _updateTitleCharacterButton;
        private readonly Button _updateAllProductDetailsButton;
        private readonly Button _settingsCancelButton;
        private readonly Button _deleteAccountButton;
        private int _listingsPerServer;
        /// <summary>
        /// Per-server hourly targets, normalized against the default at construction and replaced
        /// wholesale when the server-target sub-dialog returns OK; ServerHourlyTargets normalizes
        /// it again with the current default on every read.
        /// </summary>
        private Dictionary<string, int> _serverHourlyTargets;
        /// <summary>
        /// Server names handed to the per-server target dialog; a null argument becomes an empty
        /// list, so this is never null.
        /// </summary>
        private readonly List<string> _targetServers;
        /// <summary>
        /// Options behind the game combo box. The constructor fills it from the known games plus
        /// the current scope, and LoadMarketplaceGamesAsync later clears and refills this same list
        /// in place, which is why the field can stay readonly while its contents change.
        /// </summary>
        private readonly List<MarketplaceGameOption> _marketplaceGameOptions;
        /// <summary>
        /// Chosen photo path, where "" means no photo. The picker sets it only after
        /// AccountImageStore.ValidateImageFile accepts the file, and the no-photo button clears it.
        /// </summary>
        private string _imagePath;
        /// <summary>
        /// Normalized on every read, so callers never see the raw box text; CompleteWithAction uses
        /// the same normalizer to refuse empty titles and to flag titles it altered.
        /// </summary>
        internal string ProductTitle
        {
            get { return AccountTitleStore.NormalizeTitle(_titleBox.Text); }
        }

        internal string CharacterName
        {
            get { return AccountCharacterStore.NormalizeCharacterName(_characterBox.Text); }
        }

        /// <summary>
        /// Normalized on read; CompleteWithAction also writes this normalized form back into the
        /// box just before closing with OK.
        /// </summary>
        internal string ProductContent
        {
            get { return AccountProductContentStore.NormalizeContent(_productContentBox.Text); }
        }

        /// <summary>
        /// Returns "" rather than null, so callers and CompleteWithAction can test it with
        /// IsNullOrWhiteSpace or Length.
        /// </summary>
        internal string ImagePath
        {
            get { return _imagePath ?? ""; }
        }

        /// <summary>
        /// Builds the scope from the game box. It prefers the selected option object; when the user
        /// typed text instead, it falls back to the first option whose name matches the normalized
        /// text ignoring case, and leaves GameCode empty if none does. The trade category comes
        /// from the category combo's selected display string through
        /// MarketplaceTradeCategory.Normalize, and the whole scope is normalized once more.
        /// </summary>
        internal AccountMarketplaceScope MarketplaceScope
        {
            get
            {
                var gameName = AccountMarketplaceScopeStore.NormalizeGameName(_marketplaceGameBox.Text);
                var selectedGame = _marketplaceGameBox.SelectedItem as MarketplaceGameOption
                    ?? _marketplaceGameOptions.FirstOrDefault(option => string.Equals(
                        option.Name,
                        gameName,
                        StringComparison.OrdinalIgnoreCase));
                return AccountMarketplaceScopeStore.Normalize(new AccountMarketplaceScope
                {
                    GameName = gameName,
                    GameCode = selectedGame == null ? "" : selectedGame.Code,
                    TradeCategory = MarketplaceTradeCategory.Normalize(Convert.ToString(
                        _marketplaceTradeCategoryBox.SelectedItem))
                });
            }
        }

        /// <summary>
        /// Maps goods-type index 1 to "division" and any other index, including no selection, to
        /// "general". All six text boxes are passed raw whichever set is visible, and the store
        /// normalizer cleans them.
        /// </summary>
        internal AccountRegistrationSaleTerms RegistrationSaleTerms
        {
            get
            {
                return AccountRegistrationSaleTermsStore.Normalize(new AccountRegistrationSaleTerms
                {
                    GoodsType = _registrationGoodsTypeBox.SelectedIndex == 1 ? "division" : "general",
                    Quantity = _registrationQuantityBox.Text,
                    Price = _registrationPriceBox.Text,
                    QuantityMin = _registrationQuantityMinBox.Text,
                    QuantityMax = _registrationQuantityMaxBox.Text,
                    DivisionUnit = _registrationDivisionUnitBox.Text,
                    DivisionPrice = _registrationDivisionPriceBox.Text
                });
            }
        }

        /// <summary>
        /// Truncating cast of the numeric box value, which its Minimum and Maximum keep between 1
        /// and 150.
        /// </summary>
        internal int HourlyTargetPerServer
        {
            get { return (int)_hourlyTargetBox.Value; }
        }

        /// <summary>
        /// Normalized against the current default each time it is read, so a default changed after
        /// the sub-dialog closed is still applied to servers without their own value.
        /// </summary>
        internal Dictionary<string, int> ServerHourlyTargets
        {
            get
            {
                return AccountHourlyTargetStore.NormalizeServerTargets(
                    _serverHourlyTargets,
                    HourlyTargetPerServer);
            }
        }

        /// <summary>
        /// Read back through the store normalizer, so the raw field never reaches callers.
        /// </summary>
        internal int ListingsPerServer
        {
            get { return AccountListingsPerServerStore.NormalizeCount(_listingsPerServer); }
        }

        internal bool AutoPremiumOneHourEnabled
        {
            get { return _autoPremiumOneHourEnabledBox.Checked; }
        }

        /// <summary>
        /// The hours box already limits input to 1 to 24; NormalizeHours is applied on top of that
        /// range.
        /// </summary>
        internal int AutoPremiumHours
        {
            get { return AccountAutoPremiumSettingsStore.NormalizeHours(
                (int)_autoPremiumHoursBox.Value); }
        }

        internal bool AutoPremiumPauseEnabled
        {
            get { return _autoPremiumPauseEnabledBox.Checked; }
        }

        /// <summary>
        /// Converts the picker's time of day to minutes after midnight and ignores its date part;
        /// for example 13:30 gives 13 * 60 + 30 = 810.
        /// </summary>
        internal int AutoPremiumPauseStartMinute
        {
            get { return _autoPremiumPauseStartPicker.Value.Hour * 60
                    + _autoPremiumPauseStartPicker.Value.Minute; }
        }

        /// <summary>
        /// Same conversion for the end picker; for example 07:05 gives 7 * 60 + 5 = 425.
        /// </summary>
        internal int AutoPremiumPauseEndMinute
        {
            get { return _autoPremiumPauseEndPicker.Value.Hour * 60
                    + _autoPremiumPauseEndPicker.Value.Minute; }
        }

        internal bool VpnEnabled
        {
            get { return _vpnEnabledBox.Checked; }
        }

        /// <summary>
        /// Passes the selected display string, either the Proton or the NordVPN entry, through
        /// VpnProviderSettings.Normalize.
        /// </summary>
        internal string VpnProvider
        {
            get { return VpnProviderSettings.Normalize(
                Convert.ToString(_vpnProviderBox.SelectedItem)); }
        }

        internal bool PurchaseApplicationAlertEnabled
        {
            get { return _purchaseApplicationAlertEnabledBox.Checked; }
        }

        /// <summary>
        /// The box allows 0 to 100; the store normalizer is applied on top of that range.
        /// </summary>
        internal int PurchaseApplicationAlertVolume
        {
            get { return AccountPurchaseApplicationAlertSettingsStore.NormalizeVolume(
                (int)_purchaseApplicationAlertVolumeBox.Value); }
        }

        internal bool PurchaseApplicationPopupEnabled
        {
            get { return _purchaseApplicationPopupEnabledBox.Checked; }
        }

        internal bool OtherListingReviewEnabled
        {
            get { return _otherListingReviewEnabledBox.Checked; }
        }

        /// <summary>
        /// Follow-up the caller should run after the dialog closes. Save and cancel leave it at
        /// None; the listing, login, review and delete buttons each set their own value before
        /// closing with OK.
        /// </summary>
        internal RecoverySettingsAction RequestedAction { get; private set; }

        /// <summary>
        /// Builds every control from the current values. actionsEnabled gates settings that cannot
        /// change while a job runs (hourly targets, game, category and sale terms, VPN,
        /// auto-premium, account deletion); loggedInActionsEnabled gates the existing-listing
        /// buttons; the two otherListingReview flags gate the premium-review checkbox and button.
        /// Several neighbouring parameters share a type (ints, bools), so callers must keep this
        /// exact order.
        /// </summary>
        internal RecoveryProductSettingsDialog(
            int accountIndex,
            string currentTitle,
            string currentCharacterName,
            string currentProductContent,
            string currentImagePath,
            AccountMarketplaceScope currentMarketplaceScope,
            AccountRegistrationSaleTerms currentRegistrationSaleTerms,
            List<MarketplaceGameOption> knownMarketplaceGames,
            int currentHourlyTarget,
            Dictionary<string, int> currentServerHourlyTargets,
            int currentListingsPerServer,
            bool currentAutoPremiumOneHourEnabled,
            int currentAutoPremiumHours,
            bool currentAutoPremiumPauseEnabled,
            int currentAutoPremiumPauseStartMinute,
            int currentAutoPremiumPauseEndMinute,
            bool currentVpnEnabled,
            string currentVpnProvider,
            bool currentPurchaseApplicationAlertEnabled,
            int currentPurchaseApplicationAlertVolume,
            bool currentPurchaseApplicationPopupEnabled,
            bool currentOtherListingReviewEnabled,
            List<string> targetServers,
            bool actionsEnabled,
            bool loggedInActionsEnabled,
            bool otherListingReviewSettingsEnabled,
            bool otherListingReviewOpenEnabled)
        {
            // Window title uses the 1-based account number, so accountIndex 0 is shown as account
            // 1.
            Text = "계정 " + (accountIndex + 1).ToString() + " 설정";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(600, 860);
            AutoScroll = true;
            Font = new Font("Malgun Gothic", 10F);
            BackColor = Color.White;
            // Null becomes "" so the photo checks below and ImagePath can treat an empty string as
            // no photo.
            _imagePath = currentImagePath ?? "";
            _listingsPerServer = 1;
            // Normalizes the incoming targets against the default once, so the sub-dialog and
            // ServerHourlyTargets start from a cleaned dictionary.
            _serverHourlyTargets = AccountHourlyTargetStore.NormalizeServerTargets(
                currentServerHourlyTargets,
                currentHourlyTarget);
            _targetServers = targetServers ?? new List<string>();
            // Scope and sale terms are normalized before they seed any control, so the boxes start
            // with cleaned values.
            var normalizedMarketplaceScope = AccountMarketplaceScopeStore.Normalize(currentMarketplaceScope);
            var registrationSaleTerms = AccountRegistrationSaleTermsStore.Normalize(currentRegistrationSaleTerms);
            // Merges the known games with an option built from the account's current game, so the
            // current game appears in the list even when the known list lacks it;
            // MergeMarketplaceGames drops the extra entry only if its normalized name is empty.
            _marketplaceGameOptions = MergeMarketplaceGames(
                knownMarketplaceGames,
                new[]
                {
                    new MarketplaceGameOption
                    {
                        Code = normalizedMarketplaceScope.GameCode,
                        Name = normalizedMarketplaceScope.GameName
                    }
                });

            var note = new Label
            {
                AutoSize = false,
                Location = new Point(20, 16),
                Size = new Size(560, 44),
                Text = "삭제되거나 사라진 상품을 새로 등록할 때 사용할 계정별 정보를 설정합니다.\r\n제목은 기존 글 보정에도, 상품 내용은 신규 등록 본문에도 사용됩니다.",
                ForeColor = Color.FromArgb(70, 78, 92)
            };
            Controls.Add(note);

            var imageLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 72),
                Text = "등록 사진 (선택 사항, 5MB 미만)",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(imageLabel);

            // Read-only; shows only the file name of the chosen photo, or the no-photo placeholder
            // while the path is blank.
            _imageBox = new TextBox
            {
                Location = new Point(20, 96),
                Size = new Size(342, 30),
                ReadOnly = true,
                Text = string.IsNullOrWhiteSpace(_imagePath)
                    ? "사진 없음"
                    : Path.GetFileName(_imagePath)
            };
            Controls.Add(_imageBox);

            var selectButton = new RoundedActionButton
            {
                Text = "사진 선택",
                Size = new Size(104, 32),
                Location = new Point(372, 95),
                BackColor = Color.FromArgb(236, 241, 248),
                ForeColor = Color.FromArgb(35, 44, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = Padding.Empty
            };
            selectButton.FlatAppearance.BorderSize = 1;
            selectButton.FlatAppearance.BorderColor = Color.FromArgb(210, 219, 232);
            // Opens a single-file picker limited to PNG and JPEG. The chosen file must pass
            // AccountImageStore.ValidateImageFile before it replaces the current path, so a
            // rejected file leaves the previous photo in place and only shows the validation
            // message.
            selectButton.Click += delegate
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = "계정 " + (accountIndex + 1).ToString()
                        + " 삭제 상품 등록 사진 선택";
                    dialog.Filter = "이미지 파일 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                    dialog.Multiselect = false;
                    dialog.CheckFileExists = true;
                    dialog.RestoreDirectory = true;

                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        try
                        {
                            AccountImageStore.ValidateImageFile(dialog.FileName);
                            _imagePath = dialog.FileName;
                            _imageBox.Text = Path.GetFileName(_imagePath);
                            // Moves the caret to the start so the beginning of a long file name is
                            // visible in the read-only box.
                            _imageBox.SelectionStart = 0;
                        }
                        catch (Exception exception)
                        {
                            MessageBox.Show(
                                this,
                                exception.Message,
                                "사진 확인",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                    }
                }
            };
            Controls.Add(selectButton);

            var clearButton = new RoundedActionButton
            {
                Text = "사진 없음",
                Size = new Size(96, 32),
                Location = new Point(484, 95),
                BackColor = Color.FromArgb(236, 241, 248),
                ForeColor = Color.FromArgb(35, 44, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = Padding.Empty
            };
            clearButton.FlatAppearance.BorderSize = 1;
            clearButton.FlatAppearance.BorderColor = Color.FromArgb(210, 219, 232);
            // Clearing sets the path to "", which CompleteWithAction treats as no photo; the two
            // photo-replacing actions then refuse to run until a new photo is picked.
            clearButton.Click += delegate
            {
                _imagePath = "";
                _imageBox.Text = "사진 없음";
                _imageBox.SelectionStart = 0;
            };
            Controls.Add(clearButton);

            var titleLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 145),
                Text = "상품 제목",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(titleLabel);

            // MaxLength 100 limits typing only; NormalizeTitle still runs in ProductTitle and in
            // CompleteWithAction.
            _titleBox = new TextBox
            {
                Location = new Point(20, 169),
                Size = new Size(560, 30),
                MaxLength = 100,
                Text = currentTitle ?? ""
            };
            Controls.Add(_titleBox);

            // Red hint listing the allowed title characters; CompleteWithAction repeats the same
            // list in its warning when normalization has changed the title.
            var allowedTitles = new Label
            {
                AutoSize = false,
                Location = new Point(20, 204),
                Size = new Size(560, 24),
                Text = "허용 문자: 한글, 영문, 숫자, 공백, . , + ~ % /",
                ForeColor = Color.FromArgb(210, 35, 45),
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold)
            };
            Controls.Add(allowedTitles);

            var characterLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 244),
                Text = "판매자 캐릭터명",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(characterLabel);

            _characterBox = new TextBox
            {
                Location = new Point(20, 268),
                Size = new Size(560, 30),
                MaxLength = 50,
                Text = currentCharacterName ?? ""
            };
            Controls.Add(_characterBox);

            var characterNote = new Label
            {
                AutoSize = false,
                Location = new Point(20, 306),
                Size = new Size(560, 40),
                Text = "이 계정의 기준 상품정보로 새 상품을 등록할 때 여기에 입력한 캐릭터명으로 적용됩니다.",
                ForeColor = Color.FromArgb(60, 96, 145)
            };
            Controls.Add(characterNote);

            var contentLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 352),
                Text = "상품 내용",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(contentLabel);

            // Multiline body box accepting up to 5000 typed characters. Its initial text goes
            // through the same normalizer ProductContent uses, so reopening shows the stored form.
            _productContentBox = new TextBox
            {
                Location = new Point(20, 376),
                Size = new Size(560, 106),
                Multiline = true,
                AcceptsReturn = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                MaxLength = 5000,
                Text = AccountProductContentStore.NormalizeContent(currentProductContent)
            };
            Controls.Add(_productContentBox);

            var contentNote = new Label
            {
                AutoSize = false,
                Location = new Point(20, 486),
                Size = new Size(560, 38),
                Text = "입력하면 신규 상품등록 본문으로 사용합니다. 사진은 맨 위, 이 내용은 사진 아래에 들어갑니다. 비워 두면 기준 글의 본문을 유지합니다.",
                ForeColor = Color.FromArgb(60, 96, 145)
            };
            Controls.Add(contentNote);

            // Placed at 352, the same row as the content label; the second layout pass moves it to
            // 536, which in the embedded layout puts it at the top of the right column.
            var hourlyTargetLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 352),
                Text = "서버당 기본 시간 처리 횟수",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(hourlyTargetLabel);

            // Disabled while a job runs (actionsEnabled false), like the default numeric box
            // beside it.
            var serverTargetsButton = new RoundedActionButton
            {
                Text = "서버별 횟수 설정",
                Size = new Size(174, 32),
                Location = new Point(276, 346),
                BackColor = Color.FromArgb(236, 241, 248),
                ForeColor = Color.FromArgb(35, 44, 60),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = Padding.Empty,
                Enabled = actionsEnabled
            };
            serverTargetsButton.FlatAppearance.BorderSize = 1;
            serverTargetsButton.FlatAppearance.BorderColor = Color.FromArgb(210, 219, 232);
            // Opens the per-server editor with the current dictionary and the default currently in
            // the numeric box; the dictionary is replaced only on OK, so cancelling the sub-dialog
            // keeps edits made earlier in this dialog.
            serverTargetsButton.Click += delegate
            {
                using (var dialog = new ServerHourlyTargetDialog(
                    accountIndex,
                    _targetServers,
                    _serverHourlyTargets,
                    HourlyTargetPerServer))
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        _serverHourlyTargets = dialog.ServerHourlyTargets;
                }
            };
            Controls.Add(serverTargetsButton);

            // The stored value is clamped into 1 to 150 before assignment because NumericUpDown
            // throws when Value lies outside Minimum..Maximum; for example a stored 0 shows as 1
            // and 200 as 150.
            _hourlyTargetBox = new NumericUpDown
            {
                Location = new Point(460, 346),
                Size = new Size(120, 30),
                Minimum = 1,
                Maximum = 150,
                Value = Math.Max(1, Math.Min(150, currentHourlyTarget)),
                DecimalPlaces = 0,
                ThousandsSeparator = false,
                TextAlign = HorizontalAlignment.Center,
                ImeMode = ImeMode.Disable,
                Enabled = actionsEnabled
            };
            // Selects the whole number on focus so typing replaces it instead of appending.
            _hourlyTargetBox.Enter += delegate { _hourlyTargetBox.Select(0, _hourlyTargetBox.Text.Length); };
            // Blocks every printable character that is not a digit, such as '-' or '.', while
            // letting control keys like Backspace through.
            _hourlyTargetBox.KeyPress += delegate(object sender, KeyPressEventArgs e)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                    e.Handled = true;
            };
            Controls.Add(_hourlyTargetBox);

            // Text and colour depend on actionsEnabled: a blue explanation when editing is
            // allowed, an orange notice that counts are locked while running.
            var hourlyTargetNote = new Label
            {
                AutoSize = false,
                Location = new Point(20, 382),
                Size = new Size(560, 24),
                Text = actionsEnabled
                    ? "개별 설정이 없는 서버는 기본값을 사용하며, 모든 값이 실제 재등록 기준에 적용됩니다."
                    : "실행 중에는 처리 횟수를 변경할 수 없습니다. 작업을 중지한 뒤 변경해 주세요.",
                ForeColor = actionsEnabled
                    ? Color.FromArgb(60, 96, 145)
                    : Color.FromArgb(190, 112, 0)
            };
            Controls.Add(hourlyTargetNote);

            var listingCountLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 420),
                Text = "서버당 등록 글 수",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            _listingsPerServerButton = new Button
            {
                Size = new Size(260, 38),
                Location = new Point(320, 410),
                FlatStyle = FlatStyle.Flat,
                Enabled = actionsEnabled,
                Cursor = Cursors.Hand
            };
            _listingsPerServerButton.FlatAppearance.BorderSize = 0;
            _listingsPerServerButton.Click += delegate
            {
                _listingsPerServer = AccountListingsPerServerStore.ToggleCount(
                    ListingsPerServer);
                RefreshListingsPerServerButton();
            };
            RefreshListingsPerServerButton();
            var listingCountNote = new Label
            {
                AutoSize = false,
                Location = new Point(20, 452),
                Size = new Size(560, 32),
                Text = "2개 모드에서는 부족한 두 번째 글을 자동 등록합니다. 서버별 시간 처리 횟수는 두 글에 각각 적용됩니다. (예: 100회 설정 시 최대 200회)",
                ForeColor = Color.FromArgb(60, 96, 145),
                Font = new Font("Malgun Gothic", 8.7F, FontStyle.Regular)
            };

            // Game row placed at 412 under the hourly note; the second pass moves it to 596.
            var marketplaceLabel = new Label
            {
                AutoSize = false,
                Location = new Point(20, 412),
                Size = new Size(140, 30),
                Text = "아이템매니아 게임",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(marketplaceLabel);
            // Editable drop-down with suggest-append, so a game missing from the list can still be
            // typed; MarketplaceScope then reports that text with an empty GameCode unless a name
            // matches.
            _marketplaceGameBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems,
                Location = new Point(170, 412),
                Size = new Size(410, 30),
                Enabled = actionsEnabled,
                MaxDropDownItems = 18
            };
            // Items are MarketplaceGameOption objects, so the list shows whatever that type's
            // ToString returns, and SelectedItem gives back the option with its code.
            _marketplaceGameBox.Items.AddRange(_marketplaceGameOptions.Cast<object>().ToArray());
            // Picks the option matching both the stored code (exact, ordinal) and the name
            // (ignoring case); failing that, the first option with the same name. With no match
            // the normalized name is written as free text, so the stored game still shows.
            var selectedMarketplaceGame = _marketplaceGameOptions.FirstOrDefault(option =>
                    string.Equals(option.Code, normalizedMarketplaceScope.GameCode, StringComparison.Ordinal)
                    && string.Equals(
                        option.Name,
                        normalizedMarketplaceScope.GameName,
                        StringComparison.OrdinalIgnoreCase))
                ?? _marketplaceGameOptions.FirstOrDefault(option => string.Equals(
                    option.Name,
                    normalizedMarketplaceScope.GameName,
                    StringComparison.OrdinalIgnoreCase));
            if (selectedMarketplaceGame != null)
                _marketplaceGameBox.SelectedItem = selectedMarketplaceGame;
            else
                _marketplaceGameBox.Text = normalizedMarketplaceScope.GameName;
            Controls.Add(_marketplaceGameBox);

            var tradeCategoryLabel = new Label
            {
                AutoSize = false,
                Location = new Point(20, 450),
                Size = new Size(140, 30),
                Text = "물품 종류",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(tradeCategoryLabel);
            // Fixed list of three display strings; MarketplaceTradeCategory.DisplayName maps the
            // stored category to one of them here, and MarketplaceScope maps the selected string
            // back through MarketplaceTradeCategory.Normalize.
            _marketplaceTradeCategoryBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(170, 450),
                Size = new Size(410, 30),
                Enabled = actionsEnabled
            };
            _marketplaceTradeCategoryBox.Items.AddRange(new object[] { "게임머니", "아이템", "기타" });
            _marketplaceTradeCategoryBox.SelectedItem = MarketplaceTradeCategory.DisplayName(
                normalizedMarketplaceScope.TradeCategory);
            Controls.Add(_marketplaceTradeCategoryBox);

            var registrationGoodsTypeLabel = new Label
            {
                AutoSize = false,
                Location = new Point(20, 490),
                Size = new Size(140, 30),
                Text = "기본 거래 유형",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(registrationGoodsTypeLabel);
            // Index 0 is general sale and index 1 division sale, matching the mapping in
            // RegistrationSaleTerms and RefreshRegistrationSaleTermVisibility.
            _registrationGoodsTypeBox = new StableComboBox
            {
                Name = "AccountRegistrationGoodsTypeBox",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(170, 490),
                Size = new Size(410, 30),
                Enabled = actionsEnabled
            };
            _registrationGoodsTypeBox.Items.AddRange(new object[] { "일반 판매", "분할 판매" });
            Controls.Add(_registrationGoodsTypeBox);

            // Holds both sale-term sets stacked on the same spot: the general pair on the first
            // row, the division fields on two rows, with only one set visible at a time. It takes
            // the form's background colour.
            var registrationSaleTermsPanel = new Panel
            {
                Name = "AccountRegistrationSaleTermsPanel",
                Location = new Point(20, 526),
                Size = new Size(560, 102),
                BackColor = BackColor
            };

            var registrationQuantityLabel = new Label
            {
                AutoSize = true,
                Location = new Point(0, 0),
                Text = "판매수량"
            };
            // Sale-term boxes accept up to 40 characters with the IME switched off for numeric
            // entry; their values are checked and rewritten in
            // NormalizeAndValidateRegistrationSaleTerms.
            _registrationQuantityBox = new TextBox
            {
                Name = "AccountRegistrationQuantityBox",
                Location = new Point(0, 22),
                Size = new Size(270, 28),
                MaxLength = 40,
                ImeMode = ImeMode.Disable,
                Text = registrationSaleTerms.Quantity
            };
            var registrationPriceLabel = new Label
            {
                AutoSize = false,
                Location = new Point(290, 0),
                Size = new Size(270, 22),
                Text = "판매금액 (1천원 이상·10원 단위)"
            };
            _registrationPriceBox = new TextBox
            {
                Name = "AccountRegistrationPriceBox",
                Location = new Point(290, 22),
                Size = new Size(270, 28),
                MaxLength = 40,
                ImeMode = ImeMode.Disable,
                Text = registrationSaleTerms.Price
            };

            var registrationQuantityMinLabel = new Label
            {
                AutoSize = true,
                Location = new Point(0, 0),
                Text = "최소 판매수량"
            };
            _registrationQuantityMinBox = new TextBox
            {
                Name = "AccountRegistrationQuantityMinBox",
                Location = new Point(0, 22),
                Size = new Size(270, 28),
                MaxLength = 40,
                ImeMode = ImeMode.Disable,
                Text = registrationSaleTerms.QuantityMin
            };
            var registrationQuantityMaxLabel = new Label
            {
                AutoSize = true,
                Location = new Point(290, 0),
                Text = "최대 판매수량"
            };
            _registrationQuantityMaxBox = new TextBox
            {
                Name = "AccountRegistrationQuantityMaxBox",
                Location = new Point(290, 22),
                Size = new Size(270, 28),
                MaxLength = 40,
                ImeMode = ImeMode.Disable,
                Text = registrationSaleTerms.QuantityMax
            };
            var registrationDivisionUnitLabel = new Label
            {
                AutoSize = true,
                Location = new Point(0, 51),
                Text = "분할 단위"
            };
            _registrationDivisionUnitBox = new TextBox
            {
                Name = "AccountRegistrationDivisionUnitBox",
                Location = new Point(0, 73),
                Size = new Size(270, 27),
                MaxLength = 40,
                ImeMode = ImeMode.Disable,
                Text = registrationSaleTerms.DivisionUnit
            };
            var registrationDivisionPriceLabel = new Label
            {
                AutoSize = false,
                Location = new Point(290, 51),
                Size = new Size(270, 22),
                Text = "단위금액 (100원 이상·10원 단위)"
            };
            _registrationDivisionPriceBox = new TextBox
            {
                Name = "AccountRegistrationDivisionPriceBox",
                Location = new Point(290, 73),
                Size = new Size(270, 27),
                MaxLength = 40,
                ImeMode = ImeMode.Disable,
                Text = registrationSaleTerms.DivisionPrice
            };

            // The two arrays decide what RefreshRegistrationSaleTermVisibility shows and hides,
            // and VerifyActionControlsForSelfTest checks their lengths (4 and 8), so a new
            // sale-term field belongs in one of them.
            _registrationGeneralSaleControls = new Control[]
            {
                registrationQuantityLabel, _registrationQuantityBox,
                registrationPriceLabel, _registrationPriceBox
            };
            _registrationDivisionSaleControls = new Control[]
            {
                registrationQuantityMinLabel, _registrationQuantityMinBox,
                registrationQuantityMaxLabel, _registrationQuantityMaxBox,
                registrationDivisionUnitLabel, _registrationDivisionUnitBox,
                registrationDivisionPriceLabel, _registrationDivisionPriceBox
            };
            // Both sets are added to the panel; visibility, not membership, separates them.
            registrationSaleTermsPanel.Controls.AddRange(_registrationGeneralSaleControls);
            registrationSaleTermsPanel.Controls.AddRange(_registrationDivisionSaleControls);
            // Splits the panel into two equal columns with a 20-pixel gap and at least 100 pixels
            // each, changing only Left and Width. At the initial 560-pixel width this gives (560 -
            // 20) / 2 = 270 with the second column at 290, matching the coordinates above; if the
            // embedded layout widens the panel to 569, columns become 274 wide with the second at
            // 294.
            Action arrangeRegistrationSaleTermsPanel = delegate
            {
                const int gap = 20;
                int columnWidth = Math.Max(100, (registrationSaleTermsPanel.ClientSize.Width - gap) / 2);
                int secondColumnLeft = columnWidth + gap;
                registrationQuantityLabel.Width = columnWidth;
                _registrationQuantityBox.Width = columnWidth;
                registrationPriceLabel.Left = secondColumnLeft;
                registrationPriceLabel.Width = columnWidth;
                _registrationPriceBox.Left = secondColumnLeft;
                _registrationPriceBox.Width = columnWidth;

                registrationQuantityMinLabel.Width = columnWidth;
                _registrationQuantityMinBox.Width = columnWidth;
                registrationQuantityMaxLabel.Left = secondColumnLeft;
                registrationQuantityMaxLabel.Width = columnWidth;
                _registrationQuantityMaxBox.Left = secondColumnLeft;
                _registrationQuantityMaxBox.Width = columnWidth;
                registrationDivisionUnitLabel.Width = columnWidth;
                _registrationDivisionUnitBox.Width = columnWidth;
                registrationDivisionPriceLabel.Left = secondColumnLeft;
                registrationDivisionPriceLabel.Width = columnWidth;
                _registrationDivisionPriceBox.Left = secondColumnLeft;
                _registrationDivisionPriceBox.Width = columnWidth;
            };
            // Re-run on every resize so scaling of the panel's width in the embedded layout
            // carries into its fields; the direct call applies it once now.
            registrationSaleTermsPanel.Resize += delegate { arrangeRegistrationSaleTermsPanel(); };
            arrangeRegistrationSaleTermsPanel();
            Controls.Add(registrationSaleTermsPanel);

            // Sits under the sale-terms panel; it is in moveOnlyControls, so like the panel it
            // skips the first offset pass.
            var registrationSaleTermsNote = new Label
            {
                AutoSize = false,
                Location = new Point(20, 632),
                Size = new Size(560, 42),
                Text = "복구정보가 없는 서버의 신규 등록에 사용합니다. 아이템·기타의 일반 판매는 판매수량 없이 판매금액만 저장해도 됩니다. 비워 두면 해당 서버는 ‘등록정보 필요’로 대기합니다.",
                ForeColor = Color.FromArgb(60, 96, 145),
                Font = new Font("Malgun Gothic", 8.7F, FontStyle.Regular)
            };
            Controls.Add(registrationSaleTermsNote);

            // Subscribing before setting the index lets the initial selection drive which
            // sale-term set is visible. A stored "division", matched ignoring case, selects index
            // 1; any other stored type selects general.
            _registrationGoodsTypeBox.SelectedIndexChanged += delegate { RefreshRegistrationSaleTermVisibility(); };
            _registrationGoodsTypeBox.SelectedIndex = string.Equals(
                registrationSaleTerms.GoodsType,
                "division",
                StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            // Controls skipped by the first offset pass because they are the block that pass makes
            // room for; the second pass still moves them by 184, so the goods-type row goes 490 to
            // 674 and the panel 526 to 710.
            var moveOnlyControls = new HashSet<Control>(new Control[]
            {
                registrationGoodsTypeLabel,
                _registrationGoodsTypeBox,
                registrationSaleTermsPanel,
                registrationSaleTermsNote
            });

            // After both passes this sits at 864, below the sale-terms panel that ends at 812;
            // VerifyActionControlsForSelfTest checks that order.
            _vpnEnabledBox = new CheckBox
            {
                AutoSize = false,
                Location = new Point(20, 490),
                Size = new Size(560, 40),
                Text = "VPN 사용 (체크 후 아래 종류 선택)",
                Checked = currentVpnEnabled,
                Enabled = actionsEnabled,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_vpnEnabledBox);
            var vpnProviderLabel = new Label
            {
                AutoSize = false,
                Location = new Point(20, 532),
                Size = new Size(110, 30),
                Text = "VPN 종류",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(vpnProviderLabel);
            // Enabled only when actions are allowed and VPN is checked; the CheckedChanged handler
            // below keeps that rule when the checkbox is toggled.
            _vpnProviderBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(135, 532),
                Size = new Size(445, 30),
                Enabled = actionsEnabled && currentVpnEnabled
            };
            _vpnProviderBox.Items.Add("Proton VPN");
            _vpnProviderBox.Items.Add("NordVPN");
            // Selects the NordVPN entry only when VpnProviderSettings.IsNord accepts the stored
            // value; any other value selects the Proton entry.
            _vpnProviderBox.SelectedItem = VpnProviderSettings.IsNord(currentVpnProvider)
                ? "NordVPN" : "Proton VPN";
            _vpnEnabledBox.CheckedChanged += delegate
            {
                _vpnProviderBox.Enabled = actionsEnabled && _vpnEnabledBox.Checked;
            };
            Controls.Add(_vpnProviderBox);
            var vpnNote = new Label
            {
                AutoSize = false,
                Location = new Point(20, 566),
                Size = new Size(560, 30),
                Text = actionsEnabled
                    ? "Proton은 한국 서버를 자동 선택합니다. NordVPN은 확장에서 선택한 서버·전용 IP로만 재연결합니다."
                    : "실행 중에는 VPN 설정을 변경할 수 없습니다.",
                ForeColor = actionsEnabled
                    ? Color.FromArgb(60, 96, 145)
                    : Color.FromArgb(190, 112, 0),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(vpnNote);

            _otherListingReviewEnabledBox = new CheckBox
            {
                AutoSize = false,
                Location = new Point(20, 600),
                Size = new Size(280, 36),
                Text = "프리미엄 검열 사용",
                Checked = currentOtherListingReviewEnabled,
                Enabled = otherListingReviewSettingsEnabled,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _openOtherListingReviewButton = new Button
            {
                Text = "프리미엄 글 통계 보기",
                Size = new Size(272, 36),
                Location = new Point(308, 600),
                BackColor = Color.FromArgb(239, 242, 247),
                ForeColor = Color.FromArgb(55, 62, 75),
                FlatStyle = FlatStyle.Flat,
                Enabled = otherListingReviewOpenEnabled && currentOtherListingReviewEnabled
            };
            _openOtherListingReviewButton.FlatAppearance.BorderColor =
                Color.FromArgb(196, 204, 216);
            _openOtherListingReviewButton.Visible = false;
            _openOtherListingReviewButton.Click += delegate
            {
                RequestedAction = RecoverySettingsAction.OpenOtherListingReview;
                DialogResult = DialogResult.OK;
                Close();
            };
            _otherListingReviewEnabledBox.CheckedChanged += delegate
            {
                _openOtherListingReviewButton.Enabled = otherListingReviewOpenEnabled
                    && _otherListingReviewEnabledBox.Checked;
            };
            var otherListingReviewNote = new Label
            {
                AutoSize = false,
                Location = new Point(20, 636),
                Size = new Size(560, 28)
            };
            otherListingReviewNote.Text = otherListingReviewOpenEnabled
                ? "유휴 시간에 공개 목록의 프리미엄 글만 읽어 저장합니다. 검열·문의 기능은 메인 화면의 [프리미엄 검열]에서 사용합니다."
                : "실제 재등록·복구·점검 중에는 검열을 확인할 수 없습니다.";
            otherListingReviewNote.ForeColor = otherListingReviewOpenEnabled
                ? Color.FromArgb(60, 96, 145) : Color.FromArgb(190, 112, 0);
            otherListingReviewNote.TextAlign = ContentAlignment.MiddleLeft;

            var groupLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 780),
                Text = loggedInActionsEnabled
                    ? "기존 등록 글 작업"
                    : "기존 등록 글 작업 (브라우저 연결·로그인 확인 후 사용 가능)",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };

            _autoPremiumOneHourEnabledBox = new CheckBox
            {
                AutoSize = false, Location = new Point(20, 600), Size = new Size(370, 36),
                Text = "정상 노출 프리미엄 글이 없으면 자동 등록", Checked = currentAutoPremiumOneHourEnabled,
                Enabled = actionsEnabled, Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_autoPremiumOneHourEnabledBox);
            _autoPremiumHoursBox = new NumericUpDown
            {
                Location = new Point(390, 603), Size = new Size(82, 30), Minimum = 1, Maximum = 24,
                Value = AccountAutoPremiumSettingsStore.NormalizeHours(currentAutoPremiumHours),
                DecimalPlaces = 0, ThousandsSeparator = false, TextAlign = HorizontalAlignment.Center,
                ImeMode = ImeMode.Disable,
                Enabled = actionsEnabled && currentAutoPremiumOneHourEnabled
            };
            _autoPremiumHoursBox.Enter += delegate
            { _autoPremiumHoursBox.Select(0, _autoPremiumHoursBox.Text.Length); };
            _autoPremiumHoursBox.KeyPress += delegate(object sender, KeyPressEventArgs e)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                    e.Handled = true;
            };
            Controls.Add(_autoPremiumHoursBox);
            Controls.Add(new Label
            {
                AutoSize = false, Location = new Point(477, 602), Size = new Size(103, 32),
                Text = "시간 결제", Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            _autoPremiumPauseEnabledBox = new CheckBox
            {
                AutoSize = false, Location = new Point(20, 636), Size = new Size(215, 32),
                Text = "자동등록 중지 시간 사용", Checked = currentAutoPremiumPauseEnabled,
                Enabled = actionsEnabled && currentAutoPremiumOneHourEnabled,
                Font = new Font("Malgun Gothic", 9.2F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_autoPremiumPauseEnabledBox);
            // Shows only HH:mm as an up/down field on today's date, and only hour and minute are
            // read back; a stored 810 shows as 13:30. Both pickers start enabled only when actions
            // are allowed, auto-premium is on and the pause option is on.
            _autoPremiumPauseStartPicker = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
                Location = new Point(240, 638), Size = new Size(82, 28),
                Value = DateTime.Today.AddMinutes(
                    AccountAutoPremiumSettingsStore.NormalizeMinute(currentAutoPremiumPauseStartMinute)),
                Enabled = actionsEnabled && currentAutoPremiumOneHourEnabled && currentAutoPremiumPauseEnabled
            };
            Controls.Add(_autoPremiumPauseStartPicker);
            Controls.Add(new Label
            {
                AutoSize = false, Location = new Point(326, 638), Size = new Size(45, 28),
                Text = "부터", TextAlign = ContentAlignment.MiddleCenter
            });
            _autoPremiumPauseEndPicker = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
                Location = new Point(376, 638), Size = new Size(82, 28),
                Value = DateTime.Today.AddMinutes(
                    AccountAutoPremiumSettingsStore.NormalizeMinute(currentAutoPremiumPauseEndMinute)),
                Enabled = actionsEnabled && currentAutoPremiumOneHourEnabled && currentAutoPremiumPauseEnabled
            };
            Controls.Add(_autoPremiumPauseEndPicker);
            Controls.Add(new Label
            {
                AutoSize = false, Location = new Point(462, 638), Size = new Size(45, 28),
                Text = "까지", TextAlign = ContentAlignment.MiddleCenter
            });
            Controls.Add(new Label
            {
                AutoSize = false, Location = new Point(20, 674), Size = new Size(560, 42),
                Text = "입력한 시간만큼 실제 이용료가 차감되며 숨김·삭제 시 다른 정상 글에 등록합니다.\r\n중지 시간은 시작 시각 포함·종료 시각 제외이며, 같은 시각이면 중지하지 않습니다.",
                ForeColor = Color.FromArgb(RegistrationTermsLayoutOffset, 75, 45),
                Font = new Font("Malgun Gothic", 8.7F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            // Hides the auto-premium controls. The labels beside them were added without
            // variables, so they are found in Controls by their exact text, or by the note's
            // leading words. The hidden controls still supply the AutoPremium property values.
            _autoPremiumOneHourEnabledBox.Visible = false;
            _autoPremiumHoursBox.Visible = false;
            foreach (var autoPremiumControl in Controls.OfType<Label>()
                .Where(label => label.Text == "시간 결제"))
                autoPremiumControl.Visible = false;
            _autoPremiumPauseEnabledBox.Visible = false;
            _autoPremiumPauseStartPicker.Visible = false;
            foreach (var autoPremiumControl in Controls.OfType<Label>()
                .Where(label => label.Text == "부터"))
                autoPremiumControl.Visible = false;
            _autoPremiumPauseEndPicker.Visible = false;
            foreach (var autoPremiumControl in Controls.OfType<Label>()
                .Where(label => label.Text == "까지"))
                autoPremiumControl.Visible = false;
            foreach (var autoPremiumControl in Controls.OfType<Label>()
                .Where(label => label.Text.StartsWith(
                    "입력한 시간만큼 실제 이용료가 차감",
                    StringComparison.Ordinal)))
                autoPremiumControl.Visible = false;
            // Purchase-alert controls are not gated by actionsEnabled, so they stay editable while
            // a job runs.
            _purchaseApplicationAlertEnabledBox = new CheckBox
            {
                AutoSize = false, Location = new Point(20, 604), Size = new Size(220, 36),
                Text = "구매신청 음성 알림 사용", Checked = currentPurchaseApplicationAlertEnabled,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_purchaseApplicationAlertEnabledBox);
            _purchaseApplicationPopupEnabledBox = new CheckBox
            {
                AutoSize = false,
                Location = new Point(242, 604),
                Size = new Size(196, 36),
                Text = "팝업 알림 사용",
                Checked = currentPurchaseApplicationPopupEnabled,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_purchaseApplicationPopupEnabledBox);
            Controls.Add(new Label
            {
                AutoSize = false, Location = new Point(438, 606), Size = new Size(56, 30),
                Text = "음량", Font = new Font("Malgun Gothic", 9.2F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight
            });
            // The stored volume is normalized before assignment so it lies within 0 to 100; the
            // box is enabled only while the alert checkbox is checked.
            _purchaseApplicationAlertVolumeBox = new NumericUpDown
            {
                Location = new Point(500, 606), Size = new Size(80, 30), Minimum = 0, Maximum = 100,
                Value = AccountPurchaseApplicationAlertSettingsStore.NormalizeVolume(
                    currentPurchaseApplicationAlertVolume),
                DecimalPlaces = 0, ThousandsSeparator = false, TextAlign = HorizontalAlignment.Center,
                ImeMode = ImeMode.Disable,
                Enabled = currentPurchaseApplicationAlertEnabled
            };
            _purchaseApplicationAlertVolumeBox.Enter += delegate
            { _purchaseApplicationAlertVolumeBox.Select(
                0, _purchaseApplicationAlertVolumeBox.Text.Length); };
            _purchaseApplicationAlertVolumeBox.KeyPress += delegate(
                object sender, KeyPressEventArgs e)
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                    e.Handled = true;
            };
            Controls.Add(_purchaseApplicationAlertVolumeBox);
            // Keeps the volume box usable only while the alert checkbox is checked.
            _purchaseApplicationAlertEnabledBox.CheckedChanged += delegate
            {
                _purchaseApplicationAlertVolumeBox.Enabled =
                    _purchaseApplicationAlertEnabledBox.Checked;
            };
            // Prompts only when the option is being turned on and was off when the dialog opened;
            // the warning defaults to No. Declining unchecks the box, which re-enters this handler
            // with Checked false, skips the prompt and disables the dependent controls. Opened
            // with the option already on, unchecking and rechecking asks nothing.
            _autoPremiumOneHourEnabledBox.CheckedChanged += delegate
            {
                if (_autoPremiumOneHourEnabledBox.Checked && !currentAutoPremiumOneHourEnabled)
                {
                    // The prompt quotes the hours from the hours box, normalized as
                    // AutoPremiumHours does.
                    int autoPremiumHours = AccountAutoPremiumSettingsStore.NormalizeHours(
                        (int)_autoPremiumHoursBox.Value);
                    var result = MessageBox.Show(this,
                        "이 기능은 정상 노출 중인 프리미엄 글이 없을 때 실제 이용료를 사용하여 "
                        + autoPremiumHours.ToString()
                        + "시간 프리미엄을 자동 등록합니다.\r\n\r\n계정 " + (accountIndex + 1).ToString()
                        + "에서 사용하시겠습니까?",
                        "유료 프리미엄 자동 등록", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (result != DialogResult.Yes) _autoPremiumOneHourEnabledBox.Checked = false;
                }
                // Dependent controls need both actionsEnabled and this checkbox; the pause pickers
                // also need the pause checkbox.
                bool autoPremiumChecked = actionsEnabled && _autoPremiumOneHourEnabledBox.Checked;
                _autoPremiumHoursBox.Enabled = autoPremiumChecked;
                _autoPremiumPauseEnabledBox.Enabled = autoPremiumChecked;
                _autoPremiumPauseStartPicker.Enabled = autoPremiumChecked && _autoPremiumPauseEnabledBox.Checked;
                _autoPremiumPauseEndPicker.Enabled = autoPremiumChecked && _autoPremiumPauseEnabledBox.Checked;
            };
            // The pause checkbox controls only the pickers, and only while auto-premium is on and
            // actions are allowed.
            _autoPremiumPauseEnabledBox.CheckedChanged += delegate
            {
                bool active = actionsEnabled && _autoPremiumOneHourEnabledBox.Checked
                    && _autoPremiumPauseEnabledBox.Checked;
                _autoPremiumPauseStartPicker.Enabled = active;
                _autoPremiumPauseEndPicker.Enabled = active;
            };
            // Built at 780 and moved to 652 before being added, so both offsets carry it to 1026,
            // just above the listing buttons at 1050.
            groupLabel.Location = new Point(20, 652);
            Controls.Add(groupLabel);

            // Existing-listing buttons are enabled only with loggedInActionsEnabled; each click
            // goes through CompleteWithAction, so the same checks as a save run first.
            _replaceContentImageButton = new Button
            {
                Text = "내용·사진 변경",
                Size = new Size(272, 42),
                Location = new Point(20, 676),
                BackColor = Color.FromArgb(45, 132, 111),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = loggedInActionsEnabled
            };
            _replaceContentImageButton.FlatAppearance.BorderSize = 0;
            // CompleteWithAction additionally requires a selected photo for this action; the body
            // text may stay empty.
            _replaceContentImageButton.Click += delegate
            {
                CompleteWithAction(RecoverySettingsAction.ReplaceBodyImages);
            };
            Controls.Add(_replaceContentImageButton);

            _updateTitleCharacterButton = new Button
            {
                Text = "제목·캐릭터명 변경",
                Size = new Size(272, 42),
                Location = new Point(308, 676),
                BackColor = Color.FromArgb(111, 81, 176),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = loggedInActionsEnabled
            };
            _updateTitleCharacterButton.FlatAppearance.BorderSize = 0;
            // Needs no photo, but still requires a game, title, character name and valid sale
            // terms.
            _updateTitleCharacterButton.Click += delegate
            {
                CompleteWithAction(RecoverySettingsAction.CheckTitlesAndCharacters);
            };
            Controls.Add(_updateTitleCharacterButton);

            // Spans both buttons above: left 20 matches the first, right 20 + 560 = 580 matches
            // 308 + 272 of the second, and top 726 is below their bottoms at 718.
            // VerifyActionControlsForSelfTest checks these three relations.
            _updateAllProductDetailsButton = new Button
            {
                Text = "모두 변경",
                Size = new Size(560, 42),
                Location = new Point(20, 726),
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = loggedInActionsEnabled
            };
            _updateAllProductDetailsButton.FlatAppearance.BorderSize = 0;
            _updateAllProductDetailsButton.Click += delegate
            {
                CompleteWithAction(RecoverySettingsAction.ReplaceAllProductDetails);
            };
            Controls.Add(_updateAllProductDetailsButton);
            var cleanupSecondaryButton = new Button
            {
                Text = "2개 모드 추가 글 정리",
                Size = new Size(560, 40),
                Location = new Point(20, 726),
                BackColor = Color.FromArgb(191, 75, 58),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = loggedInActionsEnabled,
                FlatAppearance = { BorderSize = 0 }
            };
            cleanupSecondaryButton.Click += delegate
            {
                if (ListingsPerServer >= 2)
                {
                    MessageBox.Show(this,
                        "먼저 서버당 글 2개 모드를 해제한 뒤 설정을 저장해 주세요.\r\n대표 글 1개만 남기는 상태에서 추가 글을 안전하게 정리합니다.",
                        "추가 글 정리", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show(this,
                        "현재 계정의 서버별 두 번째 글만 찾아 정리합니다.\r\n대표 글 1개는 유지되며, 실제 삭제 전 대상 목록을 한 번 더 확인합니다.\r\n계속할까요?",
                        "추가 글 정리", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    CompleteWithAction(RecoverySettingsAction.CleanUpSecondaryListings);
                }
            };

            // Closes with OK and ConfigureLogin without running the checks in CompleteWithAction.
            var loginSettingsButton = new Button
            {
                Text = "로그인 설정",
                Size = new Size(180, 40),
                Location = new Point(20, 778),
                BackColor = Color.FromArgb(45, 132, 111),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            loginSettingsButton.FlatAppearance.BorderSize = 0;
            loginSettingsButton.Click += delegate
            {
                RequestedAction = RecoverySettingsAction.ConfigureLogin;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(loginSettingsButton);

            // This button saves: it runs CompleteWithAction with no follow-up action, and as the
            // form's AcceptButton it is also triggered by Enter in controls that do not take Enter
            // themselves.
            var cancelButton = new Button();
            cancelButton.Text = "설정 저장";
            cancelButton.Size = new Size(120, 40);
            cancelButton.Location = new Point(332, 778);
            cancelButton.BackColor = Color.FromArgb(49, 104, 205);
            cancelButton.ForeColor = Color.White;
            cancelButton.FlatStyle = FlatStyle.Flat;
            cancelButton.FlatAppearance.BorderSize = 0;
            cancelButton.Click += delegate
            {
                CompleteWithAction(RecoverySettingsAction.None);
            };
            Controls.Add(cancelButton);

            _deleteAccountButton = new Button
            {
                Text = "계정 삭제",
                Size = new Size(116, 40),
                Location = new Point(208, 778),
                BackColor = Color.FromArgb(190, 67, 67),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Enabled = actionsEnabled
            };
            _deleteAccountButton.FlatAppearance.BorderSize = 0;
            // Closes with OK and DeleteAccount immediately; CompleteWithAction also lets this
            // action through before any checks. Enabled only while actionsEnabled is true.
            _deleteAccountButton.Click += delegate
            {
                RequestedAction = RecoverySettingsAction.DeleteAccount;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_deleteAccountButton);

            // Cancel skips validation (CausesValidation false) and is the form's CancelButton, so
            // Escape also runs CancelSettings.
            _settingsCancelButton = new Button();
            _settingsCancelButton.Text = "취소";
            _settingsCancelButton.Size = new Size(120, 40);
            _settingsCancelButton.Location = new Point(460, 778);
            _settingsCancelButton.BackColor = Color.FromArgb(239, 242, 247);
            _settingsCancelButton.ForeColor = Color.FromArgb(55, 62, 75);
            _settingsCancelButton.FlatStyle = FlatStyle.Flat;
            _settingsCancelButton.Cursor = Cursors.Hand;
            _settingsCancelButton.CausesValidation = false;
            _settingsCancelButton.FlatAppearance.BorderColor =
                Color.FromArgb(196, 204, 216);
            _settingsCancelButton.FlatAppearance.BorderSize = 1;
            _settingsCancelButton.Click += delegate
            {
                CancelSettings();
            };
            Controls.Add(_settingsCancelButton);
            AcceptButton = cancelButton;
            CancelButton = _settingsCancelButton;
            listingCountLabel.Dispose();
            listingCountNote.Dispose();
            _listingsPerServerButton.Dispose();
            cleanupSecondaryButton.Dispose();
            // First offset pass over a snapshot of Controls: every control at Top 490 or lower,
            // except the sale-terms block, drops by 190.
            foreach (Control control in Controls.Cast<Control>().ToList())
            {
                if (moveOnlyControls.Contains(control)) continue;
                if (control.Top >= 490) control.Top += RegistrationTermsLayoutOffset;
            }
            // Second pass: every control at 346 or lower except the three product-content controls
            // drops by 184. It must follow the first pass, which compares against the original 490
            // threshold; the VPN provider label, for example, goes 532 to 722 to 906.
            foreach (Control control in Controls.Cast<Control>().ToList())
            {
                if (control == contentLabel || control == _productContentBox || control == contentNote) continue;
                if (control.Top >= 346) control.Top += ProductContentLayoutOffset;
            }
            // Scroll extent for the standalone dialog; PrepareForEmbedding clears it and gives the
            // card its own.
            AutoScrollMinSize = new Size(600, ProductContentScrollableHeight);
            ClientSize = new Size(600, 860);
            UiLayoutHelper.ApplyRoundedButtonCards(this, 8);

            // On first show: repeats button normalization, focuses the title with its text
            // selected, then refreshes the game list without blocking the UI; the awaited load
            // resumes on the UI thread and catches its own exceptions.
            Shown += async delegate
            {
                UiLayoutHelper.NormalizeButtons(this);
                _titleBox.Focus();
                _titleBox.SelectAll();
                await LoadMarketplaceGamesAsync();
            };
            // Also applied during construction; the Shown handler repeats it once the form is
            // visible.
            UiLayoutHelper.NormalizeButtons(this);
        }

        /// <summary>
        /// Merges two option sequences into one list sorted by name in the current culture. Entries
        /// are keyed case-insensitively by normalized code, or by name when the code is empty; a
        /// later entry replaces an earlier one with the same key, so the second sequence wins. Null
        /// sequences are ignored and entries with an empty normalized name dropped. Example: first
        /// {5799, "A"} and second {5799, "B"} give one option named B, while an uncoded "A" would
        /// stay beside it because its key is the name.
        /// </summary>
        private static List<MarketplaceGameOption> MergeMarketplaceGames(
            IEnumerable<MarketplaceGameOption> first,
            IEnumerable<MarketplaceGameOption> second)
        {
            var merged = new Dictionary<string, MarketplaceGameOption>(StringComparer.OrdinalIgnoreCase);
            Action<IEnumerable<MarketplaceGameOption>> add = delegate(IEnumerable<MarketplaceGameOption> values)
            {
                if (values == null) return;
                foreach (var value in values)
                {
                    var name = AccountMarketplaceScopeStore.NormalizeGameName(value == null ? null : value.Name);
                    var code = AccountMarketplaceScopeStore.NormalizeGameCode(value == null ? null : value.Code);
                    if (name.Length == 0) continue;
                    var key = code.Length > 0 ? code : name;
                    merged[key] = new MarketplaceGameOption { Code = code, Name = name };
                }
            };
            add(first);
            add(second);
            return merged.Values
                .OrderBy(option => option.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Waits at most six seconds for the catalog; on timeout it returns and leaves the load
        /// running unobserved. Otherwise it merges the catalog into the current options, rebuilds
        /// the combo items between BeginUpdate and EndUpdate, and restores the user's choice by the
        /// selected option's code, then by the typed name, otherwise by putting the typed text
        /// back. Any exception is swallowed, so a failed load keeps the existing list.
        /// </summary>
        private async System.Threading.Tasks.Task LoadMarketplaceGamesAsync()
        {
            try
            {
                var loadTask = MarketplaceGameCatalog.LoadAsync();
                var completed = await System.Threading.Tasks.Task.WhenAny(
                    loadTask,
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(6)));
                if (completed != loadTask) return;
                var catalogGames = await loadTask;
                // The dialog may have closed during the wait, so a disposed form is left alone; an
                // empty catalog also keeps the existing list.
                if (IsDisposed || catalogGames == null || catalogGames.Count == 0) return;
                // Captures text and code before Items.Clear, which drops the current selection.
                var currentText = AccountMarketplaceScopeStore.NormalizeGameName(_marketplaceGameBox.Text);
                var currentCode = (_marketplaceGameBox.SelectedItem as MarketplaceGameOption)?.Code ?? "";
                // Existing options go first and the catalog second, so catalog entries replace
                // same-key entries.
                var merged = MergeMarketplaceGames(_marketplaceGameOptions, catalogGames);
                // Refilled in place because MarketplaceScope and the selection lookups read this
                // same list instance.
                _marketplaceGameOptions.Clear();
                _marketplaceGameOptions.AddRange(merged);
                _marketplaceGameBox.BeginUpdate();
                try
                {
                    _marketplaceGameBox.Items.Clear();
                    _marketplaceGameBox.Items.AddRange(_marketplaceGameOptions.Cast<object>().ToArray());
                    // A code match is tried only when the previous selection had a code, so
                    // free-typed text is matched by name alone.
                    var selected = _marketplaceGameOptions.FirstOrDefault(option =>
                            currentCode.Length > 0 && string.Equals(option.Code, currentCode, StringComparison.Ordinal))
                        ?? _marketplaceGameOptions.FirstOrDefault(option => string.Equals(
                            option.Name,
                            currentText,
                            StringComparison.OrdinalIgnoreCase));
                    if (selected != null)
                        _marketplaceGameBox.SelectedItem = selected;
                    else
                        _marketplaceGameBox.Text = currentText;
                }
                finally
                {
                    _marketplaceGameBox.EndUpdate();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the form into a child control that fills its host: no border or taskbar entry, and
        /// the form's own scrolling replaced by a scrolling rounded card that takes over every
        /// control. Bounds are recorded before the move, after both offset passes, so the
        /// width-dependent layout always starts from the standalone geometry. Dark or light colours
        /// are applied to the whole control tree, and the layout is re-run whenever the card
        /// resizes.
        /// </summary>
        internal void PrepareForEmbedding(bool darkTheme)
        {
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            Dock = DockStyle.Fill;
            AutoScroll = false;
            AutoScrollMinSize = Size.Empty;
            var backgroundColor = darkTheme ? Color.FromArgb(15, 24, 38) : Color.White;
            var headerColor = darkTheme ? Color.FromArgb(9, 17, 29) : Color.FromArgb(248, 250, 253);
            var borderColor = darkTheme ? Color.FromArgb(40, 54, 76) : Color.FromArgb(210, 219, 232);
            var textColor = darkTheme ? Color.FromArgb(232, 239, 249) : Color.FromArgb(35, 44, 60);
            var secondaryColor = darkTheme ? Color.FromArgb(151, 164, 184) : Color.FromArgb(87, 101, 122);
            var neutralButtonColor = darkTheme ? Color.FromArgb(25, 36, 53) : Color.FromArgb(236, 241, 248);
            var neutralButtonHoverColor = darkTheme ? Color.FromArgb(35, 49, 70) : Color.FromArgb(224, 232, 243);
            // Snapshots the children and their bounds before Controls.Clear empties the
            // collection.
            var children = Controls.Cast<Control>().ToList();
            var originalBounds = children.ToDictionary(control => control, control => control.Bounds);

            Controls.Clear();
            var card = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                CornerRadius = 11,
                BorderThickness = 1,
                BorderColor = borderColor,
                BackColor = backgroundColor,
                AutoScroll = true
            };
            foreach (Control child in children) card.Controls.Add(child);
            Controls.Add(card);

            BackColor = backgroundColor;
            // The header colour is passed in as the input-field colour.
            ApplyEmbeddedTheme(
                card,
                backgroundColor,
                headerColor,
                borderColor,
                textColor,
                secondaryColor,
                neutralButtonColor,
                neutralButtonHoverColor);
            UiLayoutHelper.ApplyRoundedButtonCards(card, 8);
            Action arrangeEmbeddedLayout = delegate
            {
                ArrangeEmbeddedSettingsLayout(card, originalBounds);
            };
            card.Resize += delegate { arrangeEmbeddedLayout(); };
            arrangeEmbeddedLayout();
        }

        /// <summary>
        /// Below 940 pixels of card width it restores each control's recorded standalone bounds and
        /// the fixed scroll height. From 940 up it builds two equal columns: controls above Top 72
        /// span both, controls above 530 stay left, and the rest go right and move up by 458.
        /// Lefts, measured from the 20-pixel standalone margin, and widths scale by columnWidth /
        /// 560, while heights stay unchanged. Disposed controls are skipped.
        /// </summary>
        private static void ArrangeEmbeddedSettingsLayout(
            Control card,
            Dictionary<Control, Rectangle> originalBounds)
        {
            if (card == null || originalBounds == null || originalBounds.Count == 0) return;
            card.SuspendLayout();
            try
            {
                const int minimumPanelWidth = 0;
                const int pageHorizontalPadding = 18;
                const int pageVerticalPadding = 18;
                const int columnGap = 26;
                var size = card.ClientSize;
                int availableWidth = Math.Max(minimumPanelWidth, size.Width);
                // Restoring from the recorded bounds undoes an earlier two-column placement when
                // the host is narrowed again.
                if (availableWidth < 940)
                {
                    foreach (var item in originalBounds)
                    {
                        if (!item.Key.IsDisposed) item.Key.Bounds = item.Value;
                    }
                    var originalScrollCard = card as ScrollableControl;
                    if (originalScrollCard != null)
                        originalScrollCard.AutoScrollMinSize = new Size(600, ProductContentScrollableHeight);
                    return;
                }
                // At width 1200: (1200 - 36 - 26) / 2 = 569 per column, multiplier 569 / 560 ≈
                // 1.016, content width 569 * 2 + 26 = 1164, x = 18 and the right column starts at
                // 613. The Math.Max keeps the numerator at least 2 before halving.
                int columnWidth = Math.Max(
                    2,
                    availableWidth - pageHorizontalPadding * 2 - columnGap) / 2;
                float multiplier = columnWidth / 560f;
                int contentWidth = columnWidth * 2 + columnGap;
                int x = Math.Max(18, (availableWidth - contentWidth) / 2);
                int rightColumnX = x + columnWidth + columnGap;
                foreach (var item in originalBounds)
                {
                    var control = item.Key;
                    if (control.IsDisposed) continue;
                    var bounds = item.Value;
                    // The explanatory note at Top 16 is the control above 72, and it spans the
                    // full content width.
                    if (bounds.Top < 72)
                    {
                        control.Bounds = new Rectangle(x, bounds.Top, contentWidth, bounds.Height);
                        continue;
                    }
                    bool leftColumn = bounds.Top < ProductContentRightColumnStartTop;
                    int columnBase = leftColumn ? x : rightColumnX;
                    // A control at Left 372 is 352 pixels past the margin, so at multiplier 1.016
                    // it lands about 358 pixels into its column.
                    int relativeLeft = Math.Max(0, bounds.Left - 20);
                    int left = columnBase + (int)Math.Round((double)(relativeLeft * multiplier));
                    int width = Math.Max(1, (int)Math.Round((double)(bounds.Width * multiplier)));
                    // Right-column example: the VPN checkbox at 864 is placed at 864 - 458 = 406.
                    int top = leftColumn
                        ? bounds.Top
                        : bounds.Top - ProductContentRightColumnVerticalOffset;
                    control.Bounds = new Rectangle(left, top, width, bounds.Height);
                }
                var card2 = card as ScrollableControl;
                if (card2 != null)
                {
                    // Extent is the lowest control bottom plus 18; width 0 forces no horizontal
                    // scrolling, and DefaultIfEmpty(0) keeps Max from throwing on an empty card.
                    int contentBottom = card.Controls.Cast<Control>()
                        .Where(control => !control.IsDisposed).Select(control => control.Bottom).DefaultIfEmpty(0).Max();
                    card2.AutoScrollMinSize = new Size(0, contentBottom + pageVerticalPadding);
                }
            }
            finally
            {
                card.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Recursively recolours a control tree. Each control is matched against the first kind
        /// that applies, in this order: label, check box, text box, numeric box, combo box, date
        /// picker, panel, button; then its own children get the same treatment. Bold labels get the
        /// main text colour and others the secondary colour; text and numeric boxes get a
        /// single-line border. Controls of other kinds keep their colours, but their children are
        /// still visited.
        /// </summary>
        private static void ApplyEmbeddedTheme(
            Control parent,
            Color cardColor,
            Color inputColor,
            Color borderColor,
            Color textColor,
            Color secondaryColor,
            Color neutralButtonColor,
            Color neutralButtonHoverColor)
        {
            foreach (Control control in parent.Controls)
            {
                var label = control as Label;
                if (label != null)
                {
                    label.BackColor = Color.Transparent;
                    label.ForeColor = label.Font.Bold ? textColor : secondaryColor;
                }
                else if (control is CheckBox)
                {
                    control.BackColor = cardColor;
                    control.ForeColor = textColor;
                }
                else
                {
                    var textBox = control as TextBox;
                    if (textBox != null)
                    {
                        textBox.BackColor = inputColor;
                        textBox.ForeColor = textColor;
                        textBox.BorderStyle = BorderStyle.FixedSingle;
                    }
                    else
                    {
                        var numericBox = control as NumericUpDown;
                        if (numericBox != null)
                        {
                            numericBox.BackColor = inputColor;
                            numericBox.ForeColor = textColor;
                            numericBox.BorderStyle = BorderStyle.FixedSingle;
                        }
                        else
                        {
                            var comboBox = control as ComboBox;
                            if (comboBox != null)
                            {
                                comboBox.BackColor = inputColor;
                                comboBox.ForeColor = textColor;
                                comboBox.FlatStyle = FlatStyle.Flat;
                            }
                            else
                            {
                                var dateTimePicker = control as DateTimePicker;
                                if (dateTimePicker != null)
                                {
                                    dateTimePicker.CalendarMonthBackground = inputColor;
                                    dateTimePicker.CalendarForeColor = textColor;
                                }
                                else
                                {
                                    var panel = control as Panel;
                                    if (panel != null)
                                        panel.BackColor = cardColor;
                                    else
                                    {
                                        var button = control as Button;
                                        if (button != null)
                                        {
                                            button.FlatStyle = FlatStyle.Flat;
                                            // A button counts as neutral when its background is
                                            // the system control colour, white, or every channel
                                            // above 220, like the photo buttons' (236, 241, 248);
                                            // coloured buttons such as (45, 132, 111) keep their
                                            // colours and only get the border and hover colours.
                                            bool isNeutralButton = button.BackColor == SystemColors.Control
                                                || button.BackColor == Color.White
                                                || (button.BackColor.R > 220 && button.BackColor.G > 220
                                                    && button.BackColor.B > 220);
                                            if (isNeutralButton)
                                            {
                                                button.BackColor = neutralButtonColor;
                                                button.ForeColor = textColor;
                                            }
                                            button.FlatAppearance.BorderColor = borderColor;
                                            button.FlatAppearance.MouseOverBackColor = neutralButtonHoverColor;
                                            button.FlatAppearance.MouseDownBackColor = neutralButtonHoverColor;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                ApplyEmbeddedTheme(
                    control,
                    cardColor,
                    inputColor,
                    borderColor,
                    textColor,
                    secondaryColor,
                    neutralButtonColor,
                    neutralButtonHoverColor);
            }
        }

        /// <summary>
        /// Repaints the toggle from ListingsPerServer: green with white text at two or more
        /// listings per server, light grey otherwise. Returns early while the button field is null.
        /// </summary>
        private void RefreshListingsPerServerButton()
        {
            if (_listingsPerServerButton == null) return;
            bool twoListings = ListingsPerServer >= 2;
            _listingsPerServerButton.Text = twoListings
                ? "서버당 글 2개 사용 중 (눌러 해제)" : "서버당 글 2개 사용";
            _listingsPerServerButton.BackColor = twoListings
                ? Color.FromArgb(45, 132, 111) : Color.FromArgb(230, 234, 242);
            _listingsPerServerButton.ForeColor = twoListings
                ? Color.White : Color.FromArgb(55, 62, 75);
            _listingsPerServerButton.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// Shows the general set unless the goods-type index is 1, and the division set only when
        /// it is; a null goods-type box counts as general, and null arrays are skipped.
        /// </summary>
        private void RefreshRegistrationSaleTermVisibility()
        {
            bool division = _registrationGoodsTypeBox != null
                && _registrationGoodsTypeBox.SelectedIndex == 1;
            if (_registrationGeneralSaleControls != null)
            {
                for (int index = 0; index < _registrationGeneralSaleControls.Length; index++)
                    _registrationGeneralSaleControls[index].Visible = !division;
            }
            if (_registrationDivisionSaleControls != null)
            {
                for (int index = 0; index < _registrationDivisionSaleControls.Length; index++)
                    _registrationDivisionSaleControls[index].Visible = division;
            }
        }

        /// <summary>
        /// Empty terms pass without any check. Otherwise it applies them to a throwaway
        /// ListingTemplate carrying the current trade category from MarketplaceScope. On failure
        /// the message's leading word picks the box to focus, matching the start of a field label
        /// (quantity, price, minimum, maximum, division), and any other message points at the
        /// division price box. On success the terms are read back from the template and written
        /// into all six boxes, so the user sees the normalized values.
        /// </summary>
        private bool NormalizeAndValidateRegistrationSaleTerms(
            out string errorMessage,
            out Control invalidControl)
        {
            errorMessage = "";
            invalidControl = null;
            var terms = RegistrationSaleTerms;
            if (!terms.HasAnyValue) return true;
            var template = new ListingTemplate { UserGoods = MarketplaceScope.TradeCategory };
            if (!AccountRegistrationSaleTermsStore.TryApplyToTemplate(terms, template, out errorMessage))
            {
                if (errorMessage.StartsWith("판매수량", StringComparison.Ordinal))
                    invalidControl = _registrationQuantityBox;
                else if (errorMessage.StartsWith("판매금액", StringComparison.Ordinal))
                    invalidControl = _registrationPriceBox;
                else if (errorMessage.StartsWith("최소", StringComparison.Ordinal))
                    invalidControl = _registrationQuantityMinBox;
                else if (errorMessage.StartsWith("최대", StringComparison.Ordinal))
                    invalidControl = _registrationQuantityMaxBox;
                else if (errorMessage.StartsWith("분할", StringComparison.Ordinal))
                    invalidControl = _registrationDivisionUnitBox;
                else
                    invalidControl = _registrationDivisionPriceBox;
                return false;
            }

            var normalized = AccountRegistrationSaleTermsStore.FromTemplate(template);
            _registrationQuantityBox.Text = normalized.Quantity;
            _registrationPriceBox.Text = normalized.Price;
            _registrationQuantityMinBox.Text = normalized.QuantityMin;
            _registrationQuantityMaxBox.Text = normalized.QuantityMax;
            _registrationDivisionUnitBox.Text = normalized.DivisionUnit;
            _registrationDivisionPriceBox.Text = normalized.DivisionPrice;
            return true;
        }

        /// <summary>
        /// Builds a dialog with fixed values (account index 0, general sale at price 1000, every
        /// flag true) and checks it without showing it: the sale-terms controls and panel position,
        /// the listing buttons' texts and alignment, the delete and cancel buttons, the sale-terms
        /// round trip and the standalone scroll height. It then embeds the dialog at a 1024-pixel
        /// client width and checks that the card, not the form, scrolls vertically, and finally
        /// that CancelSettings(false) resets the action with a Cancel result. Returns true only if
        /// every check passes.
        /// </summary>
        internal static bool VerifyActionControlsForSelfTest()
        {
            using (var dialog = new RecoveryProductSettingsDialog(
                0,
                "테스트 제목",
                "테스트캐릭터",
                "테스트 상품 내용",
                "",
                new AccountMarketplaceScope
                {
                    GameName = "아이온2",
                    GameCode = "5799",
                    TradeCategory = "etc"
                },
                new AccountRegistrationSaleTerms
                {
                    GoodsType = "general",
                    Price = "1000"
                },
                new List<MarketplaceGameOption>(),
                10,
                new Dictionary<string, int>(StringComparer.Ordinal),
                1,
                false,
                1,
                false,
                0,
                0,
                false, "Proton",
                false, 80, false, false,
                new List<string>(),
                true,
                true,
                true,
                true))
            {
                // Checks that general sale is selected, the panel ends above the VPN checkbox (812
                // < 864), and every division control fits in the panel's client area; the division
                // unit box, for instance, ends at 73 + 27 = 100 within 102.
                bool registrationTermControls =
                    dialog._registrationGoodsTypeBox.SelectedIndex == 0
                    && dialog._registrationGeneralSaleControls.Length == 4
                    && dialog._registrationDivisionSaleControls.Length == 8
                    && dialog._registrationQuantityBox.Parent != null
                    && dialog._registrationQuantityBox.Parent.Bottom < dialog._vpnEnabledBox.Top
                    && dialog._registrationDivisionSaleControls.All(control =>
                        control.Right <= dialog._registrationQuantityBox.Parent.ClientSize.Width
                        && control.Bottom <= dialog._registrationQuantityBox.Parent.ClientSize.Height);
                bool actionControlsExist = dialog._replaceContentImageButton.Text == "내용·사진 변경"
                    && dialog._updateTitleCharacterButton.Text == "제목·캐릭터명 변경"
                    && dialog._updateAllProductDetailsButton.Text == "모두 변경"
                    && dialog._updateAllProductDetailsButton.Top
                        > Math.Max(
                            dialog._replaceContentImageButton.Bottom,
                            dialog._updateTitleCharacterButton.Bottom)
                    && dialog._updateAllProductDetailsButton.Left == dialog._replaceContentImageButton.Left
                    && dialog._updateAllProductDetailsButton.Right == dialog._updateTitleCharacterButton.Right
                    && dialog._settingsCancelButton.FlatStyle == FlatStyle.Flat
                    && dialog._deleteAccountButton != null
                    && dialog._deleteAccountButton.Text == "계정 삭제"
                    && dialog._deleteAccountButton.BackColor == Color.FromArgb(190, 67, 67)
                    && !dialog._settingsCancelButton.CausesValidation
                    && dialog.CancelButton == dialog._settingsCancelButton
                    && dialog.RegistrationSaleTerms.GoodsType == "general"
                    && dialog.RegistrationSaleTerms.Price == "1000"
                    && registrationTermControls
                    && dialog.AutoScrollMinSize.Height == ProductContentScrollableHeight;
                dialog.ClientSize = new Size(1024, 650);
                dialog.PrepareForEmbedding(true);
                dialog.PerformLayout();
                // The scrollable control found here is the card added by PrepareForEmbedding.
                var embeddedScrollParent = dialog.Controls.OfType<ScrollableControl>().FirstOrDefault();
                // Mono lays out a panel's scroll bars only once it has a handle.
                if (embeddedScrollParent != null) { IntPtr handle = embeddedScrollParent.Handle; embeddedScrollParent.PerformLayout(); }
                // Requires the form's own scroll extent cleared, the card scrolling, its extent
                // taller than its client area at a 650-pixel height, and a visible vertical scroll
                // bar.
                bool scrollableAfterEmbedding = embeddedScrollParent != null
                    && dialog.AutoScrollMinSize == Size.Empty
                    && embeddedScrollParent.AutoScroll
                    && embeddedScrollParent.AutoScrollMinSize.Height > embeddedScrollParent.ClientSize.Height
                    && (embeddedScrollParent.VerticalScroll.Visible || IsScrollBarSetVisibleOnMono(embeddedScrollParent.VerticalScroll));
                // Sets a non-None action first so the check proves CancelSettings resets it;
                // passing false leaves the unshown form open.
                dialog.RequestedAction = RecoverySettingsAction.ReplaceAllProductDetails;
                dialog.CancelSettings(false);
                return actionControlsExist && scrollableAfterEmbedding
                    && dialog.RequestedAction == RecoverySettingsAction.None
                    && dialog.DialogResult == DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Mono's ScrollProperties.Visible is false until the form is shown, so there the scroll
        /// bar's own visibility flag is read instead.
        /// </summary>
        private static bool IsScrollBarSetVisibleOnMono(ScrollProperties properties)
        {
            // Returns false outside Mono, where VerticalScroll.Visible alone decides; if either
            // reflected member is absent the result is also false.
            if (Type.GetType("Mono.Runtime") == null) return false;
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var scrollBar = typeof(ScrollProperties).GetField("scroll_bar", flags)?.GetValue(properties) as Control;
            var visibleInternal = typeof(Control).GetProperty("VisibleInternal", flags);
            return scrollBar != null && visibleInternal != null && (bool)visibleInternal.GetValue(scrollBar, null);
        }

        /// <summary>
        /// Clears any follow-up action and sets Cancel; the only caller passing false is
        /// VerifyActionControlsForSelfTest, which reads the result without closing.
        /// </summary>
        private void CancelSettings(bool closeForm = true)
        {
            RequestedAction = RecoverySettingsAction.None;
            DialogResult = DialogResult.Cancel;
            if (closeForm) Close();
        }

        /// <summary>
        /// Gate for save and the listing buttons. DeleteAccount closes at once; every other action
        /// checks, in order, a game name, a photo for ReplaceBodyImages and
        /// ReplaceAllProductDetails, the photo file again if one is set, a non-empty title
        /// unchanged by normalization, a character name, then the sale terms. The first failure
        /// shows a message, usually focuses the offending control, and returns with the dialog
        /// open. On success the normalized character name and content are written back before the
        /// result is set.
        /// </summary>
        private void CompleteWithAction(RecoverySettingsAction action)
        {
            if (action == RecoverySettingsAction.DeleteAccount)
            {
                RequestedAction = action;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            if (AccountMarketplaceScopeStore.NormalizeGameName(_marketplaceGameBox.Text).Length == 0)
            {
                MessageBox.Show(
                    this,
                    "아이템매니아 게임을 선택하거나 입력해 주세요.",
                    "게임 확인",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                _marketplaceGameBox.Focus();
                return;
            }
            if ((action == RecoverySettingsAction.ReplaceBodyImages
                    || action == RecoverySettingsAction.ReplaceAllProductDetails)
                && string.IsNullOrWhiteSpace(ImagePath))
            {
                MessageBox.Show(
                    this,
                    "변경에 사용할 사진을 먼저 선택해 주세요. 상품 내용은 비워도 됩니다.",
                    "사진 확인",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                _imageBox.Focus();
                return;
            }

            // The file is validated again because it may have changed on disk since it was picked.
            if (!string.IsNullOrWhiteSpace(ImagePath))
            {
                try
                {
                    AccountImageStore.ValidateImageFile(ImagePath);
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        this,
                        exception.Message,
                        "사진 확인",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
            }

            string title = AccountTitleStore.NormalizeTitle(_titleBox.Text);
            if (title.Length == 0)
            {
                MessageBox.Show(
                    this,
                    "상품 제목을 입력해 주세요.",
                    "제목 확인",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                _titleBox.Focus();
                return;
            }
            // If normalization changed more than surrounding spaces, the cleaned title is put in
            // the box and this attempt is refused, so the user sees the change before trying
            // again.
            if (!string.Equals(title, _titleBox.Text.Trim(), StringComparison.Ordinal))
            {
                _titleBox.Text = title;
                _titleBox.Focus();
                _titleBox.SelectAll();
                MessageBox.Show(
                    this,
                    "사이트에서 허용하지 않는 문자 또는 문자 조합이 포함되어 있습니다.\r\n\r\n"
                    + "허용 문자: 한글, 영문, 숫자, 공백, . , + ~ % /\r\n"
                    + "사용할 수 없는 부분을 정리했으니 제목을 다시 확인한 뒤 저장해 주세요.",
                    "사용할 수 없는 문자",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string characterName = AccountCharacterStore.NormalizeCharacterName(_characterBox.Text);
            if (characterName.Length == 0)
            {
                MessageBox.Show(
                    this,
                    "판매자 캐릭터명을 입력해 주세요.",
                    "캐릭터명 확인",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                _characterBox.Focus();
                return;
            }
            // Runs last among the checks because on success it rewrites the six sale-term boxes.
            string registrationTermError;
            Control registrationTermControl;
            if (!NormalizeAndValidateRegistrationSaleTerms(
                out registrationTermError, out registrationTermControl))
            {
                MessageBox.Show(
                    this,
                    registrationTermError,
                    "기본 판매 조건 확인",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                if (registrationTermControl != null) registrationTermControl.Focus();
                return;
            }
            // The title box is not rewritten here; ProductTitle normalizes on read, and the check
            // above ensured the normalized title already equals the trimmed text.
            _characterBox.Text = characterName;
            _productContentBox.Text = ProductContent;
            RequestedAction = action;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

}
