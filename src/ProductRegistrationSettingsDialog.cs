/*
 * Collects the photo, title, seller character name, body text and sale terms that one account uses
 * for new marketplace registrations, and checks them before the caller reads them. The constructor
 * places every control at a fixed position using a dark or light palette. It pre-fills sale terms
 * from the reference template if there is one, otherwise from the saved sale-terms template. The
 * goods-type combo switches which sale-term controls are visible. Complete runs checks in a fixed
 * order and rewrites the boxes with normalized values before closing with OK. The static helpers
 * TryNormalizePositiveNumber, TryApplySaleTerms and HasStandaloneRegistrationContent work without
 * a dialog, and VerifyLayoutForSelfTest builds three dialogs to check layout and visibility.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductRegistrationSettingsDialog : Form
    {
        private readonly TextBox _titleBox;
        private readonly TextBox _characterBox;
        private readonly TextBox _productContentBox;
        private readonly TextBox _imageBox;
        private readonly ComboBox _goodsTypeBox;
        private readonly TextBox _quantityBox;
        private readonly TextBox _priceBox;
        private readonly TextBox _quantityMinBox;
        private readonly TextBox _quantityMaxBox;
        private readonly TextBox _divisionUnitBox;
        private readonly TextBox _divisionPriceBox;
        /// <summary>
        /// Order is fixed as quantity label, quantity box, price label, price box.
        /// RefreshSaleTermVisibility treats indexes 0 and 1 as the quantity pair and 2 and 3 as the
        /// price pair, and the self-test indexes this array the same way.
        /// </summary>
        private readonly Control[] _generalSaleControls;
        private readonly Control[] _divisionSaleControls;
        /// <summary>
        /// True whenever no reference template was passed, even if saved sale terms were supplied.
        /// Complete then requires either body text or a photo.
        /// </summary>
        private readonly bool _requiresStandaloneContent;
        /// <summary>
        /// Normalized trade category of the scope. NormalizeAndValidateSaleTerms copies it onto its
        /// probe template so TryApplySaleTerms applies the same quantity rule this layout was built
        /// for.
        /// </summary>
        private readonly string _userGoods;
        /// <summary>
        /// When false, the quantity label and box stay hidden and the price pair moves to x=0 with
        /// width 660.
        /// </summary>
        private readonly bool _generalQuantityRequired;
        /// <summary>
        /// Changed by the select and clear buttons after construction; an empty or whitespace value
        /// means no photo.
        /// </summary>
        private string _imagePath;

        /// <summary>
        /// Each read normalizes the current box text through the store. Complete compares this
        /// result with the trimmed raw text to detect characters the normalization removed.
        /// </summary>
        internal string ProductTitle { get { return AccountTitleStore.NormalizeTitle(_titleBox.Text); } }
        internal string CharacterName { get { return AccountCharacterStore.NormalizeCharacterName(_characterBox.Text); } }
        internal string ProductContent { get { return AccountProductContentStore.NormalizeContent(_productContentBox.Text); } }
        internal string ImagePath { get { return _imagePath ?? ""; } }
        /// <summary>
        /// Only index 1 (the second item) maps to division; index 0, or -1 when nothing is
        /// selected, yields general.
        /// </summary>
        internal string GoodsType { get { return _goodsTypeBox.SelectedIndex == 1 ? "division" : "general"; } }
        /// <summary>
        /// Built from the raw text of every sale-term box, including the inactive type's, and
        /// passed through the store's Normalize. It does no validation itself. After a successful
        /// Complete, the active boxes already hold the rewritten values from
        /// NormalizeAndValidateSaleTerms.
        /// </summary>
        internal AccountRegistrationSaleTerms RegistrationSaleTerms
        {
            get
            {
                return AccountRegistrationSaleTermsStore.Normalize(new AccountRegistrationSaleTerms
                {
                    GoodsType = GoodsType,
                    Quantity = _quantityBox.Text,
                    Price = _priceBox.Text,
                    QuantityMin = _quantityMinBox.Text,
                    QuantityMax = _quantityMaxBox.Text,
                    DivisionUnit = _divisionUnitBox.Text,
                    DivisionPrice = _divisionPriceBox.Text
                });
            }
        }

        internal ProductRegistrationSettingsDialog(int accountIndex, AccountMarketplaceScope scope, int selectedServerCount, ListingTemplate referenceTemplate, ListingTemplate savedSaleTermsTemplate, string defaultMoneyUnit, string currentTitle, string currentCharacterName, string currentProductContent, string currentImagePath, bool darkTheme)
        {
            AccountMarketplaceScope normalizedScope = AccountMarketplaceScopeStore.Normalize(scope);
            _userGoods = MarketplaceTradeCategory.Normalize(normalizedScope.TradeCategory);
            _generalQuantityRequired = MarketplaceTradeCategory.RequiresGeneralQuantity(_userGoods);
            // Saved terms count as the source only when no reference template is given; if both
            // are passed, the reference template wins.
            bool usingSavedSaleTerms = referenceTemplate == null && savedSaleTermsTemplate != null;
            ListingTemplate sourceTemplate = referenceTemplate ?? savedSaleTermsTemplate;
            // Normalize is called on the object returned by Clone, not on sourceTemplate itself.
            ListingTemplate normalizedSource = sourceTemplate == null ? null : sourceTemplate.Clone();
            if (normalizedSource != null) normalizedSource.Normalize();
            // Uses the source's GamemoneyUnit when it is non-blank, otherwise defaultMoneyUnit,
            // with null treated as empty. For example, a blank template unit with default "만"
            // gives "만".
            string saleUnit = string.IsNullOrWhiteSpace(normalizedSource == null ? null : normalizedSource.GamemoneyUnit) ? (defaultMoneyUnit ?? "").Trim() : normalizedSource.GamemoneyUnit.Trim();
            // The suffix appears only when quantity is required and the unit is non-empty and not
            // exactly "1". For example, unit "만" gives " (만 단위)" on each quantity label, while
            // unit "1" gives none. The self-test checks for "만 단위".
            string saleUnitSuffix = _generalQuantityRequired && saleUnit.Length > 0 && !string.Equals(saleUnit, "1", StringComparison.Ordinal) ? " (" + saleUnit + " 단위)" : "";
            // Depends only on the reference template, so a dialog pre-filled from saved sale terms
            // still demands body text or a photo.
            _requiresStandaloneContent = referenceTemplate == null;
            _imagePath = currentImagePath ?? "";

            // Every color below is picked once from darkTheme; there is no later re-theming.
            Color backColor = darkTheme ? Color.FromArgb(18, 24, 34) : Color.White;
            Color controlColor = darkTheme ? Color.FromArgb(29, 36, 48) : Color.FromArgb(248, 250, 253);
            Color textColor = darkTheme ? Color.FromArgb(232, 239, 249) : Color.FromArgb(35, 44, 60);
            Color mutedText = darkTheme ? Color.FromArgb(164, 175, 191) : Color.FromArgb(82, 96, 116);
            Color borderColor = darkTheme ? Color.FromArgb(55, 67, 86) : Color.FromArgb(205, 214, 226);
            Color buttonColor = darkTheme ? Color.FromArgb(31, 40, 54) : Color.FromArgb(237, 241, 247);

            // accountIndex is zero-based for display, so 0 shows as account 1.
            Text = "계정 " + (accountIndex + 1) + " 신규 등록 상품정보 확인";
            UiLayoutHelper.ApplyApplicationIcon(this);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The self-test requires the client width to be exactly 700 and the height to be at
            // most 720, and every checked control must fit inside it.
            ClientSize = new Size(700, 710);
            Font = new Font("Malgun Gothic", 9.5F, FontStyle.Regular);
            BackColor = backColor;
            ForeColor = textColor;

            Label descriptionLabel = new Label
            {
                AutoSize = false,
                Location = new Point(20, 15),
                Size = new Size(660, 52),
                Text = "선택한 미등록 서버에 새 글을 만들기 전에 적용할 상품정보를 확인해 주세요." + Environment.NewLine + "사진·제목·캐릭터명·내용과 판매 조건은 계정 설정에 저장되어 다음 신규 등록에도 사용됩니다.",
                ForeColor = mutedText,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(descriptionLabel);

            Label scopeLabel = new Label
            {
                AutoSize = false,
                Location = new Point(20, 74),
                Size = new Size(660, 34),
                Text = "게임: " + normalizedScope.GameName + "  /  종류: " + MarketplaceTradeCategory.DisplayName(normalizedScope.TradeCategory) + "  /  등록 서버: " + Math.Max(0, selectedServerCount) + "개",
                BackColor = darkTheme ? Color.FromArgb(24, 34, 49) : Color.FromArgb(239, 245, 253),
                ForeColor = textColor,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 10, 0)
            };
            Controls.Add(scopeLabel);

            Label imageLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 123),
                Text = "등록 사진 (선택 사항, 5MB 미만)",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(imageLabel);
            // Read-only because the value only ever comes from the picker; RefreshImageText shows
            // just the file name, not the full path.
            _imageBox = new TextBox
            {
                Name = "ProductRegistrationImageBox",
                Location = new Point(20, 148),
                Size = new Size(452, 30),
                ReadOnly = true,
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_imageBox);
            Button selectImageButton = new Button
            {
                Text = "사진 선택",
                Location = new Point(480, 146),
                Size = new Size(98, 34),
                BackColor = buttonColor,
                ForeColor = textColor,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            selectImageButton.FlatAppearance.BorderColor = borderColor;
            // Cancelling the picker leaves the current path alone. If ValidateImageFile throws,
            // the exception message is shown and _imagePath keeps its previous value, because the
            // assignment comes after the check.
            selectImageButton.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = "신규 등록 상품 사진 선택";
                    dialog.Filter = "이미지 파일 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                    dialog.Multiselect = false;
                    dialog.CheckFileExists = true;
                    dialog.RestoreDirectory = true;
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        AccountImageStore.ValidateImageFile(dialog.FileName);
                        _imagePath = dialog.FileName;
                        RefreshImageText();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, "사진 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            };
            Controls.Add(selectImageButton);
            Button clearImageButton = new Button
            {
                Text = "사진 없음",
                Location = new Point(586, 146),
                Size = new Size(94, 34),
                BackColor = buttonColor,
                ForeColor = textColor,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            clearImageButton.FlatAppearance.BorderColor = borderColor;
            // Clearing stores an empty path, which RefreshImageText displays as the no-photo text.
            clearImageButton.Click += delegate { _imagePath = ""; RefreshImageText(); };
            Controls.Add(clearImageButton);
            Label imageHelp = new Label
            {
                AutoSize = false,
                Location = new Point(20, 184),
                Size = new Size(660, 24),
                Text = "사진이 있으면 상품 본문 맨 위에 먼저 업로드합니다.",
                ForeColor = mutedText
            };
            Controls.Add(imageHelp);

            Label titleLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 215),
                Text = "상품 제목",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(titleLabel);
            _titleBox = new TextBox
            {
                Name = "ProductRegistrationTitleBox",
                Location = new Point(20, 239),
                Size = new Size(660, 30),
                MaxLength = 100,
                Text = currentTitle ?? "",
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_titleBox);

            Label titleRule = new Label
            {
                AutoSize = false,
                Location = new Point(20, 274),
                Size = new Size(660, 24),
                Text = "허용 문자: 한글, 영문, 숫자, 공백, . , + ~ % /",
                ForeColor = darkTheme ? Color.FromArgb(255, 126, 135) : Color.FromArgb(210, 35, 45),
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold)
            };
            Controls.Add(titleRule);

            Label characterLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 308),
                Text = "판매자 캐릭터명",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(characterLabel);
            _characterBox = new TextBox
            {
                Name = "ProductRegistrationCharacterBox",
                Location = new Point(20, 332),
                Size = new Size(660, 30),
                MaxLength = 50,
                Text = currentCharacterName ?? "",
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_characterBox);
            Label characterHelp = new Label
            {
                AutoSize = false,
                Location = new Point(20, 367),
                Size = new Size(660, 24),
                Text = "선택한 모든 서버의 신규 글에 같은 판매자 캐릭터명이 적용됩니다.",
                ForeColor = mutedText
            };
            Controls.Add(characterHelp);

            Label goodsTypeLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 397),
                Text = "거래 유형",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(goodsTypeLabel);
            // The text depends on which template, if any, supplied the sale terms: none, saved
            // terms, or the reference template.
            Label saleSourceLabel = new Label
            {
                AutoSize = false,
                Location = new Point(246, 394),
                Size = new Size(434, 50),
                Text = normalizedSource == null
                    ? "기준 상품과 저장된 판매 조건이 없어 직접 입력합니다."
                    : (usingSavedSaleTerms ? "계정 설정에 저장된 판매 조건을 불러왔습니다." : "기준 상품의 판매 조건을 불러왔습니다. 필요한 경우 수정할 수 있습니다."),
                ForeColor = mutedText,
                TextAlign = ContentAlignment.MiddleRight
            };
            Controls.Add(saleSourceLabel);
            _goodsTypeBox = new StableComboBox
            {
                Name = "ProductRegistrationGoodsTypeBox",
                Location = new Point(20, 420),
                Size = new Size(210, 30),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = controlColor,
                ForeColor = textColor,
                FlatStyle = FlatStyle.Flat
            };
            _goodsTypeBox.Items.AddRange(new object[] { "일반 판매", "분할 판매" });
            Controls.Add(_goodsTypeBox);

            // The general and division controls share positions inside this panel (rows at y=0 and
            // y=52, columns at x=0 and x=340). Only visibility keeps them from overlapping, and
            // the height of 100 fits the two-row division layout.
            Panel saleTermsPanel = new Panel
            {
                Name = "ProductRegistrationSaleTermsPanel",
                Location = new Point(20, 456),
                Size = new Size(660, 100),
                BackColor = backColor
            };
            Label quantityLabel = new Label { AutoSize = true, Location = new Point(0, 0), Text = "판매수량" + saleUnitSuffix };
            _quantityBox = new TextBox
            {
                Name = "ProductRegistrationQuantityBox",
                Location = new Point(0, 22),
                Size = new Size(320, 28),
                Text = string.Equals(normalizedSource == null ? null : normalizedSource.GoodsType, "general", StringComparison.OrdinalIgnoreCase) ? normalizedSource.Quantity : "",
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            // When quantity is not required, the price pair takes the left column and the full 660
            // width, filling the row left empty by the hidden quantity pair.
            Label priceLabel = new Label { AutoSize = true, Location = new Point(_generalQuantityRequired ? 340 : 0, 0), Text = "판매금액 (1,000원 이상·10원 단위)" };
            _priceBox = new TextBox
            {
                Name = "ProductRegistrationPriceBox",
                Location = new Point(_generalQuantityRequired ? 340 : 0, 22),
                Size = new Size(_generalQuantityRequired ? 320 : 660, 28),
                Text = string.Equals(normalizedSource == null ? null : normalizedSource.GoodsType, "general", StringComparison.OrdinalIgnoreCase) ? normalizedSource.Price : "",
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Label minQuantityLabel = new Label { AutoSize = true, Location = new Point(0, 0), Text = "최소 판매수량" + saleUnitSuffix };
            _quantityMinBox = new TextBox
            {
                Name = "ProductRegistrationQuantityMinBox",
                Location = new Point(0, 22),
                Size = new Size(320, 28),
                Text = string.Equals(normalizedSource == null ? null : normalizedSource.GoodsType, "division", StringComparison.OrdinalIgnoreCase) ? normalizedSource.QuantityMin : "",
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Label maxQuantityLabel = new Label { AutoSize = true, Location = new Point(340, 0), Text = "최대 판매수량" + saleUnitSuffix };
            _quantityMaxBox = new TextBox
            {
                Name = "ProductRegistrationQuantityMaxBox",
                Location = new Point(340, 22),
                Size = new Size(320, 28),
                Text = string.Equals(normalizedSource == null ? null : normalizedSource.GoodsType, "division", StringComparison.OrdinalIgnoreCase) ? normalizedSource.QuantityMax : "",
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Label divisionUnitLabel = new Label { AutoSize = true, Location = new Point(0, 52), Text = "분할 단위" + saleUnitSuffix };
            _divisionUnitBox = new TextBox
            {
                Name = "ProductRegistrationDivisionUnitBox",
                Location = new Point(0, 73),
                Size = new Size(320, 27),
                Text = string.IsNullOrWhiteSpace(normalizedSource == null ? null : normalizedSource.DivisionUnit) ? "1" : normalizedSource.DivisionUnit,
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Label divisionPriceLabel = new Label { AutoSize = true, Location = new Point(340, 52), Text = "단위 판매금액 (100원 이상·10원 단위)" };
            _divisionPriceBox = new TextBox
            {
                Name = "ProductRegistrationDivisionPriceBox",
                Location = new Point(340, 73),
                Size = new Size(320, 27),
                Text = string.Equals(normalizedSource == null ? null : normalizedSource.GoodsType, "division", StringComparison.OrdinalIgnoreCase) ? normalizedSource.DivisionPrice : "",
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            // The array order must match the index test in RefreshSaleTermVisibility.
            _generalSaleControls = new Control[] { quantityLabel, _quantityBox, priceLabel, _priceBox };
            _divisionSaleControls = new Control[] { minQuantityLabel, _quantityMinBox, maxQuantityLabel, _quantityMaxBox, divisionUnitLabel, _divisionUnitBox, divisionPriceLabel, _divisionPriceBox };
            saleTermsPanel.Controls.AddRange(_generalSaleControls);
            saleTermsPanel.Controls.AddRange(_divisionSaleControls);
            Controls.Add(saleTermsPanel);
            // The handler is attached before SelectedIndex is set, so the assignment below raises
            // the change event and sets the initial visibility. Moving from -1 to 0 also counts as
            // a change.
            _goodsTypeBox.SelectedIndexChanged += delegate { RefreshSaleTermVisibility(); };
            _goodsTypeBox.SelectedIndex = string.Equals(normalizedSource == null ? null : normalizedSource.GoodsType, "division", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            Label contentLabel = new Label
            {
                AutoSize = true,
                Location = new Point(20, 561),
                Text = "상품 내용",
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            Controls.Add(contentLabel);
            _productContentBox = new TextBox
            {
                Name = "ProductRegistrationContentBox",
                Location = new Point(20, 583),
                Size = new Size(660, 54),
                Multiline = true,
                AcceptsReturn = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                MaxLength = 5000,
                Text = AccountProductContentStore.NormalizeContent(currentProductContent),
                BackColor = controlColor,
                ForeColor = textColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_productContentBox);
            Label contentHelp = new Label
            {
                AutoSize = false,
                Location = new Point(20, 641),
                Size = new Size(660, 22),
                Text = _requiresStandaloneContent
                    ? "기준 상품이 없습니다. 상품 내용 또는 사진 중 하나만 있으면 등록됩니다. 둘 다 있으면 사진이 맨 위에 들어갑니다."
                    : "사진은 맨 위, 내용은 그 아래에 들어갑니다. 비워 두면 기준 글의 본문을 유지합니다.",
                ForeColor = mutedText
            };
            Controls.Add(contentHelp);

            Button okButton = new Button
            {
                Text = "저장하고 계속",
                Location = new Point(378, 665),
                Size = new Size(172, 42),
                BackColor = Color.FromArgb(49, 104, 205),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold)
            };
            okButton.FlatAppearance.BorderSize = 0;
            // The OK button sets no DialogResult of its own; only Complete does, after every check
            // passes. Because it is also the AcceptButton, pressing Enter runs the same checks.
            okButton.Click += delegate { Complete(); };
            Controls.Add(okButton);
            Button cancelButton = new Button
            {
                Text = "취소",
                Location = new Point(558, 665),
                Size = new Size(122, 42),
                BackColor = buttonColor,
                ForeColor = textColor,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };
            cancelButton.FlatAppearance.BorderColor = borderColor;
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // Fills the read-only photo box from the initial path before the dialog is shown.
            RefreshImageText();
            Shown += delegate
            {
                _titleBox.Focus();
                _titleBox.SelectAll();
            };
            // Runs after every control has been added, so the helpers see the full control tree.
            UiLayoutHelper.ApplyRoundedButtonCards(this, 8);
            UiLayoutHelper.NormalizeButtons(this);
        }

        /// <summary>
        /// A whitespace-only path is treated the same as no photo. Resetting the selection
        /// afterwards leaves no text highlighted in the read-only box.
        /// </summary>
        private void RefreshImageText()
        {
            _imageBox.Text = string.IsNullOrWhiteSpace(_imagePath)
                ? "사진을 사용하지 않습니다."
                : System.IO.Path.GetFileName(_imagePath);
            _imageBox.SelectionStart = 0;
            _imageBox.SelectionLength = 0;
        }

        /// <summary>
        /// In division mode all eight division controls are shown and every general control is
        /// hidden. In general mode the price pair (indexes 2 and 3) is always shown, and the
        /// quantity pair only when _generalQuantityRequired. For example, a category that does not
        /// require quantity shows only the price label and box.
        /// </summary>
        private void RefreshSaleTermVisibility()
        {
            bool division = string.Equals(GoodsType, "division", StringComparison.Ordinal);
            for (int index = 0; index < _generalSaleControls.Length; index++)
                _generalSaleControls[index].Visible = !division && (_generalQuantityRequired || index >= 2);
            for (int index = 0; index < _divisionSaleControls.Length; index++)
                _divisionSaleControls[index].Visible = division;
        }

        /// <summary>
        /// NFKC folds full-width digits to ASCII, then commas and whitespace are removed. The rest
        /// must be ASCII digits only, must parse as a decimal, and must be above zero. For example,
        /// " 1,000 " gives "1000", "007" gives "7", and full-width "１２" gives "12". Empty input,
        /// "0", "1.5" and "-3" fail, as does a digit string too long for decimal, because TryParse
        /// returns false. On failure, normalized is "".
        /// </summary>
        internal static bool TryNormalizePositiveNumber(string value, out string normalized)
        {
            normalized = "";
            string normalizedInput = (value ?? "").Normalize(NormalizationForm.FormKC);
            string compact = Regex.Replace(normalizedInput, "[,\\s]+", "", RegexOptions.CultureInvariant);
            decimal number;
            if (!Regex.IsMatch(compact, "^[0-9]+$", RegexOptions.CultureInvariant) || !decimal.TryParse(compact, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number) || number <= 0) return false;
            // Formatting with "0" drops leading zeros and separators. Since the number is
            // positive, the result is never empty, so the length check after it never fails.
            normalized = number.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            return normalized.Length > 0;
        }

        /// <summary>
        /// Validates the raw sale-term text for one goods type and writes the normalized values
        /// onto the template. Every check comes before any write, so a false return leaves the
        /// template untouched and errorMessage holds the first failed rule. For division: min and
        /// max must be positive with min not above max, unit positive, and unit price at least 100
        /// and a multiple of 10. For general: quantity is checked only when the template's category
        /// requires it, and the price must be at least 1000 and a multiple of 10.
        /// </summary>
        internal static bool TryApplySaleTerms(ListingTemplate template, string goodsType, string quantity, string price, string quantityMin, string quantityMax, string divisionUnit, string divisionPrice, out string errorMessage)
        {
            errorMessage = "";
            if (template == null) { errorMessage = "상품정보가 없습니다."; return false; }
            // Any value other than "division" (case-insensitive), including null or an unknown
            // string, is treated as general.
            string normalizedType = string.Equals(goodsType, "division", StringComparison.OrdinalIgnoreCase) ? "division" : "general";
            // Read before the GoodsType overwrite so the division branch can tell whether the type
            // is changing.
            string priorType = template.GoodsType ?? "";
            if (string.Equals(normalizedType, "division", StringComparison.Ordinal))
            {
                string normalizedMin;
                if (!TryNormalizePositiveNumber(quantityMin, out normalizedMin)) { errorMessage = "최소 판매수량을 0보다 큰 숫자로 입력해 주세요."; return false; }
                string normalizedMax;
                if (!TryNormalizePositiveNumber(quantityMax, out normalizedMax)) { errorMessage = "최대 판매수량을 0보다 큰 숫자로 입력해 주세요."; return false; }
                decimal minimumQuantityValue = decimal.Parse(normalizedMin, System.Globalization.CultureInfo.InvariantCulture);
                decimal maximumQuantityValue = decimal.Parse(normalizedMax, System.Globalization.CultureInfo.InvariantCulture);
                // Compared as numbers, not strings, so "9" against "10" passes.
                if (minimumQuantityValue > maximumQuantityValue) { errorMessage = "최소 판매수량은 최대 판매수량보다 클 수 없습니다."; return false; }
                string normalizedUnit;
                if (!TryNormalizePositiveNumber(divisionUnit, out normalizedUnit)) { errorMessage = "분할 단위를 0보다 큰 숫자로 입력해 주세요."; return false; }
                string normalizedDivisionPrice;
                if (!TryNormalizePositiveNumber(divisionPrice, out normalizedDivisionPrice)) { errorMessage = "단위 판매금액을 숫자로 입력해 주세요."; return false; }
                decimal divisionPriceValue = decimal.Parse(normalizedDivisionPrice, System.Globalization.CultureInfo.InvariantCulture);
                // For example, "2,005" normalizes to 2005, and 2005 % 10 = 5, so it is rejected;
                // "2000" passes.
                if (divisionPriceValue < 100 || divisionPriceValue % 10 != 0) { errorMessage = "단위 판매금액은 100원 이상, 10원 단위로 입력해 주세요."; return false; }
                // General fields are cleared so the template carries only division terms.
                template.GoodsType = "division";
                template.Quantity = "";
                template.Price = "";
                template.QuantityMin = normalizedMin;
                template.QuantityMax = normalizedMax;
                template.DivisionUnit = normalizedUnit;
                template.DivisionPrice = normalizedDivisionPrice;
                // Discount settings are reset only when switching into division; a template that
                // was already division keeps its discount fields.
                if (!string.Equals(priorType, "division", StringComparison.OrdinalIgnoreCase))
                {
                    template.DiscountUse = false;
                    template.DiscountQuantity = "";
                    template.DiscountQuantityCount = "";
                    template.DiscountPrice = "0";
                }
                return true;
            }
            string normalizedQuantity = "";
            // The && short-circuits, so when the category does not require quantity the quantity
            // text is ignored and Quantity is written as "".
            if (MarketplaceTradeCategory.RequiresGeneralQuantity(template.UserGoods) && !TryNormalizePositiveNumber(quantity, out normalizedQuantity)) { errorMessage = "판매수량을 0보다 큰 숫자로 입력해 주세요."; return false; }
            string normalizedPrice;
            if (!TryNormalizePositiveNumber(price, out normalizedPrice)) { errorMessage = "판매금액을 숫자로 입력해 주세요."; return false; }
            decimal normalPriceValue = decimal.Parse(normalizedPrice, System.Globalization.CultureInfo.InvariantCulture);
            // For example, 990 fails the minimum and 1005 fails the step of 10, while "1,000"
            // passes as 1000.
            if (normalPriceValue < 1000 || normalPriceValue % 10 != 0) { errorMessage = "판매금액은 1,000원 이상, 10원 단위로 입력해 주세요."; return false; }
            template.GoodsType = "general";
            template.Quantity = normalizedQuantity;
            template.Price = normalizedPrice;
            template.QuantityMin = "";
            template.QuantityMax = "";
            // Division fields are reset and the division unit goes back to "1", matching the
            // default the constructor shows. Discounts are always reset on the general path.
            template.DivisionUnit = "1";
            template.DivisionPrice = "";
            template.DiscountUse = false;
            template.DiscountQuantity = "";
            template.DiscountQuantityCount = "";
            template.DiscountPrice = "0";
            return true;
        }

        /// <summary>
        /// Runs TryApplySaleTerms against the current box text and turns a failure into an
        /// InvalidOperationException carrying the same message. The quantity rule follows the
        /// passed template's UserGoods, not this dialog's category.
        /// </summary>
        internal void ApplySaleTerms(ListingTemplate template)
        {
            string message;
            if (!TryApplySaleTerms(template, GoodsType, _quantityBox.Text, _priceBox.Text, _quantityMinBox.Text, _quantityMaxBox.Text, _divisionUnitBox.Text, _divisionPriceBox.Text, out message)) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// True when the normalized content is non-empty or the image path is non-blank; the file
        /// itself is not checked here.
        /// </summary>
        internal static bool HasStandaloneRegistrationContent(string productContent, string imagePath)
        {
            return AccountProductContentStore.NormalizeContent(productContent).Length > 0 ||
                   !string.IsNullOrWhiteSpace(imagePath);
        }

        /// <summary>
        /// Builds dialogs that are never shown and returns false at the first failed check. First,
        /// a money-category dialog with no templates: it must default to general with all four
        /// general controls visible, the division controls hidden and the "만 단위" suffix present,
        /// then switch to division when index 1 is selected. Next, a dialog with a division
        /// reference template must be pre-filled with its four values and keep the content box
        /// above y=650. Last, an item dialog must hide the quantity pair and widen the price box.
        /// The test also checks the three HasStandaloneRegistrationContent cases.
        /// </summary>
        internal static bool VerifyLayoutForSelfTest()
        {
            var getControlState = typeof(Control).GetMethod("GetState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Visible reports false for every control of a form that has never been shown, so the
            // control's own visibility flag is read through the non-public GetState, or on Mono
            // through its VisibleInternal. If neither is found, every control counts as hidden and
            // the self-test fails.
            var monoVisibleInternal = typeof(Control).GetProperty("VisibleInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            bool IsVisible(Control control) { return control != null && (getControlState != null ? (bool)getControlState.Invoke(control, new object[] { 2 }) : monoVisibleInternal != null && (bool)monoVisibleInternal.GetValue(control, null)); }

            var scope = new AccountMarketplaceScope { GameName = "아이온2", GameCode = "5799", TradeCategory = "money" };
            using (var dialog = new ProductRegistrationSettingsDialog(0, scope, 3, null, null, "만", "테스트 상품", "판매자", "테스트 내용", "", false))
            {
                var controls = new Control[] { dialog._goodsTypeBox, dialog._quantityBox, dialog._priceBox, dialog._quantityMinBox, dialog._quantityMaxBox, dialog._divisionUnitBox, dialog._divisionPriceBox, dialog._productContentBox };
                // Each listed control must lie fully inside the client area, and GoodsType must
                // start as general because there is no source template.
                if (dialog.ClientSize.Width != 700 || dialog.ClientSize.Height > 720 || controls.Any(control => control == null || control.Left < 0 || control.Top < 0 || control.Right > dialog.ClientSize.Width || control.Bottom > dialog.ClientSize.Height) || dialog.GoodsType != "general" || dialog._generalSaleControls.Any(control => !IsVisible(control)) || dialog._divisionSaleControls.Any(IsVisible) || !dialog._generalSaleControls[0].Text.Contains("만 단위")) return false;
                dialog._goodsTypeBox.SelectedIndex = 1;
                if (dialog.GoodsType != "division" || dialog._generalSaleControls.Any(IsVisible) || dialog._divisionSaleControls.Any(control => !IsVisible(control))) return false;

                var divisionTemplate = new ListingTemplate { GameCode = "5799", GameText = "아이온2", ServerCode = "23764", ServerText = "나니아(천족)", UserGoods = "money", GoodsType = "division", GamemoneyUnit = "만", QuantityMin = "10", QuantityMax = "100", DivisionUnit = "5", DivisionPrice = "2000", UserTitle = "기준 상품", UserText = "<p>기준 내용</p>" };
                using (var divisionDialog = new ProductRegistrationSettingsDialog(0, scope, 2, divisionTemplate, null, "만", "테스트 상품", "판매자", "", "", true))
                {
                    if (divisionDialog.GoodsType != "division" || divisionDialog._quantityMinBox.Text != "10" || divisionDialog._quantityMaxBox.Text != "100" || divisionDialog._divisionUnitBox.Text != "5" || divisionDialog._divisionPriceBox.Text != "2000" || !divisionDialog._divisionSaleControls.All(IsVisible) || divisionDialog._productContentBox.Bottom >= 650) return false;
                    var itemScope = new AccountMarketplaceScope { GameName = "아이온2", GameCode = "5799", TradeCategory = "item" };
                    using (var itemDialog = new ProductRegistrationSettingsDialog(0, itemScope, 1, null, null, "1", "아이템 상품", "판매자", "아이템 내용", "", false))
                    {
                        if (itemDialog.GoodsType != "general" || IsVisible(itemDialog._generalSaleControls[0]) || IsVisible(itemDialog._generalSaleControls[1]) || !IsVisible(itemDialog._generalSaleControls[2]) || !IsVisible(itemDialog._generalSaleControls[3]) || itemDialog._priceBox.Left != 0 || itemDialog._priceBox.Width != 660 || HasStandaloneRegistrationContent("", "") || !HasStandaloneRegistrationContent("테스트 내용", "") || !HasStandaloneRegistrationContent("", "C:\\temp\\product.png")) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the active goods type's boxes against a scratch template, so the caller's data
        /// is never touched. The probe's UserGoods comes from _userGoods, which makes the quantity
        /// rule match the visible layout. Because the probe's prior type equals the new type, the
        /// discount reset on a type change does not matter here. On success only the active type's
        /// boxes are rewritten, for example "1,000" becomes "1000" in the price box.
        /// </summary>
        private bool NormalizeAndValidateSaleTerms(out string errorMessage, out Control invalidControl)
        {
            ListingTemplate probe = new ListingTemplate { GoodsType = GoodsType, UserGoods = _userGoods };
            if (!TryApplySaleTerms(probe, GoodsType, _quantityBox.Text, _priceBox.Text, _quantityMinBox.Text, _quantityMaxBox.Text, _divisionUnitBox.Text, _divisionPriceBox.Text, out errorMessage))
            {
                // Maps the error to a box by the message's first word, so it depends on the
                // message texts in TryApplySaleTerms. Messages that match no prefix, such as the
                // unit-price ones, fall through to the division price box.
                invalidControl = errorMessage.StartsWith("판매수량", StringComparison.Ordinal) ? _quantityBox : errorMessage.StartsWith("판매금액", StringComparison.Ordinal) ? _priceBox : errorMessage.StartsWith("최소", StringComparison.Ordinal) ? _quantityMinBox : errorMessage.StartsWith("최대", StringComparison.Ordinal) ? _quantityMaxBox : errorMessage.StartsWith("분할", StringComparison.Ordinal) ? _divisionUnitBox : _divisionPriceBox;
                return false;
            }
            if (string.Equals(GoodsType, "division", StringComparison.Ordinal))
            {
                _quantityMinBox.Text = probe.QuantityMin;
                _quantityMaxBox.Text = probe.QuantityMax;
                _divisionUnitBox.Text = probe.DivisionUnit;
                _divisionPriceBox.Text = probe.DivisionPrice;
            }
            else
            {
                _quantityBox.Text = probe.Quantity;
                _priceBox.Text = probe.Price;
            }
            invalidControl = null;
            return true;
        }

        /// <summary>
        /// Checks run in order: photo, title, character name, standalone content, then sale terms.
        /// The first failure shows a message and returns, leaving the dialog open with DialogResult
        /// unset.
        /// </summary>
        private void Complete()
        {
            if (!string.IsNullOrWhiteSpace(ImagePath))
            {
                // The photo is checked again here because the file was only validated when picked
                // and may have changed since.
                try { AccountImageStore.ValidateImageFile(ImagePath); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "사진 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            string normalized = ProductTitle;
            if (normalized.Length == 0)
            {
                MessageBox.Show(this, "상품 제목을 입력해 주세요.", "제목 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _titleBox.Focus();
                return;
            }
            // If normalization changed the title beyond trimming, the cleaned title is put into
            // the box and the dialog stops so the user can review it. The next press then compares
            // the new box text again.
            if (!string.Equals(normalized, _titleBox.Text.Trim(), StringComparison.Ordinal))
            {
                _titleBox.Text = normalized;
                _titleBox.Focus();
                _titleBox.SelectAll();
                MessageBox.Show(this, "사이트에서 허용하지 않는 문자 또는 문자 조합을 정리했습니다." + Environment.NewLine + "수정된 제목을 다시 확인한 뒤 [저장하고 계속]을 눌러 주세요.", "사용할 수 없는 문자", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string normalizedCharacter = CharacterName;
            if (normalizedCharacter.Length == 0)
            {
                MessageBox.Show(this, "판매자 캐릭터명을 입력해 주세요.", "캐릭터명 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _characterBox.Focus();
                return;
            }
            // Normalized values are written back before the content check, so the properties and
            // the visible text agree once the dialog closes.
            _titleBox.Text = normalized;
            _characterBox.Text = normalizedCharacter;
            _productContentBox.Text = ProductContent;
            // Applies only without a reference template; with one, empty content is accepted here.
            if (_requiresStandaloneContent && !HasStandaloneRegistrationContent(ProductContent, ImagePath))
            {
                MessageBox.Show(this, "기준 상품이 없으므로 상품 내용 또는 사진 중 하나를 입력·선택해 주세요.", "신규 등록 콘텐츠 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _productContentBox.Focus();
                return;
            }
            string saleTermError; Control saleTermInvalidControl;
            if (!NormalizeAndValidateSaleTerms(out saleTermError, out saleTermInvalidControl))
            {
                MessageBox.Show(this, saleTermError, "판매 조건 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (saleTermInvalidControl != null) saleTermInvalidControl.Focus();
                return;
            }
            // Setting DialogResult before Close is what tells the caller that every check passed.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
