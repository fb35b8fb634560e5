namespace MelleRix.WordEngine
{
    /// <summary>
    /// Các mục chuẩn hóa mà một lượt StandardizeDocument được phép chạy (4 ô chọn "Các mục chuẩn
    /// hóa" ở khung tác vụ). Mỗi bước của StandardizeDocument kiểm tra cờ của mình; các bước khối
    /// Tiêu đề và Chữ ký cần cả Typography lẫn Tables.
    /// </summary>
    public class StandardizeOptions
    {
        /// <summary>Khổ giấy, lề trang; kèm dọn trang trắng cuối văn bản.</summary>
        public bool PageSetup { get; set; }

        /// <summary>Phông chữ, cỡ chữ, giãn dòng và định dạng theo thành phần.</summary>
        public bool Typography { get; set; }

        /// <summary>Bảng biểu; cùng Typography cho phép tái tạo khối Tiêu đề và Chữ ký.</summary>
        public bool Tables { get; set; }

        /// <summary>Đánh số trang.</summary>
        public bool PageNumbers { get; set; }

        /// <summary>
        /// True when no item is selected, so a run would change nothing.
        /// </summary>
        public bool IsEmpty
        {
            get { return !PageSetup && !Typography && !Tables && !PageNumbers; }
        }

        /// <summary>
        /// Every item on. A new instance is returned each time, so a caller that changes it does
        /// not change the default used by others (StandardizeDocument falls back to this when it
        /// gets null).
        /// </summary>
        public static StandardizeOptions All
        {
            get
            {
                return new StandardizeOptions
                {
                    PageSetup = true,
                    Typography = true,
                    Tables = true,
                    PageNumbers = true
                };
            }
        }
    }
}
