/*
 * Edits the latest-release record (version, download URL, SHA-256, byte size, notice text),
 * prefilled from currentRelease, and returns it through Release. The controls sit in a ten-row,
 * two-column TableLayoutPanel, and the rows are filled in order from title to buttons. The hash
 * button lets the user pick an .exe or .zip file and fills the SHA-256 and size boxes from that
 * file's contents. Save parses the size, builds a ProductReleaseInfo and calls its Validate
 * method. Only if Validate does not throw does the dialog set Release and close with OK. Otherwise
 * the ProductAuthException message is shown in the status label and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>Firebase에 배포한 최신 업데이트 파일의 버전·주소·검증값·안내 문구를 저장합니다.</summary>
    internal sealed class ProductReleaseSettingsDialog : Form
    {
        /// <summary>
        /// Stays null unless CompleteRelease finishes without an exception, so after Cancel the
        /// caller sees null.
        /// </summary>
        internal ProductReleaseInfo Release { get; private set; }
        private readonly TextBox _versionBox;
        private readonly TextBox _downloadUrlBox;
        private readonly TextBox _sha256Box;
        private readonly TextBox _sizeBytesBox;
        private readonly TextBox _messageBox;
        private readonly Label _statusLabel;
        internal ProductReleaseSettingsDialog(ProductReleaseInfo currentRelease)
        {
            Text = "배포 버전 설정"; UiLayoutHelper.ApplyApplicationIcon(this); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(760, 620); Font = new Font("Malgun Gothic", 9.5F); BackColor = Color.White; AutoScaleMode = AutoScaleMode.Dpi;

            TableLayoutPanel layout = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(22), ColumnCount=2, RowCount=10 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,135)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // The ten row styles are: title 48, guidance 88, four field rows of 45 (rows 2 to 5),
            // notice 106, current version 42, status filling the rest, and buttons 48. They must
            // match the row indexes used below.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,88));
            for(int i=0;i<4;i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute,45));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute,106)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,42)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,48)); Controls.Add(layout);

            Label title=new Label{Dock=DockStyle.Fill,Text="프로그램 최신 배포 버전",Font=new Font("Malgun Gothic",17F,FontStyle.Bold),ForeColor=Color.FromArgb(49,104,205),TextAlign=ContentAlignment.MiddleLeft}; layout.Controls.Add(title,0,0); layout.SetColumnSpan(title,2);
            Label guidance=new Label{Dock=DockStyle.Fill,Text="Firebase Hosting의 /downloads/ 아래에 EXE 또는 ZIP을 올린 뒤 버전·주소·SHA-256·실제 바이트 수를 저장하세요.\r\n사용자는 로그인 및 실행 중에 새 버전을 확인합니다. 실행 중 업데이트를 승인하면 검증된 파일만 받아 작업을 정상 종료한 뒤 새 버전으로 자동 재시작합니다.",ForeColor=Color.FromArgb(66,75,90),TextAlign=ContentAlignment.MiddleLeft}; layout.Controls.Add(guidance,0,1); layout.SetColumnSpan(guidance,2);
            // A null release or a blank stored version falls back to the running version's text.
            AddReleaseLabel(layout,2,"최신 버전"); _versionBox=new TextBox{Dock=DockStyle.Fill,Margin=new Padding(4,7,4,6),MaxLength=32,Text=string.IsNullOrWhiteSpace(currentRelease!=null?currentRelease.LatestVersion:null)?ProductApplicationVersion.CurrentText:currentRelease.LatestVersion}; layout.Controls.Add(_versionBox,1,2);
            AddReleaseLabel(layout,3,"다운로드 주소"); _downloadUrlBox=new TextBox{Dock=DockStyle.Fill,Margin=new Padding(4,7,4,6),MaxLength=2048,Text=(currentRelease!=null?currentRelease.DownloadUrl:null)??""}; layout.Controls.Add(_downloadUrlBox,1,3);
            // Lower casing makes typed or pasted hex match the lowercase digest written by the
            // file button, and 64 characters is a 32-byte SHA-256 in hex.
            AddReleaseLabel(layout,4,"SHA-256"); _sha256Box=new TextBox{Dock=DockStyle.Fill,Margin=new Padding(4,7,4,6),MaxLength=64,CharacterCasing=CharacterCasing.Lower,Text=(currentRelease!=null?currentRelease.Sha256:null)??""};
            TableLayoutPanel hashPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty}; hashPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); hashPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,154));
            Button fileHashButton=new Button{Dock=DockStyle.Fill,Text="파일 선택 · 계산",Margin=new Padding(8,5,4,5)}; fileHashButton.Click+=delegate{CalculatePackageVerificationValues();}; hashPanel.Controls.Add(_sha256Box,0,0); hashPanel.Controls.Add(fileHashButton,1,0); layout.Controls.Add(hashPanel,1,4);
            // A size of zero or less shows an empty box, which CompleteRelease reads back as 0.
            AddReleaseLabel(layout,5,"파일 크기 (bytes)"); _sizeBytesBox=new TextBox{Dock=DockStyle.Fill,Margin=new Padding(4,7,4,6),MaxLength=12,Text=currentRelease!=null&&currentRelease.SizeBytes>0?currentRelease.SizeBytes.ToString(CultureInfo.InvariantCulture):""}; layout.Controls.Add(_sizeBytesBox,1,5);
            AddReleaseLabel(layout,6,"업데이트 안내"); _messageBox=new TextBox{Dock=DockStyle.Fill,Margin=new Padding(4,6,4,6),MaxLength=500,Multiline=true,ScrollBars=ScrollBars.Vertical,Text=(currentRelease!=null?currentRelease.Message:null)??""}; layout.Controls.Add(_messageBox,1,6);
            // A default UpdatedAtUtc means no saved time is known, so the saved-time part is left
            // off. Otherwise the time is shown in local time.
            Label current=new Label{Dock=DockStyle.Fill,Text="현재 실행 중인 버전: v"+ProductApplicationVersion.CurrentText+(currentRelease!=null&&currentRelease.UpdatedAtUtc!=default(DateTime)?"   ·   서버 저장 시각: "+currentRelease.UpdatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"):""),Font=new Font("Malgun Gothic",9.5F,FontStyle.Bold),ForeColor=Color.FromArgb(49,104,205),TextAlign=ContentAlignment.MiddleLeft}; layout.Controls.Add(current,0,7); layout.SetColumnSpan(current,2);
            _statusLabel=new Label{Dock=DockStyle.Fill,Text="다운로드 정보를 입력할 때는 web.app/downloads 주소, 64자리 SHA-256, 1~50MB의 정확한 바이트 수가 모두 필요합니다.",ForeColor=Color.FromArgb(75,84,98),TextAlign=ContentAlignment.TopLeft}; layout.Controls.Add(_statusLabel,0,8); layout.SetColumnSpan(_statusLabel,2);
            FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Padding=new Padding(0,6,0,0)};
            Button cancel=new Button{Text="취소",Size=new Size(104,38),DialogResult=DialogResult.Cancel,Margin=new Padding(8,0,0,0)}; Button save=new Button{Text="배포 버전 저장",Size=new Size(140,38),BackColor=Color.FromArgb(49,104,205),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Margin=Padding.Empty}; save.FlatAppearance.BorderSize=0; save.Click+=delegate{CompleteRelease();}; buttons.Controls.Add(cancel); buttons.Controls.Add(save); layout.Controls.Add(buttons,0,9); layout.SetColumnSpan(buttons,2); AcceptButton=save; CancelButton=cancel;
            Shown+=delegate { UiLayoutHelper.NormalizeButtons(this); _versionBox.Focus(); _versionBox.SelectAll(); };
        }

        /// <summary>
        /// Puts a bold caption in column 0 of the given row, beside the field added to column 1.
        /// </summary>
        private static void AddReleaseLabel(TableLayoutPanel layout,int row,string text) { layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text=text,Font=new Font("Malgun Gothic",9.5F,FontStyle.Bold),ForeColor=Color.FromArgb(58,66,80),TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0,0,8,0)},0,row); }

        private void CalculatePackageVerificationValues()
        {
            using (var picker=new OpenFileDialog()) {
                picker.Title="배포할 업데이트 파일 선택";
                picker.Filter="업데이트 파일 (*.exe;*.zip)|*.exe;*.zip";
                picker.CheckFileExists=true; picker.CheckPathExists=true; picker.Multiselect=false; picker.RestoreDirectory=true;
                // Cancelling the picker leaves the hash and size boxes unchanged.
                if(picker.ShowDialog(this)!=DialogResult.OK) return;
                try {
                    // The filter does not stop a typed file name with another extension, so the
                    // extension is checked again. Lowercasing first lets ".EXE" or ".Zip" pass.
                    string extension=Path.GetExtension(picker.FileName).ToLowerInvariant();
                    // A ProductAuthException is shown as is by the first catch, while any other
                    // failure, such as an I/O error, gets the "could not calculate" prefix.
                    if(!string.Equals(extension,".exe",StringComparison.Ordinal) && !string.Equals(extension,".zip",StringComparison.Ordinal)) throw new ProductAuthException("EXE 또는 ZIP 파일만 선택할 수 있습니다.",true,false);
                    string hash;
                    long length;
                    // The stream is opened read-only and allows other readers while it hashes the
                    // file from start to end.
                    using(FileStream stream=new FileStream(picker.FileName,FileMode.Open,FileAccess.Read,FileShare.Read,81920,FileOptions.SequentialScan)) {
                        // The size and the hash both come from this one open stream, and the size
                        // is checked before any bytes are hashed, so a file of a rejected size is
                        // never read.
                        length=stream.Length;
                        if(!ProductUpdatePackageSecurity.IsAllowedPackageSize(length)) throw new ProductAuthException("배포 파일은 1바이트 이상 50MB 이하만 허용됩니다.",true,false);
                        using(SHA256 sha=SHA256.Create()) {
                            byte[] digest=sha.ComputeHash(stream);
                            System.Text.StringBuilder builder=new System.Text.StringBuilder(digest.Length*2);
                            // Each digest byte becomes two lowercase hex digits (0x0A gives "0a"),
                            // so the 32 bytes give 64 characters.
                            for(int i=0;i<digest.Length;i++) builder.Append(digest[i].ToString("x2",CultureInfo.InvariantCulture));
                            hash=builder.ToString();
                        }
                    }
                    // Both boxes are written only after hashing succeeds, so a failure leaves the
                    // earlier values in place.
                    _sha256Box.Text=hash; _sizeBytesBox.Text=length.ToString(CultureInfo.InvariantCulture);
                    _statusLabel.Text=Path.GetFileName(picker.FileName)+"의 SHA-256과 실제 바이트 수를 계산했습니다. 같은 파일을 Hosting에 올려 주세요.";
                    _statusLabel.ForeColor=Color.FromArgb(38,128,75);
                } catch (ProductAuthException error) { _statusLabel.Text=error.Message; _statusLabel.ForeColor=Color.FromArgb(190,54,54); }
                catch (Exception error) { _statusLabel.Text="파일 검증값을 계산하지 못했습니다: "+error.Message; _statusLabel.ForeColor=Color.FromArgb(190,54,54); }
            }
        }

        private void CompleteRelease()
        {
            try {
                // The text is trimmed, so surrounding spaces are accepted, and an empty box means
                // size 0, which is left for Validate to judge.
                string sizeText=(_sizeBytesBox.Text??"").Trim();
                long sizeBytes=0;
                // NumberStyles.None accepts digits only: "1,024", "+5" and "-5" all fail, and so
                // does any value too large for a long.
                if(sizeText.Length>0 && !long.TryParse(sizeText,NumberStyles.None,CultureInfo.InvariantCulture,out sizeBytes)) throw new ProductAuthException("파일 크기는 쉼표 없이 실제 바이트 수만 입력해 주세요.",true,false);
                // The text fields are passed exactly as entered.
                var release=new ProductReleaseInfo { LatestVersion=_versionBox.Text, DownloadUrl=_downloadUrlBox.Text, Sha256=_sha256Box.Text, SizeBytes=sizeBytes, Message=_messageBox.Text };
                // Only a ProductAuthException thrown here is caught. Release and DialogResult are
                // set only when Validate returns normally.
                release.Validate();
                Release=release; DialogResult=DialogResult.OK; Close();
            } catch (ProductAuthException error) { _statusLabel.Text=error.Message; _statusLabel.ForeColor=Color.FromArgb(190,54,54); }
        }
    }
}
