#!/usr/bin/env python3
"""Writes the bundled templates: one Mau_*.docx per entry of TEMPLATES and templates_metadata.json.

Each .docx is a minimal Word package ([Content_Types].xml, _rels/.rels, word/document.xml) holding
the skeleton of its kind of document as plain paragraphs, one line a paragraph, on an A4 page.
Standard library only; the output is byte-for-byte the same on every run.

    python3 templates/make_templates.py
"""
import json
import os
import unicodedata
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))

DATE = "........, ngày ... tháng ... năm ..."
NATIONAL = ["CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM", "Độc lập - Tự do - Hạnh phúc"]
PARTY = "ĐẢNG CỘNG SẢN VIỆT NAM"

ND30 = "Nghị định 30/2020/NĐ-CP"
HD05 = "Hướng dẫn 05-HD/VPTW"
HANH_CHINH, DANG, DON, CHUYEN_NGANH = (
    "Văn bản hành chính", "Văn bản Đảng", "Đơn thư & Cá nhân", "Chuyên ngành & Giáo dục")

# ---- the parts every kind of document shares -------------------------------------------------

STATE_AGENCY = ["TÊN CQ, TC CHỦ QUẢN", "TÊN CƠ QUAN, TỔ CHỨC"]
XA_AGENCY = ["ỦY BAN NHÂN DÂN", "XÃ (PHƯỜNG) ........"]
PARTY_AGENCY = ["ĐẢNG BỘ ........", "CẤP ỦY ........", "*"]
CHIBO_AGENCY = ["ĐẢNG BỘ ........", "CHI BỘ ........", "*"]

SIGN = ["CHỨC VỤ NGƯỜI KÝ", "(Chữ ký, dấu)", "Họ và tên"]
SIGN_TM = ["TM. TẬP THỂ LÃNH ĐẠO", "CHỨC VỤ NGƯỜI KÝ", "(Chữ ký, dấu)", "Họ và tên"]
SIGN_XA = ["TM. ỦY BAN NHÂN DÂN", "CHỦ TỊCH", "(Chữ ký, dấu)", "Họ và tên"]
SIGN_PARTY = ["T/M BAN THƯỜNG VỤ", "BÍ THƯ", "(Chữ ký, dấu)", "Họ và tên"]
SIGN_PARTY_TL = ["T/L BAN THƯỜNG VỤ", "CHÁNH VĂN PHÒNG", "(Chữ ký, dấu)", "Họ và tên"]
SIGN_CHIBO = ["T/M CHI BỘ", "BÍ THƯ", "(Chữ ký, dấu)", "Họ và tên"]
SIGN_MEETING = ["THƯ KÝ", "(Chữ ký)", "Họ và tên", "CHỦ TỌA", "(Chữ ký, dấu)", "Họ và tên"]

RECIPIENTS = ["Nơi nhận:", "- Như trên;", "- ........;", "- Lưu: VT, ... ."]
RECIPIENTS_QD = ["Nơi nhận:", "- Như Điều 3;", "- ........;", "- Lưu: VT, ... ."]
RECIPIENTS_PARTY = ["Nơi nhận:", "- ........,", "- ........,", "- Lưu Văn phòng cấp ủy."]


def state(agency, number, title, body, sign=SIGN, recipients=RECIPIENTS):
    """A state document: agency and national header, number, date, title, body, Nơi nhận, signer."""
    return agency + NATIONAL + [number, DATE] + title + body + recipients + sign


def party(agency, number, title, body, sign=SIGN_PARTY, recipients=RECIPIENTS_PARTY):
    """A party document (HD05): agency with "*", the party header, number, date, title, body."""
    return agency + [PARTY, number, DATE] + title + body + recipients + sign


def personal(title, body, *signers):
    """A personal paper: national header, title, body, then place and date over the signers."""
    return NATIONAL + title + body + [DATE] + [l for s in signers for l in (s, "(Ký và ghi rõ họ tên)")]


# ---- bodies shared by several kinds ----------------------------------------------------------

def decision(authority):
    return [authority, "Căn cứ ........;", "Căn cứ ........;", "Theo đề nghị của ........",
            "QUYẾT ĐỊNH:", "Điều 1. ........", "Điều 2. ........",
            "Điều 3. ........ chịu trách nhiệm thi hành Quyết định này./."]


def sections(*heads):
    lines = []
    for i, h in enumerate(heads):
        lines += [["I", "II", "III", "IV", "V"][i] + ". " + h, "........"]
    return lines


