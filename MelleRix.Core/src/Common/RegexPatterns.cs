using System;
using System.Text.RegularExpressions;

namespace MelleRix.Core.Common
{
    /// <summary>
    /// Tập hợp các biểu thức chính quy (Regex) được compile sẵn trên toàn MelleRix.
    /// Gom tập trung giúp tránh lặp lại code và dễ bảo trì, tốc độ xử lý tài liệu lớn.
    /// Các mẫu được thiết kế tương đồng với quy định trình bày văn bản mới nhất của các cơ quan Bộ/Ngành.
    /// </summary>
    public static class RegexPatterns
    {
        /// <summary>
        /// Every pattern below shares these options, so all matching is case-insensitive; Compiled
        /// trades a slower first construction for faster repeated matching over large documents.
        /// </summary>
        private const RegexOptions CommonOptions = 
            RegexOptions.IgnoreCase |       // Không phân biệt chữ hoa, chữ thường
            RegexOptions.Compiled;          // Biên dịch thành mã MSIL để tăng tốc

        /// <summary>
        /// Kiểm tra một dòng có phải chỉ là chức vụ người ký đứng riêng hay không:
        /// toàn bộ dòng khớp chức vụ, hoặc dòng ngắn viết in hoa, không chứa dấu câu/ngắt dòng.
        /// </summary>
        public static bool IsStandaloneSignPosition(string text)
        {
            // Null, empty or whitespace-only lines are never a standalone signer title.
            if (string.IsNullOrWhiteSpace(text)) return false;
            string trimmed = text.Trim();
            // SignPosition is anchored at the start, so the title must open the trimmed line; text
            // before it makes the line fail here.
            Match match = SignPosition.Match(trimmed);
            if (!match.Success) return false;
            // The whole line is the title itself, e.g. "GIÁM ĐỐC", with nothing after it.
            if (match.Value.Trim().Length == trimmed.Length) return true;
            // Otherwise a title followed by more words still counts only when the line is at most
            // 100 characters, entirely upper case and free of sentence punctuation or breaks, so
            // "CHỦ TỊCH UBND TỈNH" passes but "Chủ tịch đã ký." does not.
            return trimmed.Length <= 100
                && trimmed == trimmed.ToUpperInvariant()
                && !Regex.IsMatch(trimmed, @"[.;:!?\r\n\v\a]");
        }

        // ==========================================
        // 1. PHÁT HIỆN QUỐC HIỆU VÀ TIỀN TỐ (HEADER)
        // ==========================================
        
        /// <summary>
        /// Quốc hiệu "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM"
        /// </summary>
        public static readonly Regex NationalHeader = new Regex(
            @"CỘNG\s+HÒA\s+XÃ\s+HỘI\s+CHỦ\s+NGHĨA\s+VIỆT\s+NAM",
            CommonOptions);

        /// <summary>
        /// Tiêu ngữ "Độc lập - Tự do - Hạnh phúc" (bao gồm dấu gạch ngang, dấu gạch nối dài)
        /// </summary>
        public static readonly Regex Motto = new Regex(
            @"Độc\s+lập\s*[-–—]\s*Tự\s+do\s*[-–—]\s*Hạnh\s+phúc",
            CommonOptions);

        // ==========================================
        // 2. PHÁT HIỆN ĐƠN VỊ TIỀN TỐ TRÌNH BÀY (SPECIAL HEADERS)
        // ==========================================

        /// <summary>
        /// Tiền tố của Đảng Cộng sản Việt Nam
        /// </summary>
        public static readonly Regex PartyHeader = new Regex(
            @"ĐẢNG\s+CỘNG\s+SẢN\s+VIỆT\s+NAM",
            CommonOptions);

        /// <summary>
        /// Tiền tố của Đoàn Thanh niên Cộng sản Hồ Chí Minh (hoặc TNCS)
        /// </summary>
        public static readonly Regex YouthUnionHeader = new Regex(
            @"ĐOÀN\s+(?:TNCS|THANH\s+NIÊN\s+CỘNG\s+SẢN)\s+HỒ\s+CHÍ\s+MINH",
            CommonOptions);

        // ==========================================
        // 3. TÊN CƠ QUAN BAN HÀNH / CÔNG AN NHÂN DÂN
        // ==========================================

