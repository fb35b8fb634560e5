namespace MelleRix.Core.Enums
{
/// <summary>
/// Values start at 1; each comment names the regulation the pack follows.
/// </summary>
public enum RulePackType
{
    ND30_2020 = 1,        // Nghị định 30/2020/NĐ-CP
    HD05_VPTW = 2,        // Hướng dẫn 05-HD/VPTW
    TT68_2023_BQP = 3,    // Thông tư 68/2023/TT-BQP
    HD29_TWDTN = 4,       // Hướng dẫn 29-HD/TWĐTN-VP
    CAND_TT26_BCA = 5,    // Thông tư 26/2024/TT-BCA (Công an nhân dân)
    CONGDOAN_QD933_TLD = 6 // Quyết định 933-QĐ/TLĐ (Tổng Liên đoàn Lao động Việt Nam)
}
}