PLAN = ("MỤC ĐÍCH, YÊU CẦU", "NỘI DUNG", "TỔ CHỨC THỰC HIỆN")
REPORT = ("KẾT QUẢ THỰC HIỆN", "TỒN TẠI, HẠN CHẾ VÀ NGUYÊN NHÂN", "PHƯƠNG HƯỚNG, NHIỆM VỤ THỜI GIAN TỚI",
          "KIẾN NGHỊ, ĐỀ XUẤT")
SUBMISSION = ["Kính gửi: ........"] + sections("SỰ CẦN THIẾT", "NỘI DUNG ĐỀ NGHỊ", "KIẾN NGHỊ") + [
    "Kính trình ........ xem xét, quyết định./."]
MEETING = ["Thời gian bắt đầu: ........", "Địa điểm: ........", "Thành phần tham dự: ........",
           "Chủ trì (chủ tọa): ........", "Thư ký (người ghi biên bản): ........",
           "Nội dung (theo diễn biến cuộc họp): ........",
           "Cuộc họp kết thúc vào ... giờ ..., ngày ... tháng ... năm .../."]
INVITATION = ["Trân trọng kính mời: ........", "Tới dự: ........", "Thời gian: ........",
              "Địa điểm: ......../."]
INTRODUCTION = ["Trân trọng giới thiệu: Ông (bà) ........", "Chức vụ: ........", "Được cử đến: ........",
                "Về việc: ........",
                "Đề nghị Quý cơ quan tạo điều kiện để ông (bà) có tên trên hoàn thành nhiệm vụ.",
                "Giấy này có giá trị đến hết ngày ......../."]
RULES = ["Chương I", "QUY ĐỊNH CHUNG", "Điều 1. Phạm vi điều chỉnh", "........", "Điều 2. Đối tượng áp dụng",
         "........", "Chương II", "........", "Điều ... Tổ chức thực hiện", "......../."]
LETTER = ["Kính gửi: ........", "Nội dung công văn ........", "......../."]
PERSON = ["Tôi tên là: ........", "Ngày sinh: ........", "Số định danh cá nhân: ........",
          "Địa chỉ: ........", "Số điện thoại: ........"]
OATH = "Tôi xin cam đoan những nội dung trên là đúng sự thật."
COPY_NOTE = "(Toàn văn văn bản được sao)"

# ---- the 64 templates ------------------------------------------------------------------------
# (file, short title, full title, category, group, template number, source, lines, document type)

TEMPLATES = []


def add(file, short, title, category, group, number, source, lines, kind=None):
    TEMPLATES.append((file, short, title, category, group, number, source, lines, kind or short))


def admin(file, short, title, group, number, lines, kind=None):
    add(file, short, title, HANH_CHINH, group, number, ND30, lines, kind)


G_TEN_LOAI, G_CONG_VAN, G_GIAY, G_SAO, G_XA = (
    "Văn bản có tên loại", "Công văn – Công điện", "Giấy mời – Giấy giới thiệu – Giấy tờ",
    "Phụ lục – Bản sao", "Cấp xã, phường")

admin("Mau_Cong_van_hanh_chinh.docx", "Công văn", "Công văn hành chính", G_CONG_VAN, "1.5",
      state(STATE_AGENCY, "Số: .../...-...", ["V/v ........"], LETTER))
admin("Mau_Quyet_dinh.docx", "Quyết định", "Quyết định (cá biệt)", G_TEN_LOAI, "1.2",
      state(STATE_AGENCY, "Số: .../QĐ-...", ["QUYẾT ĐỊNH", "Về việc ........"],
            decision("THẨM QUYỀN BAN HÀNH"), recipients=RECIPIENTS_QD))
admin("Mau_Quyet_dinh_quy_che.docx", "Quyết định ban hành quy chế",
      "Quyết định ban hành quy chế (quy định gián tiếp)", G_TEN_LOAI, "1.3",
      state(STATE_AGENCY, "Số: .../QĐ-...", ["QUYẾT ĐỊNH", "Ban hành Quy chế ........"],
            ["THẨM QUYỀN BAN HÀNH", "Căn cứ ........;", "Theo đề nghị của ........", "QUYẾT ĐỊNH:",
             "Điều 1. Ban hành kèm theo Quyết định này Quy chế ........",
             "Điều 2. Quyết định này có hiệu lực kể từ ngày ... tháng ... năm ...",
             "Điều 3. ........ chịu trách nhiệm thi hành Quyết định này./."], recipients=RECIPIENTS_QD),
      kind="Quyết định")