        /// <summary>
        /// Phiên bản riêng cho cơ quan quân đội, công an và quốc phòng.
        /// Hỗ trợ nhận diện linh hoạt các tên rút gọn như BCHQS xã, BCHQS huyện, BĐBP,...
        /// </summary>
        public static readonly Regex MilitaryAgency = new Regex(
            @"(BỘ\s+QUỐC\s+PHÒNG|BỘ\s+TỔNG\s+THAM\s+MƯU|TỔNG\s+CỤC\s+(?:CHÍNH\s+TRỊ|HẬU\s+CẦN|KỸ\s+THUẬT|CÔNG\s+NGHIỆP\s+QUỐC\s+PHÒNG|TÌNH\s+BÁO|2)|QUÂN\s+ĐỘI\s+NHÂN\s+DÂN|QUÂN\s+KHU|QUÂN\s+ĐOÀN|QUÂN\s+CHỦNG|BỘ\s+TƯ\s+LỆNH|CỤC\s+(?:TÁC\s+CHIẾN|QUÂN\s+HUẤN|QUÂN\s+LỰC|DÂN\s+QUÂN\s+TỰ\s+VỆ|CÁN\s+BỘ|CHÍNH\s+SÁCH|TUYÊN\s+HUẤN|DOANH\s+TRẠI|QUÂN\s+NHU|QUÂN\s+Y|VẬN\s+TẢI|QUÂN\s+KHÍ|XE\s*[-–—]\s*MÁY|BẢN\s+ĐỒ|CỨU\s+HỘ\s*[-–—]\s*CỨU\s+NẠN|KỸ\s+THUẬT\s+BINH\s+CHỦNG|ĐIỀU\s+TRA\s+HÌNH\s+SỰ\s+BQP|TÀI\s+CHÍNH\s+BQP|KHOA\s+HỌC\s+QUÂN\s+SỰ)|BỘ\s+CHỈ\s+HUY\s+QUÂN\s+SỰ|BỘ\s+CHQS|BAN\s+CHỈ\s+HUY\s+QUÂN\s+SỰ|BAN\s+CHQS|BCHQS|BCH\s+QUÂN\s+SỰ|CHQS|BỘ\s+ĐỘI\s+BIÊN\s+PHÒNG|BỘ\s+CHỈ\s+HUY\s+BIÊN\s+PHÒNG|BCHBĐBP|BĐBP|ĐỒN\s+BIÊN\s+PHÒNG|SƯ\s+ĐOÀN|LỮ\s+ĐOÀN|TRUNG\s+ĐOÀN|TIỂU\s+ĐOÀN|ĐẠI\s+ĐỘI|HỌC\s+VIỆN\s+QUÂN\s+SỰ|TRƯỜNG\s+QUÂN\s+SỰ|BAN\s+CHỈ\s+HUY\s+BIÊN\s+PHÒNG|LLVT|LỰC\s+LƯỢNG\s+VŨ\s+TRANG|DÂN\s+QUÂN\s+TỰ\s+VỆ|DQTV)",
            CommonOptions);

        /// <summary>
        /// Phiên bản riêng cho cơ quan của Đảng (Tỉnh ủy, Huyện ủy, Đảng ủy, Chi bộ).
        /// </summary>
        public static readonly Regex PartyAgency = new Regex(
            @"(ĐẢNG\s+ỦY|TỈNH\s+ỦY|THÀNH\s+ỦY|HUYỆN\s+ỦY|QUẬN\s+ỦY|THỊ\s+ỦY|ĐẢNG\s+BỘ|CHI\s+BỘ|CHI\s+ỦY|BAN\s+CHẤP\s+HÀNH|BAN\s+THƯỜNG\s+VỤ|BAN\s+BÍ\s+THƯ|VĂN\s+PHÒNG\s+TRUNG\s+ƯƠNG\s+ĐẢNG|BAN\s+TỔ\s+CHỨC|BAN\s+TUYÊN\s+GIÁO|ỦY\s+BAN\s+KIỂM\s+TRA)",
            CommonOptions);

