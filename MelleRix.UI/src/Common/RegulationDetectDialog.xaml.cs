/*
 * Shows which formatting regulation was detected for a document, along with the issuing agency and
 * document number, and asks the user whether to apply it. Each regulation also gets fixed summary
 * texts for its typography and margins. ShowDetectResult builds the dialog, can attach a native
 * owner window, and blocks until the window closes. It then returns Applied, which only the apply
 * button sets to true.
 */
using System;
using System.Windows;
using MelleRix.Core.Enums;

namespace MelleRix.UI.Common
{
    public partial class RegulationDetectDialog : Window
    {
        public bool Applied { get; private set; }

        public RegulationDetectDialog()
        {
            InitializeComponent();
        }

        public RegulationDetectDialog(RulePackType rulePack, string agency = null, string docNumber = null)
        {
            InitializeComponent();
            Applied = false;

            // A null or empty detection result shows a placeholder instead of a blank field.
            txtAgency.Text = string.IsNullOrEmpty(agency) ? "(Được nhận diện tự động từ tài liệu)" : agency;
            txtDocNumber.Text = string.IsNullOrEmpty(docNumber) ? "(Được nhận diện tự động từ tài liệu)" : docNumber;

            // Each case fills the name, typography and margin texts together, so a new pack needs
            // all three strings. ND30_2020 and any pack without its own case use the default
            // texts.
            switch (rulePack)
            {
                case RulePackType.HD05_VPTW:
                    txtRegulationName.Text = "Văn bản Đảng bộ (Hướng dẫn 05-HD/VPTW)";
                    txtTypography.Text = "Font Times New Roman 14pt, Dãn dòng Exactly 20pt, Cách đoạn 0pt, Trích yếu 5 gạch";
                    txtMargins.Text = "Trên 20, Dưới 20, Trái 30, Phải 15 mm (Chuẩn HĐ 05)";
                    break;

                case RulePackType.TT68_2023_BQP:
                    txtRegulationName.Text = "Văn bản Quân đội (Thông tư 68/2023/TT-BQP)";
                    txtTypography.Text = "Font Times New Roman 14pt, Dãn dòng 1.15 lines, Cấp bậc quân hàm, Độ Mật/Khẩn";
                    txtMargins.Text = "Trên 20, Dưới 20, Trái 30, Phải 15 mm (Chuẩn TT 68 BQP)";
                    break;

                case RulePackType.HD29_TWDTN:
                    txtRegulationName.Text = "Văn bản Đoàn TNCS Hồ Chí Minh (Hướng dẫn 29-HD/TWĐTN-VP)";
                    txtTypography.Text = "Font Times New Roman 14pt, Tiêu đề Đoàn 15pt, Tên loại 16pt, Thụt dòng 1,27cm, Cách đoạn tối đa 6pt";
                    txtMargins.Text = "Trên 20, Dưới 20, Trái 30, Phải 20 mm (Chuẩn HD 29)";
                    break;

                case RulePackType.CAND_TT26_BCA:
                    txtRegulationName.Text = "Văn bản Công an nhân dân (Thông tư 26/2019/TT-BCA, VBHN 08/VBHN-BCA)";
                    txtTypography.Text = "Trình bày theo Điều 8, 9 NĐ 30: Times New Roman 14pt, giãn dòng 1.15, cách đoạn 6pt; ghi cấp bậc hàm trước họ tên người ký";
                    txtMargins.Text = "Trên 20, Dưới 20, Trái 30, Phải 15 mm (theo NĐ 30)";
                    break;

                case RulePackType.CONGDOAN_QD933_TLD:
                    txtRegulationName.Text = "Văn bản Công đoàn Việt Nam (Quyết định 933/QĐ-TLĐ)";
                    txtTypography.Text = "Times New Roman 14pt, giãn dòng 1.15, cách đoạn 6pt; căn cứ ban hành chữ đứng; Chương in thường, tên chương in hoa";
                    txtMargins.Text = "Trên 20, Dưới 20, Trái 30, Phải 15 mm (QĐ 933: trên, dưới 20-25; trái 30-35; phải 15-20)";
                    break;

                default:
                    txtRegulationName.Text = "Hành chính Nhà nước (Nghị định 30/2020/NĐ-CP)";
                    txtTypography.Text = "Font Times New Roman 14pt, Dãn dòng 1.15 lines, Cách đoạn 6pt, Thụt dòng 10mm";
                    txtMargins.Text = "Trên 20, Dưới 20, Trái 30, Phải 15-20 mm (Chuẩn NĐ 30)";
                    break;
            }
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            Applied = true;
            // Setting DialogResult ends the ShowDialog call. WPF throws here if the window was
            // opened with Show rather than ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Applied = false;
            this.DialogResult = false;
            this.Close();
        }

        public static bool ShowDetectResult(RulePackType rulePack, string agency = null, string docNumber = null, IntPtr? ownerHwnd = null)
        {
            var dialog = new RegulationDetectDialog(rulePack, agency, docNumber);
            // A null or zero handle skips ownership. Any failure to attach the owner is swallowed,
            // and the dialog still opens unowned.
            if (ownerHwnd.HasValue && ownerHwnd.Value != IntPtr.Zero)
            {
                try
                {
                    new System.Windows.Interop.WindowInteropHelper(dialog).Owner = ownerHwnd.Value;
                }
                catch
                {
                    // Silent fallback
                }
            }
            dialog.ShowDialog();
            // Read only after ShowDialog returns. Closing from the title bar leaves Applied false,
            // the same as the close button.
            return dialog.Applied;
        }
    }
}