admin("Mau_Nghi_quyet_ca_biet.docx", "Nghị quyết", "Nghị quyết (cá biệt)", G_TEN_LOAI, "1.1",
      state(STATE_AGENCY, "Số: .../NQ-...", ["NGHỊ QUYẾT", "Về việc ........"],
            ["THẨM QUYỀN BAN HÀNH", "Căn cứ ........;", "Theo đề nghị của ........", "QUYẾT NGHỊ:",
             "Điều 1. ........", "Điều 2. ........", "Điều 3. ........ chịu trách nhiệm thi hành Nghị quyết này./."],
            sign=SIGN_TM, recipients=RECIPIENTS_QD))
admin("Mau_Chi_thi.docx", "Chỉ thị", "Chỉ thị", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../CT-...", ["CHỈ THỊ", "Về ........"],
            ["Nội dung chỉ thị ........", "........", "Tổ chức thực hiện ......../."]))
admin("Mau_Huong_dan.docx", "Hướng dẫn", "Hướng dẫn", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../HD-...", ["HƯỚNG DẪN", "........"],
            sections("MỤC ĐÍCH, YÊU CẦU", "NỘI DUNG HƯỚNG DẪN", "TỔ CHỨC THỰC HIỆN")))
admin("Mau_Quy_dinh.docx", "Quy định", "Quy định", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../QyĐ-...", ["QUY ĐỊNH", "........"], RULES))
admin("Mau_De_an.docx", "Đề án", "Đề án", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../ĐA-...", ["ĐỀ ÁN", "........"],
            sections("SỰ CẦN THIẾT VÀ CĂN CỨ XÂY DỰNG ĐỀ ÁN", "MỤC TIÊU", "NHIỆM VỤ VÀ GIẢI PHÁP",
                     "TỔ CHỨC THỰC HIỆN")))