        /// <summary>
        /// Phiên bản dùng cho cơ quan Đoàn Thanh niên (TƯ Đoàn, Chi đoàn, đoàn trường).
        /// </summary>
        public static readonly Regex YouthUnionAgency = new Regex(
            @"(?:\bHỘI\s+ĐỒNG\s+ĐỘI\b|\bLIÊN\s+ĐỘI\b|\bCHI\s+ĐỘI\b|\bBCH\s+(?:LIÊN\s+CHI\s+)?ĐOÀN\b|\bBAN\s+CHẤP\s+HÀNH\s+(?:LIÊN\s+CHI\s+)?ĐOÀN\b|(?<![\p{L}])(?:TỈNH|THÀNH|HUYỆN|QUẬN|THỊ)\s+ĐOÀN\b|\b(?:LIÊN\s+)?CHI\s+ĐOÀN\b|\bPHÂN\s+ĐOÀN\b|\bĐOÀN\s+(?:TRƯỜNG|KHỐI|XÃ|PHƯỜNG|THỊ\s+TRẤN|CƠ\s+SỞ|TNCS|THANH\s+NIÊN|TỔNG\s+CÔNG\s+TY|CÔNG\s+TY|ĐẠI\s+HỌC|HỌC\s+VIỆN)\b|\bĐẠI\s+HỘI\s+(?:ĐẠI\s+BIỂU\s+(?:TOÀN\s+QUỐC\s+ĐOÀN|ĐOÀN)|ĐOÀN|CHI\s+ĐOÀN)\b)",
            CommonOptions);

        /// <summary>
        /// Phiên bản phổ thông cho chính quyền cấp cao (UBND, HĐND, Bộ, Cục...).
        /// </summary>
        public static readonly Regex AdminAgency = new Regex(
            @"(ỦY\s+BAN\s+NHÂN\s+DÂN|UBND|HỘI\s+ĐỒNG\s+NHÂN\s+DÂN|HĐND|CHÍNH\s+PHỦ|THỦ\s+TƯỚNG|BỘ\s+[\p{L}\s]+|TỔNG\s+CỤC(?:\s+[\p{L}\s]+)?|CỤC\s+[\p{L}\s]+|SỞ\s+[\p{L}\s]+|PHÒNG\s+[\p{L}\s]+|TRƯỜNG\s+[\p{L}\s]+|VIỆN\s+[\p{L}\s]+)",
            CommonOptions);

        // ==========================================
        // 4. SỐ HIỆU VĂN BẢN VÀ KÝ HIỆU ĐẶC TRƯNG CHO TỪNG ĐƠN VỊ
        // ==========================================

        /// <summary>
        /// Nhận diện dòng bắt đầu bằng từ "Số" (hoặc "So") theo sau là dấu hai chấm, hoặc khoảng trắng rồi chữ số hay dấu chừa trống (. … _ / -).
        /// </summary>
        public static readonly Regex DocumentNumberGeneral = new Regex(
            @"^(?:Số|So)(?:\s*:|\s+[\d.…_/-])",
            CommonOptions);

        /// <summary>
        /// Số hiệu văn bản hành chính Nhà nước: Số: 12/QD-UBND hoặc Số:...../TB-UBND 
        /// Hỗ trợ nhận diện số hiệu khuyết (chưa ký số): Số:......./QĐ-UBND
        /// </summary>
        public static readonly Regex AdminNumber = new Regex(
            @"Số\s*:\s*(?:\d{1,4}|\.{2,}|_{2,}|\s*)/[A-ZĐ0-9-]+",
            CommonOptions);

        /// <summary>
        /// Số hiệu văn bản Đảng (thường viết theo chuẩn: Số: 124-NQ/TU)
        /// Hỗ trợ nhận diện số hiệu khuyết (chưa ký số): Số: ....-HD/TW
        /// </summary>
        public static readonly Regex PartyNumber = new Regex(
            @"Số\s*:?\s*(?:\d{1,4}|\.{2,}|_{2,}|\s*)-\s*[A-ZĐ0-9-/]+",
            CommonOptions);

        /// <summary>
        /// Số hiệu văn bản Quân đội (Số: 1200/QĐ-BQP hoặc Số: 58/SĐ-BTL / Số: 112/QĐ-e2-BQP)
        /// Hỗ trợ nhận diện khuyết (chưa ký số): Số:......./SĐ-BTL hoặc Số:......./TB-e2-BTL
        /// </summary>
        public static readonly Regex MilitaryNumber = new Regex(
            @"Số\s*:\s*(?:\d{1,4}|\.{2,}|_{2,}|\s*)/[A-ZĐ0-9-]+(?:/[A-ZĐ0-9-]+)?",
            CommonOptions);

        /// <summary>
        /// Số hiệu đặc thù của Đoàn Thanh niên (thường không bắt buộc đi sau số Số:)
        /// </summary>
        public static readonly Regex YouthUnionNumberSymbol = new Regex(
            @"[/-]\s*(?:TWĐTN|UBKTTWĐ|TĐTN|ĐTNK|ĐTNCA|BCSĐ|ĐTN|CĐCS)(?![\p{L}\d])",
            CommonOptions);

