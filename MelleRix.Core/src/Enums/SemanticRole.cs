namespace MelleRix.Core.Enums
{
/// <summary>
/// Unknown is 0, the default for a paragraph that fits no other role; roles are grouped by where
/// they appear in a document.
/// </summary>
public enum SemanticRole
{
    Unknown = 0,

    // ---- Bộ phận ban đầu & quốc hiệu ----
    NationalHeader,   // Cộng hòa xã hội chủ nghĩa Việt Nam
    Motto,            // Độc lập - Tự do - Hạnh phúc
    PartyHeader,      // Đảng ủy / Chi bộ
    SuperiorAgency,   // Các cơ quan chủ quản cấp trên
    IssuingAgency,    // Cơ quan ban hành văn bản, Đơn vị...
    DocumentNumber,   // Số: ..../...
    DocumentDate,     // Bắc Ninh, ngày ... tháng ... năm ...
    DocumentType,     // Công văn / Quyết định / Nghị quyết / Hướng dẫn
    SubjectExcerpt,   // Đoạn trích yếu / V/v:

    // ---- Phần nội dung ----
    DispatchSubject,  // V/v ... (trong nội dung thông tư)
    LegalGround,      // Căn cứ Nghị định ... (cuối đầu)
    BodyText,         // Đoạn văn bản nội dung thông thường
    PartHeader,       // Phần I, Phần II
    ChapterHeader,    // Chương I, Chương II
    SectionHeader,    // Mục 1, Mục 2
    SubSectionHeader, // Tiểu mục
    ArticleTitle,     // Điều 1
    ClauseText,       // 1. ...
    PointText,        // a) b) c) - d) + e)

    // ---- Cuối văn bản ----
    SignAuthority,    // Thủ trưởng cơ quan, Chức danh, Quyền hạn ký
    SignTitle,        // TM. (Thay mặt), KT. (Ký thay), TL. (Thừa lệnh)
    SignerName,       // Họ và tên người ký
    /// <summary>
    /// Has no comment; sits among the signature-block roles.
    /// </summary>
    SignRankName,

    // ---- Nơi nhận & Ký hiệu ----
    DirectRecipient,  // Kính gửi: ...
    RecipientHeader,  // Nơi nhận: (loại trừ Kính gửi)
    RecipientItem,    // -> dòng trong Nơi nhận
    UrgencyIndicator, // Hỏa tốc, Thượng khẩn, Khẩn
    SecurityIndicator,// Mật, Tối mật, Tuyệt mật
    CirculationScope, // Tài liệu niêm phong, Không phổ biến
    DraftIndicator,   // DỰ THẢO
    ContactInfo,      // Nơi nhận và ngàn hàng thông tin liên hệ (SĐT, Email)
    CreatorSymbol,    // [ký đánh số]/(số bản)-[chữ ký người đánh máy] / [ký hiệu]

    // ---- Hành chính & Kiểm toán ----
    AppendixTitle,    // Phụ lục nội dung
    CopyPaper,        // SAO Y BẢN CHÍNH (giấy)
    CopyElectronic,   // SAO Y BẢN CHÍNH (điện tử)
    PageNumber,       // Số chữ số trang "7"

    // ---- Bảng biểu ----
    TableHeader,      // Hàng tiêu đề top của bảng
    TableBody,        // Nội dung trong bảng
    TableFootnote     // Cột Ghi chú cuối bảng
}
}