admin("Mau_To_trinh.docx", "Tờ trình", "Tờ trình", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../TTr-...", ["TỜ TRÌNH", "Về việc ........"], SUBMISSION))
admin("Mau_Ke_hoach.docx", "Kế hoạch", "Kế hoạch", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../KH-...", ["KẾ HOẠCH", "........"], sections(*PLAN)))
admin("Mau_Bao_cao.docx", "Báo cáo", "Báo cáo", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../BC-...", ["BÁO CÁO", "........"], sections(*REPORT)))
admin("Mau_Thong_bao.docx", "Thông báo", "Thông báo", G_TEN_LOAI, "1.4",
      state(STATE_AGENCY, "Số: .../TB-...", ["THÔNG BÁO", "........"], ["Nội dung thông báo ......../."]))
admin("Mau_Bien_ban.docx", "Biên bản", "Biên bản", G_TEN_LOAI, "1.9",
      state(STATE_AGENCY, "Số: .../BB-...", ["BIÊN BẢN", "........"], MEETING, sign=SIGN_MEETING,
            recipients=["Nơi nhận:", "- ........;", "- Lưu: VT, hồ sơ."]))
admin("Mau_Cong_dien.docx", "Công điện", "Công điện", G_CONG_VAN, "1.6",
      state(STATE_AGENCY, "Số: .../CĐ-...", ["CÔNG ĐIỆN", "Về việc ........"],
            ["CHỨC DANH NGƯỜI ĐỨNG ĐẦU điện:", "- ........;", "Nội dung công điện ......../."]))
admin("Mau_Giay_moi.docx", "Giấy mời", "Giấy mời", G_GIAY, "1.7",
      state(STATE_AGENCY, "Số: .../GM-...", ["GIẤY MỜI", "........"], INVITATION))
admin("Mau_Giay_gioi_thieu.docx", "Giấy giới thiệu", "Giấy giới thiệu", G_GIAY, "1.8",
      state(STATE_AGENCY, "Số: .../GGT-...", ["GIẤY GIỚI THIỆU"], INTRODUCTION))
admin("Mau_Giay_nghi_phep.docx", "Giấy nghỉ phép", "Giấy nghỉ phép", G_GIAY, "1.10",
      state(STATE_AGENCY, "Số: .../GNP-...", ["GIẤY NGHỈ PHÉP"],
            ["Xét Đơn đề nghị nghỉ phép ngày ... tháng ... năm ... của ông (bà) ........",
             "THẨM QUYỀN cấp cho:", "Ông (bà): ........", "Chức vụ: ........",
             "Nghỉ phép năm ... trong thời gian ... ngày, kể từ ngày ... đến hết ngày ... tại ........",
             "Chế độ được hưởng theo quy định hiện hành./."],
            recipients=["Nơi nhận:", "- ........;", "- Lưu: VT, ... ."]))
admin("Mau_Giay_uy_quyen.docx", "Giấy ủy quyền", "Giấy ủy quyền (cơ quan, tổ chức)", G_GIAY, "1.4",
      state(STATE_AGENCY, "Số: .../GUQ-...", ["GIẤY ỦY QUYỀN", "Về việc ........"],
            ["Căn cứ ........;", "Bên ủy quyền: ........", "Chức vụ: ........",
             "Bên được ủy quyền: ........", "Chức vụ: ........", "Nội dung ủy quyền: ........",
             "Thời hạn ủy quyền: từ ngày ... đến hết ngày ......../."]))
admin("Mau_Phieu_chuyen.docx", "Phiếu chuyển", "Phiếu chuyển", G_GIAY, "1.4",
      state(STATE_AGENCY, "Số: .../PC-...", ["PHIẾU CHUYỂN", "........"],
            ["Kính gửi: ........", "TÊN CƠ QUAN, TỔ CHỨC nhận được ........ của ........",
             "Xét thấy nội dung thuộc thẩm quyền giải quyết của ........, xin chuyển đến để xem xét, "
             "giải quyết theo quy định./."]))
admin("Mau_Phu_luc_van_ban.docx", "Phụ lục", "Phụ lục văn bản", G_SAO, "",
      ["Phụ lục", "TÊN PHỤ LỤC", "(Kèm theo ........ số .../...-... ngày ... tháng ... năm ... của ........)",
       "Nội dung phụ lục ........"])
admin("Mau_Ban_sao_van_ban.docx", "Bản sao", "Bản sao văn bản (sao y, trích sao, sao lục)", G_SAO, "",
      [COPY_NOTE, "TÊN CQ, TC CHỦ QUẢN", "TÊN CƠ QUAN, TỔ CHỨC SAO VĂN BẢN", "SAO Y", "Số: .../SY-...", DATE,
       "Nơi nhận:", "- ........;", "- Lưu: VT."] + SIGN)

xa = [("Cong_van", "Công văn", "Số: .../UBND-...", ["V/v ........"], LETTER),
      ("Quyet_dinh", "Quyết định", "Số: .../QĐ-UBND", ["QUYẾT ĐỊNH", "Về việc ........"],
       decision("ỦY BAN NHÂN DÂN XÃ (PHƯỜNG) ........")),
      ("To_trinh", "Tờ trình", "Số: .../TTr-UBND", ["TỜ TRÌNH", "Về việc ........"], SUBMISSION),
      ("Bao_cao", "Báo cáo", "Số: .../BC-UBND", ["BÁO CÁO", "........"], sections(*REPORT)),
      ("Ke_hoach", "Kế hoạch", "Số: .../KH-UBND", ["KẾ HOẠCH", "........"], sections(*PLAN)),
      ("Thong_bao", "Thông báo", "Số: .../TB-UBND", ["THÔNG BÁO", "........"], ["Nội dung thông báo ......../."]),
      ("Bien_ban", "Biên bản", "Số: .../BB-UBND", ["BIÊN BẢN", "........"], MEETING),
      ("Giay_moi", "Giấy mời", "Số: .../GM-UBND", ["GIẤY MỜI", "........"], INVITATION),
      ("Giay_gioi_thieu", "Giấy giới thiệu", "Số: .../GGT-UBND", ["GIẤY GIỚI THIỆU"], INTRODUCTION)]
for key, short, number, title, body in xa:
    admin("Mau_Hanh_chinh_Xa_Phuong_%s.docx" % key, short + " cấp xã", short + " của Ủy ban nhân dân xã, phường",
          G_XA, "", state(XA_AGENCY, number, title, body,
                          sign=SIGN_MEETING if key == "Bien_ban" else SIGN_XA,
                          recipients=RECIPIENTS_QD if key == "Quyet_dinh" else RECIPIENTS), kind=short)

G_CAP_UY, G_CHI_BO = "Văn bản của cấp ủy", "Văn bản của chi bộ"
PARTY_SECTIONS = sections("TÌNH HÌNH VÀ NGUYÊN NHÂN", "MỤC TIÊU, NHIỆM VỤ VÀ GIẢI PHÁP", "TỔ CHỨC THỰC HIỆN")
PARTY_MEETING = ["Thời gian: ........", "Địa điểm: ........", "Thành phần: ........", "Chủ trì: ........",
                 "Thư ký: ........", "Nội dung: ........", "Kết thúc vào ... giờ ... cùng ngày."]
SIGN_PARTY_MEETING = ["THƯ KÝ", "(Chữ ký)", "Họ và tên", "CHỦ TRÌ", "(Chữ ký)", "Họ và tên"]

party_docs = [
    ("Nghi_quyet", "Nghị quyết", "NQ", ["NGHỊ QUYẾT", "về ........"], PARTY_SECTIONS, SIGN_PARTY),
    ("Quyet_dinh", "Quyết định", "QĐ", ["QUYẾT ĐỊNH", "về ........"],
     ["- Căn cứ Điều lệ Đảng;", "- Căn cứ ........;", "- Xét đề nghị của ........,",
      "BAN THƯỜNG VỤ ........ QUYẾT ĐỊNH", "Điều 1. ........", "Điều 2. ........",
      "Điều 3. ........ thi hành Quyết định này."], SIGN_PARTY),
    ("Chi_thi", "Chỉ thị", "CT", ["CHỈ THỊ", "về ........"],
     ["Nội dung chỉ thị ........", "Chỉ thị này phổ biến đến chi bộ."], SIGN_PARTY),
    ("Ket_luan", "Kết luận", "KL", ["KẾT LUẬN", "của Ban Thường vụ về ........"],
     ["Ngày ... tháng ... năm ..., Ban Thường vụ ........ đã họp, thảo luận về ........ "
      "Ban Thường vụ kết luận như sau:", "1. ........", "2. ........"], SIGN_PARTY),
    ("Quy_dinh", "Quy định", "QĐi", ["QUY ĐỊNH", "về ........"],
     ["Chương I", "NHỮNG QUY ĐỊNH CHUNG", "Điều 1. ........", "Điều 2. ........"], SIGN_PARTY),
    ("Chuong_trinh", "Chương trình", "CTr", ["CHƯƠNG TRÌNH", "........"], sections(*PLAN), SIGN_PARTY),
    ("Ke_hoach", "Kế hoạch", "KH", ["KẾ HOẠCH", "........"], sections(*PLAN), SIGN_PARTY),
    ("Bao_cao", "Báo cáo", "BC", ["BÁO CÁO", "........"], sections(*REPORT), SIGN_PARTY),
    ("Thong_bao", "Thông báo", "TB", ["THÔNG BÁO", "........"], ["Nội dung thông báo ........"], SIGN_PARTY),
    ("To_trinh", "Tờ trình", "TTr", ["TỜ TRÌNH", "về ........"], SUBMISSION, SIGN_PARTY),
    ("Thong_tri", "Thông tri", "TT", ["THÔNG TRI", "về ........"], ["Nội dung thông tri ........"], SIGN_PARTY),
    ("Cong_van", "Công văn", "CV", ["V/v ........"], ["Kính gửi: ........", "Nội dung công văn ........"],
     SIGN_PARTY),
    ("Bien_ban", "Biên bản", "BB", ["BIÊN BẢN", "........"], PARTY_MEETING, SIGN_PARTY_MEETING),
    ("Giay_moi", "Giấy mời", "GM", ["GIẤY MỜI", "........"], INVITATION, SIGN_PARTY_TL),
    ("Giay_gioi_thieu", "Giấy giới thiệu", "GGT", ["GIẤY GIỚI THIỆU"],
     ["Trân trọng giới thiệu đồng chí: ........", "Chức vụ: ........", "Được cử đến: ........",
      "Về việc: ........", "Đề nghị các đồng chí giúp đỡ đồng chí có tên trên hoàn thành nhiệm vụ.",
      "Giấy này có giá trị đến hết ngày ........"], SIGN_PARTY_TL),
]
for key, short, sym, title, body, sign in party_docs:
    add("Mau_Dang_%s.docx" % key, short, short + " của cấp ủy đảng", DANG, G_CAP_UY, "", HD05,
        party(PARTY_AGENCY, "Số ...-%s/..." % sym, title, body, sign))
add("Mau_Dang_Phu_luc.docx", "Phụ lục", "Phụ lục văn bản Đảng", DANG, G_CAP_UY, "", HD05,
    ["Phụ lục", "TÊN PHỤ LỤC", "(kèm theo ........ số ...-.../... ngày ... tháng ... năm ... của ........)",
     "Nội dung phụ lục ........"])
add("Mau_Dang_Ban_sao.docx", "Bản sao", "Bản sao văn bản Đảng", DANG, G_CAP_UY, "", HD05,
    [COPY_NOTE, "ĐẢNG BỘ ........", "VĂN PHÒNG CẤP ỦY", "*", "SAO Y BẢN CHÍNH", "Số ...-BS/...", DATE]
    + RECIPIENTS_PARTY + SIGN_PARTY_TL)

chibo_docs = [
    ("Nghi_quyet", "Nghị quyết", "NQ", ["NGHỊ QUYẾT", "về lãnh đạo thực hiện nhiệm vụ tháng ... năm ..."],
     ["I. KẾT QUẢ THỰC HIỆN NHIỆM VỤ THÁNG ...", "........", "II. NHIỆM VỤ, GIẢI PHÁP THÁNG ...", "........",
      "III. TỔ CHỨC THỰC HIỆN", "........"], SIGN_CHIBO),
    ("Bao_cao", "Báo cáo", "BC", ["BÁO CÁO", "........"], sections(*REPORT), SIGN_CHIBO),
    ("Ke_hoach", "Kế hoạch", "KH", ["KẾ HOẠCH", "........"], sections(*PLAN), SIGN_CHIBO),
    ("Bien_ban_sinh_hoat", "Biên bản sinh hoạt", "BB", ["BIÊN BẢN", "sinh hoạt chi bộ tháng ... năm ..."],
     ["Thời gian: ........", "Địa điểm: ........", "Chủ trì: ........", "Thư ký: ........",
      "Đảng viên: tổng số ...; có mặt ...; vắng mặt ... (lý do: ........)",
      "I. ĐÁNH GIÁ KẾT QUẢ THỰC HIỆN NHIỆM VỤ THÁNG ...", "........",
      "II. PHƯƠNG HƯỚNG, NHIỆM VỤ THÁNG ...", "........", "III. Ý KIẾN THẢO LUẬN", "........",
      "Buổi sinh hoạt kết thúc vào ... giờ ... cùng ngày."], SIGN_PARTY_MEETING),
    ("Cong_van", "Công văn", "CV", ["V/v ........"], ["Kính gửi: ........", "Nội dung công văn ........"],
     SIGN_CHIBO),
]
for key, short, sym, title, body, sign in chibo_docs:
    add("Mau_Dang_Chi_bo_%s.docx" % key, short + " chi bộ", short + " của chi bộ", DANG, G_CHI_BO, "", HD05,
        party(CHIBO_AGENCY, "Số ...-%s/CB" % sym, title, body, sign,
              recipients=["Nơi nhận:", "- Đảng ủy ........ (b/c),", "- Lưu chi bộ."]), kind=short)

add("Mau_Van_ban_hop_nhat_VBHN.docx", "Văn bản hợp nhất", "Văn bản hợp nhất (VBHN)", CHUYEN_NGANH,
    "Văn bản hợp nhất", "", "Pháp lệnh Hợp nhất văn bản quy phạm pháp luật 2012",
    state(["BỘ ........"], "Số: .../VBHN-...", ["NGHỊ ĐỊNH", "........"],
          ["Nghị định số .../.../NĐ-CP ngày ... tháng ... năm ... của Chính phủ ........, có hiệu lực kể từ "
           "ngày ... tháng ... năm ..., được sửa đổi, bổ sung bởi: ........",
           "Căn cứ ........;", "Điều 1. ........ (1)", "Điều 2. ........",
           "(1) Ghi chú văn bản sửa đổi, bổ sung ........"],
          sign=["XÁC THỰC VĂN BẢN HỢP NHẤT", "BỘ TRƯỞNG", "(Chữ ký, dấu)", "Họ và tên"],
          recipients=["Nơi nhận:", "- Văn phòng Chính phủ (để đăng Công báo);", "- ........;", "- Lưu: VT, ... ."]))
add("Mau_Giao_an_KHBD_5512.docx", "Kế hoạch bài dạy", "Kế hoạch bài dạy (giáo án theo Công văn 5512)",
    CHUYEN_NGANH, "Giáo dục", "", "Công văn 5512/BGDĐT-GDTrH",
    ["Trường: ........", "Tổ: ........", "Họ và tên giáo viên: ........", "TÊN BÀI DẠY: ........",
     "Môn học/Hoạt động giáo dục: ........; lớp: ........", "Thời gian thực hiện: (số tiết)",
     "I. MỤC TIÊU", "1. Về kiến thức: ........", "2. Về năng lực: ........", "3. Về phẩm chất: ........",
     "II. THIẾT BỊ DẠY HỌC VÀ HỌC LIỆU", "........", "III. TIẾN TRÌNH DẠY HỌC",
     "1. Hoạt động 1: Mở đầu", "a) Mục tiêu: ........", "b) Nội dung: ........", "c) Sản phẩm: ........",
     "d) Tổ chức thực hiện: ........", "2. Hoạt động 2: Hình thành kiến thức mới", "........",
     "3. Hoạt động 3: Luyện tập", "........", "4. Hoạt động 4: Vận dụng", "........"])

G_DON, G_CA_NHAN = "Đơn từ", "Tường trình – Cam kết – Ủy quyền"


def personal_doc(file, short, group, title, body, *signers):
    add(file, short, short, DON, group, "", "", personal(title, body, *signers))


personal_doc("Mau_Don_xin_nghi_phep.docx", "Đơn xin nghỉ phép", G_DON, ["ĐƠN XIN NGHỈ PHÉP", "Kính gửi: ........"],
             PERSON[:2] + ["Chức vụ, đơn vị công tác: ........",
                           "Tôi làm đơn này xin được nghỉ phép từ ngày ... đến hết ngày ... (... ngày).",
                           "Lý do: ........", "Nơi nghỉ phép: ........",
                           "Tôi xin bàn giao công việc đầy đủ trước khi nghỉ. Kính đề nghị ........ xem xét, "
                           "chấp thuận."], "NGƯỜI LÀM ĐƠN")
personal_doc("Mau_Don_de_nghi.docx", "Đơn đề nghị", G_DON, ["ĐƠN ĐỀ NGHỊ", "V/v ........", "Kính gửi: ........"],
             PERSON + ["Nội dung đề nghị: ........", OATH], "NGƯỜI LÀM ĐƠN")
personal_doc("Mau_Don_khieu_nai.docx", "Đơn khiếu nại", G_DON, ["ĐƠN KHIẾU NẠI", "Kính gửi: ........"],
             ["Họ và tên người khiếu nại: ........"] + PERSON[2:] +
             ["Khiếu nại (quyết định, hành vi hành chính): ........", "Nội dung khiếu nại: ........",
              "Đề nghị giải quyết: ........", "Tài liệu, chứng cứ kèm theo (nếu có): ........"], "NGƯỜI KHIẾU NẠI")
personal_doc("Mau_Don_kien_nghi_phan_anh.docx", "Đơn kiến nghị, phản ánh", G_DON,
             ["ĐƠN KIẾN NGHỊ, PHẢN ÁNH", "Kính gửi: ........"],
             PERSON + ["Nội dung kiến nghị, phản ánh: ........", "Đề xuất: ........", OATH], "NGƯỜI LÀM ĐƠN")
personal_doc("Mau_Don_to_cao.docx", "Đơn tố cáo", G_DON, ["ĐƠN TỐ CÁO", "Kính gửi: ........"],
             ["Họ và tên người tố cáo: ........"] + PERSON[2:] +
             ["Tôi làm đơn này tố cáo hành vi vi phạm pháp luật của: ........", "Nội dung tố cáo: ........",
              "Tài liệu, chứng cứ kèm theo (nếu có): ........",
              "Tôi cam đoan việc tố cáo là trung thực và chịu trách nhiệm trước pháp luật về nội dung tố cáo."],
             "NGƯỜI TỐ CÁO")
personal_doc("Mau_Ban_tuong_trinh.docx", "Bản tường trình", G_CA_NHAN,
             ["BẢN TƯỜNG TRÌNH", "V/v ........", "Kính gửi: ........"],
             PERSON[:1] + ["Chức vụ, đơn vị: ........", "Tôi xin tường trình sự việc như sau:",
                           "Thời gian: ........", "Địa điểm: ........", "Diễn biến sự việc: ........", OATH],
             "NGƯỜI TƯỜNG TRÌNH")
personal_doc("Mau_Ban_cam_ket.docx", "Bản cam kết", G_CA_NHAN, ["BẢN CAM KẾT", "V/v ........", "Kính gửi: ........"],
             PERSON[:4] + ["Tôi xin cam kết:", "1. ........", "2. ........",
                           "Nếu vi phạm, tôi xin chịu hoàn toàn trách nhiệm trước ........"], "NGƯỜI CAM KẾT")
personal_doc("Mau_Giay_uy_quyen_ca_nhan.docx", "Giấy ủy quyền cá nhân", G_CA_NHAN, ["GIẤY ỦY QUYỀN"],
             ["Căn cứ Bộ luật Dân sự;", "BÊN ỦY QUYỀN:", "Họ và tên: ........", "Số định danh cá nhân: ........",
              "Địa chỉ: ........", "BÊN ĐƯỢC ỦY QUYỀN:", "Họ và tên: ........", "Số định danh cá nhân: ........",
              "Địa chỉ: ........", "NỘI DUNG ỦY QUYỀN: ........",
              "THỜI HẠN ỦY QUYỀN: từ ngày ... đến hết ngày ...",
              "Hai bên cam kết thực hiện đúng nội dung ủy quyền và chịu trách nhiệm trước pháp luật."],
             "BÊN ĐƯỢC ỦY QUYỀN", "BÊN ỦY QUYỀN")
personal_doc("Mau_Don_xin_thoi_viec.docx", "Đơn xin thôi việc", G_DON, ["ĐƠN XIN THÔI VIỆC", "Kính gửi: ........"],
             PERSON[:2] + ["Chức vụ, đơn vị công tác: ........",
                           "Tôi làm đơn này xin được thôi việc kể từ ngày ... tháng ... năm ...",
                           "Lý do: ........", "Tôi cam kết bàn giao đầy đủ công việc, tài sản được giao trước khi nghỉ.",
                           "Kính đề nghị ........ xem xét, giải quyết."], "NGƯỜI LÀM ĐƠN")
personal_doc("Mau_Don_tu_chung.docx", "Đơn (mẫu chung)", G_DON, ["ĐƠN ........", "V/v ........", "Kính gửi: ........"],
             PERSON + ["Nội dung: ........", OATH], "NGƯỜI LÀM ĐƠN")

# ---- writing ---------------------------------------------------------------------------------

W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main"
CONTENT_TYPES = ('<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'
                 '<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
                 '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>'
                 '<Default Extension="xml" ContentType="application/xml"/>'
                 '<Override PartName="/word/document.xml" ContentType="application/'
                 'vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>')
RELS = ('<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'
        '<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">'
        '<Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/'
        'officeDocument" Target="word/document.xml"/></Relationships>')
# A4, margins of ND30: top and bottom 20 mm, left 30 mm, right 15 mm (in twentieths of a point).
SECTION = ('<w:sectPr><w:pgSz w:w="11906" w:h="16838"/><w:pgMar w:top="1134" w:right="851" '
           'w:bottom="1134" w:left="1701" w:header="567" w:footer="567" w:gutter="0"/></w:sectPr>')


def escape(text):
    return text.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;")


def document_xml(lines):
    paras = "".join('<w:p><w:r><w:t xml:space="preserve">%s</w:t></w:r></w:p>' % escape(l) for l in lines)
    return ('<?xml version="1.0" encoding="UTF-8" standalone="yes"?>\n'
            '<w:document xmlns:w="%s"><w:body>%s%s</w:body></w:document>' % (W, paras, SECTION))


def write_docx(path, lines):
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in (("[Content_Types].xml", CONTENT_TYPES), ("_rels/.rels", RELS),
                           ("word/document.xml", document_xml(lines))):
            info = zipfile.ZipInfo(name, date_time=(1980, 1, 1, 0, 0, 0))
            info.compress_type = zipfile.ZIP_DEFLATED
            z.writestr(info, data.encode("utf-8"))


def plain(text):
    """Lower case without diacritics, as the library's search compares."""
    text = unicodedata.normalize("NFD", text.lower())
    return "".join(c for c in text if unicodedata.category(c) != "Mn").replace("đ", "d")


def metadata(entry):
    file, short, title, category, group, number, source, lines, kind = entry
    return {
        "Id": os.path.splitext(file)[0].lower(),
        "Name": title,
        "Title": title,
        "ShortTitle": short,
        "File": file,
        "Category": category,
        "Group": group,
        "TemplateNumber": number,
        "Source": source or "Mẫu thông dụng",
        "Description": "%s: khung thể thức %s." % (title, "theo " + source if source else "thông dụng"),
        "Keywords": sorted({plain(short), plain(title), plain(kind)}),
        "Profile": "HD05_VPTW" if source == HD05 else "ND30_2020",
        "DocumentType": kind,
        "OfficialSample": bool(source),
        "Type": "BUILT_IN",
        "Editable": False,
        "Version": "1.0",
        "Ruleset": "HD05_VPTW" if source == HD05 else "ND30_2020",
    }


def main():
    files = [t[0] for t in TEMPLATES]
    assert len(files) == 64 and len(set(files)) == 64, len(files)
    for entry in TEMPLATES:
        write_docx(os.path.join(HERE, entry[0]), entry[7])
    with open(os.path.join(HERE, "templates_metadata.json"), "w", encoding="utf-8", newline="\n") as f:
        json.dump([metadata(t) for t in TEMPLATES], f, ensure_ascii=False, indent=1)
        f.write("\n")
    print("wrote %d templates and templates_metadata.json to %s" % (len(TEMPLATES), HERE))


if __name__ == "__main__":
    main()