        /// <summary>
        /// Số hiệu đặc thù của Quân đội/Công an (thường xuất hiện như BCH, BQP, TM sau dấu gạch nối)
        /// </summary>
        public static readonly Regex MilitaryNumberSymbol = new Regex(
            @"[/-](BCH|BQP|TM|CT|HC|KT|BTL|QK|SĐ|LĐ|e\d+|BCHQS|BĐBP)\b",
            CommonOptions);

        // ==========================================
        // 5. NGÀY THÁNG VÀ LOẠI VĂN BẢN ĐẾN/HÀNH CHÍNH
        // ==========================================

        /// <summary>
        /// Định dạng ngày tháng hành chính: [Địa danh], ngày 20 tháng 10 năm 2024
        /// Cho phép địa danh chứa dấu chấm, gạch nối, dấu phẩy ngoài.
        /// </summary>
        public static readonly Regex DocumentDate = new Regex(
            @"^[\w\s\.\-]+,\s*ngày\s+\d{1,2}\s+tháng\s+\d{1,2}\s+năm\s+\d{4}\s*$",
            CommonOptions);

        // ==========================================
        // 6. LOẠI VĂN BẢN VÀ TRÍCH YẾU (PHÂN LOẠI CHÍNH XÁC)
        // ==========================================

        /// <summary>
        /// Nhận diện dòng chỉ chứa độc loại tên gọi văn bản (VD: NGHỊ QUYẾT, QUYẾT ĐỊNH, BIÊN BẢN, CÔNG VĂN, BÁO CÁO...)
        /// </summary>
        public static readonly Regex DocumentType = new Regex(
            @"^\s*(?-i)(NGHỊ\s+QUYẾT|QUYẾT\s+ĐỊNH|CHỈ\s+THỊ|QUY\s+CHẾ|QUY\s+ĐỊNH|THÔNG\s+CÁO|THÔNG\s+BÁO|HƯỚNG\s+DẪN|CHƯƠNG\s+TRÌNH|KẾ\s+HOẠCH|PHƯƠNG\s+ÁN|ĐỀ\s+ÁN|DỰ\s+ÁN|BÁO\s+CÁO|BIÊN\s+BẢN|TỜ\s+TRÌNH|HỢP\s+ĐỒNG|CÔNG\s+VĂN|CÔNG\s+ĐIỆN|BẢN\s+ĐĂNG\s+KÝ|BẢN\s+CAM\s+KẾT|BẢN\s+TỰ\s+KIỂM\s+ĐIỂM|BẢN\s+KIỂM\s+ĐIỂM|BẢN\s+TỰ\s+NHẬN\s+XÉT|BẢN\s+GHI\s+NHỚ|BẢN\s+THỎA\s+THUẬN|BẢN\s+TƯỜNG\s+TRÌNH|BẢN\s+KHAI|GIẤY\s+ỦY\s+QUYỀN|GIẤY\s+MỜI|GIẤY\s+GIỚI\s+THIỆU|GIẤY\s+XÁC\s+NHẬN|GIẤY\s+ĐI\s+ĐƯỜNG|GIẤY\s+NGHỈ\s+PHÉP|PHIẾU\s+ĐÁNH\s+GIÁ|PHIẾU\s+TRÌNH|PHIẾU\s+XIN\s+Ý\s+KIẾN|PHIẾU\s+GỬI|PHIẾU\s+CHUYỂN|PHIẾU\s+BÁO|THƯ\s+CÔNG|THÔNG\s+TRI|ĐƠN)(?::|\s+.*)?$",
            CommonOptions);

        /// <summary>
        /// Nhận diện Trích yếu văn bản: V/v ...
        /// Cho phép khoảng trắng ở đầu dòng.
        /// </summary>
        public static readonly Regex DispatchSubject = new Regex(
            @"^\s*V/v\s+",
            CommonOptions);

        // ==========================================
        // 7. CÁC LỌAI THÔNG TIN KHUNG KHỔ CỐ ĐỊNH
        // ==========================================

        /// <summary>
        /// Căn cứ pháp lý ban hành của văn bản (VD: Căn cứ Luật Tổng động viên số 16)
        /// </summary>
        public static readonly Regex LegalGround = new Regex(
            @"^\s*Căn\s+cứ\s+(?:vào\s+)?(Luật|Bộ\s+luật|Pháp\s+lệnh|Nghị\s+định|Nghị\s+quyết|Quyết\s+định|Thông\s+tư|Chỉ\s+thị|Quy\s+chế|Quy\s+định|Kế\s+hoạch|Phương\s+án|Đề\s+án|Dự\s+án|Báo\s+cáo|Tờ\s+trình|Hướng\s+dẫn|Thông\s+báo|Công\s+văn|Công\s+điện|Kết\s+luận|Biên\s+bản|Ý\s+kiến|Văn\s+bản|Thỏa\s+thuận|Hợp\s+đồng|Điều\s+lệ|Quy\s+ước|chức\s+năng|nhiệm\s+vụ|quyền\s+hạn|đề\s+nghị|xét\s+đề\s+nghị)\b",
            CommonOptions);

        /// <summary>
        /// Tiêu đề Phần của văn bản dài (PHẦN I, PHẦN THỨ NHẤT...)
        /// </summary>
        public static readonly Regex PartHeader = new Regex(
            @"^\s*PHẦN\s+(THỨ\s+)?(?-i:[IVXLCDM\d]+)\b",
            CommonOptions);

        /// <summary>
        /// Tiêu đề Chương của văn bản pháp lý (Chương I, Chương 1...)
        /// </summary>
        public static readonly Regex ChapterHeader = new Regex(
            @"^\s*Chương\s+(?-i:[IVXLCDM\d]+)\b",
            CommonOptions);

        /// <summary>
        /// Tiêu đề Mục/Tiểu mục của pháp luật (Mục 1, Tiểu mục 1...)
        /// </summary>
        public static readonly Regex SectionHeader = new Regex(
            @"^\s*(Tiểu\s+mục|Mục)\s+\d+",
            CommonOptions);

        /// <summary>
        /// Tiêu đề Điều luật (Điều 1, Điều 1. Trách nhiệm...)
        /// </summary>
        public static readonly Regex ArticleTitle = new Regex(
            @"^\s*Điều\s+\d+\.?\s*",
            CommonOptions);

        /// <summary>
        /// Khoản trong Điều luật (VD: 1. Người bị thương tật...)
        /// </summary>
        public static readonly Regex ClauseNumber = new Regex(
            @"^\s*\d+\.\s+",
            CommonOptions);

        /// <summary>
        /// Điểm trong Khoản luật (VD: a) Bồi dưỡng...)
        /// </summary>
        public static readonly Regex PointLetter = new Regex(
            @"^\s*[a-zđ]\)\s+",
            CommonOptions);

        /// <summary>
        /// Nhận diện trực tiếp người nhận văn bản: Kính gửi: ... hoặc Kính gửi ...
        /// </summary>
        public static readonly Regex DirectRecipient = new Regex(
            @"^\s*Kính\s+gửi\s*:?",
            CommonOptions);

        /// <summary>
        /// Nhận diện danh sách gửi chung: Nơi nhận: ...
        /// </summary>
        public static readonly Regex RecipientHeader = new Regex(
            @"^\s*Nơi\s+nhận\s*:?",
            CommonOptions);

        /// <summary>
        /// Các đầu dòng danh sách gạch ngang của Nơi nhận: - Bộ Công an; - Các Bộ...;
        /// </summary>
        public static readonly Regex RecipientItem = new Regex(
            @"^\s*-\s+",
            CommonOptions);

        // ==========================================
        // 8. CÁC THÀNH PHẦN CUỐI TRANG (QUYỀN CHỨC, NGƯỜI KÝ, DẤU ĐỎ, QUỐC HUY)
        // ==========================================

        /// <summary>
        /// Ký thừa ủy quyền thực tế cấp trên: TM., KT., TL., TUQ., Q.
        /// </summary>
        public static readonly Regex SignAuthority = new Regex(
            @"^\s*(TM\.|KT\.|TL\.|TUQ\.|Q\.\s+[A-ZÀ-Ỹ]|T/M|K/T|T/L)\s*",
            CommonOptions);

        /// <summary>
        /// Chức vụ lãnh đạo ký tên: CHỦ TỊCH, GIÁM ĐỐC, KT. BỘ TRƯỞNG, BÍ THƯ, TƯ LỆNH, CHÍNH ỦY...
        /// </summary>
        public static readonly Regex SignPosition = new Regex(
            @"^\s*(CHỦ\s+TỊCH|PHÓ\s+CHỦ\s+TỊCH|GIÁM\s+ĐỐC|PHÓ\s+GIÁM\s+ĐỐC|TỔNG\s+GIÁM\s+ĐỐC|PHÓ\s+TỔNG\s+GIÁM\s+ĐỐC|BỘ\s+TRƯỞNG|THỨ\s+TRƯỞNG|BÍ\s+THƯ|PHÓ\s+BÍ\s+THƯ|CHÁNH\s+VĂN\s+PHÒNG|PHÓ\s+CHÁNH\s+VĂN\s+PHÒNG|TRƯỞNG\s+PHÒNG|PHÓ\s+TRƯỞNG\s+PHÒNG|TRƯỞNG\s+BAN|PHÓ\s+TRƯỞNG\s+BAN|CHỦ\s+NHIỆM|PHÓ\s+CHỦ\s+NHIỆM|TƯ\s+LỆNH|PHÓ\s+TƯ\s+LỆNH|CHÍNH\s+ỦY|PHÓ\s+CHÍNH\s+ỦY|CHỈ\s+HUY\s+TRƯỞNG|CHỈ\s+HUY\s+PHÓ|PHÓ\s+CHỈ\s+HUY\s+TRƯỞNG|CHÍNH\s+TRỊ\s+VIÊN|PHÓ\s+CHÍNH\s+TRỊ\s+VIÊN|THAM\s+MƯU\s+TRƯỞNG|PHÓ\s+THAM\s+MƯU\s+TRƯỞNG|CỤC\s+TRƯỞNG|VIỆN\s+TRƯỞNG|HIỆU\s+TRƯỞNG|TRƯỞNG\s+ĐOÀN|PHÓ\s+TRƯỞNG\s+ĐOÀN)\b",
            CommonOptions);

        /// <summary>
        /// Cấp bậc quân hàm thực tế trong dòng ký và địa danh
        /// </summary>
        public static readonly Regex MilitaryRank = new Regex(
            @"\b(Đại\s+tướng|Thượng\s+tướng|Trung\s+tướng|Thiếu\s+tướng|Đại\s+tá|Thượng\s+tá|Trung\s+tá|Thiếu\s+tá|Đại\s+úy|Thượng\s+úy|Trung\s+úy|Thiếu\s+úy)\b",
            CommonOptions);

        // ==========================================
        // 9. CÁC CHỈ DẪN KHÁC VÀ THUẬT TOÁN PHỤ LỤC
        // ==========================================

        /// <summary>
        /// Chỉ dẫn độ khẩn: KHẨN, THƯỢNG KHẨN, HỎA TỐC
        /// </summary>
        public static readonly Regex UrgencyIndicator = new Regex(
            @"^\s*(KHẨN|THƯỢNG\s+KHẨN|HỎA\s+TỐC)\s*$",
            CommonOptions);

        /// <summary>
        /// Chỉ dẫn mức độ mật: MẬT, TỐI MẬT, TUYỆT MẬT
        /// </summary>
        public static readonly Regex SecurityIndicator = new Regex(
            @"^\s*(MẬT|TỐI\s+MẬT|TUYỆT\s+MẬT)\s*$",
            CommonOptions);

        /// <summary>
        /// Phạm vi lưu hành / Xem xong trả lại
        /// </summary>
        public static readonly Regex CirculationScope = new Regex(
            @"^\s*(LƯU\s+HÀNH\s+NỘI\s+BỘ|XEM\s+XONG\s+TRẢ\s+LẠI)\s*$",
            CommonOptions);

        /// <summary>
        /// Chỉ dẫn dự thảo: DỰ THẢO, DỰ THẢO LẦN THỨ 01
        /// </summary>
        public static readonly Regex DraftIndicator = new Regex(
            @"^\s*(DỰ\s+THẢO|DỰ\s+THẢO\s+LẦN\s+(?:THỨ\s+)?\d+)\s*$",
            CommonOptions);

        /// <summary>
        /// Đầu mục phụ lục kế khai bên dưới thân văn bản (Phụ lục I, Phụ lục II)
        /// </summary>
        public static readonly Regex AppendixTitle = new Regex(
            @"^\s*Phụ\s+lục\s+([IVXLCDM\d]+)?",
            CommonOptions);

        /// <summary>
        /// Chỉ dẫn bản sao văn bản: SAO Y, SAO LỤC, TRÍCH SAO
        /// </summary>
        public static readonly Regex CopyPaper = new Regex(
            @"^\s*(SAO\s+Y|SAO\s+LỤC|TRÍCH\s+SAO)\s*$",
            CommonOptions);
    }
}
