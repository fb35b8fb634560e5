/*
 * Drives spell checking of a Word document. A scan clears the issue list, captures each
 * paragraph's text and document bounds, passes the text to SpellCheckService and stores every
 * returned issue with its paragraph's start and end. An issue's document position is its paragraph
 * start plus its paragraph-relative offset. The fix methods read those positions, check that the
 * word there is still the issue's original text, write the replacement through Word ranges, and
 * move the stored offsets of the remaining issues by the length change. Fix, ignore and dictionary
 * calls also remove handled issues from the one shared list that ActiveIssues exposes.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using MelleRix.Core.SpellCheck;
using MelleRix.Core.SpellCheck.Models;

namespace MelleRix.WordEngine.SpellCheck
{
    /// <summary>
    /// Bộ điều khiển Form Sửa Lỗi Chính Tả, hoạt động độc lập và bảo trì danh sách các lỗi hiện hành.
    /// </summary>
    public class WordSpellCheckController
    {
        private readonly Microsoft.Office.Interop.Word.Application _app;
        /// <summary>
        /// Optional at construction; AnalyzeSnapshot creates one when it is still null, so this can
        /// change after construction.
        /// </summary>
        private MelleRix.Core.SpellCheck.SpellCheckService _spellService;
        /// <summary>
        /// Every scan, fix and ignore call reads and edits this list in place; ActiveIssues hands
        /// out this same instance rather than a copy.
        /// </summary>
        private readonly List<WordSpellIssueContext> _activeIssues;

        public List<WordSpellIssueContext> ActiveIssues => _activeIssues;
        public MelleRix.Core.SpellCheck.SpellCheckService SpellService => _spellService;

        public WordSpellCheckController(Microsoft.Office.Interop.Word.Application app, MelleRix.Core.SpellCheck.SpellCheckService spellService = null)
        {
            _app = app;
            _spellService = spellService;
            _activeIssues = new List<WordSpellIssueContext>();
        }

        /// <summary>
        /// BeginScan resets state and gives the paragraph count, then paragraphs 1 to that count
        /// are captured, analysed and appended. A null document gives a count of 0 and an empty
        /// list. The live list is returned, so later fixes change what the caller holds.
        /// </summary>
        public List<WordSpellIssueContext> ScanDocument(Document doc, MelleRix.Core.SpellCheck.Models.SpellCheckProfile profile = default(MelleRix.Core.SpellCheck.Models.SpellCheckProfile))
        {
            int totalParagraphs = BeginScan(doc);
            for (int i = 1; i <= totalParagraphs; i++)
            {
                ScanParagraph(doc, i, profile);
            }

            return _activeIssues;
        }

        /// <summary>
        /// Has to run before a series of ScanParagraph calls, since ScanParagraph only appends. The
        /// list is cleared before the null check, so a null document still empties it.
        /// </summary>
        public int BeginScan(Document doc)
        {
            _activeIssues.Clear();
            if (doc == null)
            {
                return 0;
            }

            if (_spellService != null)
            {
                _spellService.ResetDocumentSession();
            }

            return doc.Paragraphs.Count;
        }

        /// <summary>
        /// Chains CaptureParagraph, the AnalyzeSnapshot overload without a cancellation token, and
        /// AddIssues for one 1-based paragraph.
        /// </summary>
        public void ScanParagraph(Document doc, int paragraphIndex, MelleRix.Core.SpellCheck.Models.SpellCheckProfile profile)
        {
            AddIssues(AnalyzeSnapshot(CaptureParagraph(doc, paragraphIndex), profile));
        }

        /// <summary>
        /// Reads one paragraph through Word's 1-based Paragraphs collection and copies its text and
        /// bounds into a snapshot, so analysis needs no further COM calls.
        /// </summary>
        public SpellParagraphSnapshot CaptureParagraph(Document doc, int paragraphIndex)
        {
            Paragraph para = null;
            Microsoft.Office.Interop.Word.Range r = null;
            try
            {
                para = doc.Paragraphs[paragraphIndex];
                r = para.Range;
                string raw = r.Text;
                // Only the end is trimmed, so index 0 of the text still matches r.Start and issue
                // offsets added to RangeStart land on the right characters. r.End is kept
                // untrimmed and so includes the paragraph mark. Null text becomes empty.
                string paraTextTrim = (raw ?? string.Empty).TrimEnd('\r', '\a', '\n');
                return new SpellParagraphSnapshot(paraTextTrim, paragraphIndex, r.Start, r.End);
            }
            finally
            {
                // Both COM references reach ComReleaser even when reading the text throws.
                MelleRix.WordEngine.Interop.ComReleaser.Release(ref r);
                MelleRix.WordEngine.Interop.ComReleaser.Release(ref para);
            }
        }

        public List<WordSpellIssueContext> AnalyzeSnapshot(
            SpellParagraphSnapshot snapshot,
            MelleRix.Core.SpellCheck.Models.SpellCheckProfile profile)
        {
            return AnalyzeSnapshot(snapshot, profile, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Throws at once if cancellation was already requested, and passes the token on to
        /// CheckParagraph. A null snapshot or blank text returns an empty list without touching the
        /// service.
        /// </summary>
        public List<WordSpellIssueContext> AnalyzeSnapshot(
            SpellParagraphSnapshot snapshot,
            MelleRix.Core.SpellCheck.Models.SpellCheckProfile profile,
            System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = new List<WordSpellIssueContext>();
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Text))
            {
                return result;
            }

            // The service is created here, so IgnoreAll, AddToDictionary and BeginScan only reach
            // one after a first analysis when none was supplied.
            if (_spellService == null)
            {
                _spellService = new MelleRix.Core.SpellCheck.SpellCheckService();
            }

            List<MelleRix.Core.SpellCheck.Models.SpellCheckIssue> issues = _spellService.CheckParagraph(
                snapshot.Text,
                snapshot.ParagraphIndex,
                profile,
                cancellationToken);
            for (int i = 0; i < issues.Count; i++)
            {
                // Each issue keeps its snapshot's paragraph bounds, while its own Start and End
                // stay relative to the trimmed paragraph text.
                result.Add(new WordSpellIssueContext(issues[i], snapshot.ParagraphIndex, snapshot.RangeStart, snapshot.RangeEnd));
            }

            return result;
        }

        /// <summary>
        /// Appends without removing duplicates; null is ignored.
        /// </summary>
        public void AddIssues(List<WordSpellIssueContext> issues)
        {
            if (issues != null)
            {
                _activeIssues.AddRange(issues);
            }
        }

        /// <summary>
        /// Selects the paragraph start plus the issue offsets: for example, ParaRangeStart 120 and
        /// an issue at 4..9 select 124..129. Unlike the preview, it does not check that the text
        /// there still matches. Any COM error is swallowed, so nothing is thrown to the caller.
        /// </summary>
        public void HighlightIssue(Microsoft.Office.Interop.Word.Document doc, WordSpellIssueContext issueCtx)
        {
            if (doc == null || issueCtx == null) return;

            try
            {
                int start = issueCtx.ParaRangeStart + issueCtx.Issue.Start;
                int end = issueCtx.ParaRangeStart + issueCtx.Issue.End;

                if (start >= 0 && end > start)
                {
                    object startIdx = start;
                    object endIdx = end;
                    Microsoft.Office.Interop.Word.Range range = doc.Range(ref startIdx, ref endIdx);
                    range.Select();
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds before and after snippets and also serves as the staleness check for ReplaceIssue
        /// and ReplaceAll. It returns false with both outputs empty when inputs are missing, when
        /// the range falls outside the paragraph, when the document no longer holds the original
        /// word there, or when the offsets exceed the paragraph text.
        /// </summary>
        public bool TryGetReplacementPreview(
            Microsoft.Office.Interop.Word.Document doc,
            WordSpellIssueContext issueCtx,
            string replacementText,
            bool matchCase,
            out string before,
            out string after)
        {
            before = after = string.Empty;
            if (doc == null || issueCtx == null || string.IsNullOrEmpty(replacementText))
            {
                return false;
            }

            int rangeStart = issueCtx.ParaRangeStart + issueCtx.Issue.Start;
            int rangeEnd = issueCtx.ParaRangeStart + issueCtx.Issue.End;
            // rangeEnd may equal ParaRangeEnd but not pass it, so a word cannot reach into the
            // next paragraph.
            if (rangeStart < 0 || rangeEnd <= rangeStart || rangeEnd > issueCtx.ParaRangeEnd)
            {
                return false;
            }

            Microsoft.Office.Interop.Word.Range targetRange = null;
            Microsoft.Office.Interop.Word.Range paraRange = null;
            try
            {
                object startIdx = rangeStart;
                object endIdx = rangeEnd;
                targetRange = doc.Range(ref startIdx, ref endIdx);

                // Chỉ dựng preview khi range hiện tại vẫn còn đúng từ đang bị đề nghị là sai.
                if (!string.Equals(targetRange.Text, issueCtx.Issue.Original, StringComparison.Ordinal))
                {
                    return false;
                }

                object paraStartIdx = issueCtx.ParaRangeStart;
                object paraEndIdx = issueCtx.ParaRangeEnd;
                paraRange = doc.Range(ref paraStartIdx, ref paraEndIdx);
                // Read straight from the paragraph range, this text keeps the trailing paragraph
                // mark that CaptureParagraph trimmed. Local offsets are the same in both versions
                // because only the end differs.
                string paraText = paraRange.Text ?? string.Empty;
                int localStart = issueCtx.Issue.Start;
                int localEnd = issueCtx.Issue.End;
                if (localStart < 0 || localEnd > paraText.Length)
                {
                    return false;
                }

                // Example: an issue at 50..55 in a 70-character paragraph gives previewStart 15
                // and previewEnd min(70, 90) = 70, so only a leading ellipsis is added.
                const int contextCharacters = 35;
                int previewStart = Math.Max(0, localStart - contextCharacters);
                int previewEnd = Math.Min(paraText.Length, localEnd + contextCharacters);
                string leadingMarker = previewStart > 0 ? "…" : string.Empty;
                string trailingMarker = previewEnd < paraText.Length ? "…" : string.Empty;
                string replacementValue = matchCase
                    ? MatchCase(issueCtx.Issue.Original, replacementText)
                    : replacementText;

                // The slice may end on the paragraph mark; CleanPreview turns such control
                // characters into spaces and trims them.
                before = CleanPreview(leadingMarker + paraText.Substring(previewStart, previewEnd - previewStart) + trailingMarker);
                after = CleanPreview(leadingMarker +
                                     paraText.Substring(previewStart, localStart - previewStart) +
                                     replacementValue +
                                     paraText.Substring(localEnd, previewEnd - localEnd) +
                                     trailingMarker);
                return true;
            }
            finally
            {
                MelleRix.WordEngine.Interop.ComReleaser.Release(ref paraRange);
                MelleRix.WordEngine.Interop.ComReleaser.Release(ref targetRange);
            }
        }

        /// <summary>
        /// Replacement happens before Trim, so control characters at either end become spaces and
        /// are then removed. The ellipsis markers are not whitespace and survive the Trim.
        /// </summary>
        private static string CleanPreview(string text)
        {
            return text.Replace('\r', ' ').Replace('\n', ' ').Replace('\a', ' ').Trim();
        }

        /// <summary>
        /// Fixes one issue. Stale positions are rejected before anything is written; then the text
        /// is overwritten, later issues are moved by the length change, and the issue leaves the
        /// list. Write errors are swallowed and reported as false.
        /// </summary>
        public bool ReplaceIssue(Microsoft.Office.Interop.Word.Document doc, WordSpellIssueContext issueCtx, string replacementText)
        {
            if (doc == null || issueCtx == null || string.IsNullOrEmpty(replacementText))
            {
                return false;
            }

            // matchCase is false because only the validation result matters here; both snippets
            // are discarded, and the text is written exactly as given.
            if (!TryGetReplacementPreview(doc, issueCtx, replacementText, false, out _, out _))
            {
                return false;
            }

            using (var undo = new MelleRix.WordEngine.Interop.SafeUndoScope(_app, "V-Format Sửa Chính Tả"))
            {
                try
                {
                    int rangeStart = issueCtx.ParaRangeStart + issueCtx.Issue.Start;
                    int rangeEnd = issueCtx.ParaRangeStart + issueCtx.Issue.End;

                    if (rangeStart >= 0 && rangeEnd > rangeStart)
                    {
                        object startIdx = rangeStart;
                        object endIdx = rangeEnd;
                        Microsoft.Office.Interop.Word.Range range = doc.Range(ref startIdx, ref endIdx);
                        int oldLength = rangeEnd - rangeStart;
                        int newLength = replacementText.Length;
                        // Example: writing a 5-character word over a 2-character one gives shift
                        // +3, which ShiftIssues adds to offsets after this word.
                        int shift = newLength - oldLength;

                        // Ghi đè chữ đúng chính tả
                        range.Text = replacementText;

                        // The edited issue is still in the list at this point. ShiftIssues moves
                        // only its ParaRangeEnd, since its Start is not greater than its own, and
                        // it is removed on the next line.
                        ShiftIssues(issueCtx, shift);

                        // Xóa khỏi danh sách
                        _activeIssues.Remove(issueCtx);
                        return true;
                    }
                }
                catch { return false; }
            }

            return false;
        }

        /// <summary>
        /// Moves the issues left in the list after an edit of the given issue's word changed its
        /// length by shift: later issues of its paragraph, the end of that paragraph, and the
        /// bounds of the paragraphs after it.
        /// </summary>
        private void ShiftIssues(WordSpellIssueContext edited, int shift)
        {
            foreach (var other in _activeIssues)
            {
                // In the same paragraph only issues starting after the edited one move: with shift
                // +3, an issue at 20..24 becomes 23..27 while one at 5..8 stays. Every issue there
                // gets the new paragraph end.
                if (other.ParagraphIndex == edited.ParagraphIndex)
                {
                    if (other.Issue.Start > edited.Issue.Start)
                    {
                        other.Issue.Start += shift;
                        other.Issue.End += shift;
                    }
                    other.ParaRangeEnd += shift;
                }
                else if (other.ParagraphIndex > edited.ParagraphIndex)
                {
                    // Later paragraphs move as a whole and keep their relative issue offsets;
                    // earlier paragraphs are untouched.
                    other.ParaRangeStart += shift;
                    other.ParaRangeEnd += shift;
                }
            }
        }

        /// <summary>
        /// Picks the first stored issue whose original matches the token, ignoring case, and
        /// forwards it to the group overload. When nothing matches, the null selection makes that
        /// overload return 0.
        /// </summary>
        public int ReplaceAll(Document doc, string originalToken, string replacementText)
        {
            if (doc == null || string.IsNullOrEmpty(originalToken) || string.IsNullOrEmpty(replacementText))
                return 0;

            var match = _activeIssues.Find(x => x.Issue.Original.Equals(originalToken, StringComparison.OrdinalIgnoreCase));
            return ReplaceAll(doc, match, replacementText);
        }

        /// <summary>
        /// Groups the issues that are fixed together: same original ignoring case, same Type, same
        /// RuleId compared exactly, and same first suggestion ignoring case. The result includes
        /// the selection itself, and is empty when the selection is null or no longer listed.
        /// </summary>
        public List<WordSpellIssueContext> GetReplacementGroup(WordSpellIssueContext selected)
        {
            if (selected == null || !_activeIssues.Contains(selected))
            {
                return new List<WordSpellIssueContext>();
            }

            return _activeIssues.FindAll(x =>
                x.Issue.Original.Equals(selected.Issue.Original, StringComparison.OrdinalIgnoreCase) &&
                x.Issue.Type == selected.Issue.Type &&
                string.Equals(x.Issue.RuleId, selected.Issue.RuleId, StringComparison.Ordinal) &&
                string.Equals(x.Issue.FirstSuggestion, selected.Issue.FirstSuggestion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces the whole group or none of it. Every entry is first checked through
        /// TryGetReplacementPreview, and one stale or out-of-range entry returns 0 before any
        /// write.
        /// </summary>
        public int ReplaceAll(Document doc, WordSpellIssueContext selected, string replacementText)
        {
            if (doc == null || selected == null || string.IsNullOrEmpty(replacementText))
                return 0;

            string tokenToFind = selected.Issue.Original;
            List<WordSpellIssueContext> toReplace = GetReplacementGroup(selected);

            if (toReplace.Count == 0)
                return 0;

            for (int i = 0; i < toReplace.Count; i++)
            {
                if (!TryGetReplacementPreview(doc, toReplace[i], replacementText, true, out _, out _))
                {
                    return 0;
                }
            }

            // === CHỐNG VỠ OFFSET TỌA ĐỘ ===
            // Sắp xếp từ vị trí CUỐI ĐOẠN ngược lên đầu đoạn (descending order)
            toReplace.Sort((a, b) =>
            {
                // Absolute document positions are compared so entries from different paragraphs
                // order correctly. Because the last position is written first, every entry not yet
                // written lies earlier in the document and keeps a valid position.
                int posA = a.ParaRangeStart + a.Issue.Start;
                int posB = b.ParaRangeStart + b.Issue.Start;
                return posB.CompareTo(posA);
            });

            int count = 0;
            // All writes of the group sit inside one SafeUndoScope opened on the application,
            // labelled with the searched token.
            using (var undo = new MelleRix.WordEngine.Interop.SafeUndoScope(_app, "V-Format Sửa Tất Cả: " + tokenToFind))
            {
                foreach (var ctx in toReplace)
                {
                    try
                    {
                        int rangeStart = ctx.ParaRangeStart + ctx.Issue.Start;
                        int rangeEnd = ctx.ParaRangeStart + ctx.Issue.End;

                        if (rangeStart >= 0 && rangeEnd > rangeStart)
                        {
                            object startIdx = rangeStart;
                            object endIdx = rangeEnd;
                            Microsoft.Office.Interop.Word.Range range = doc.Range(ref startIdx, ref endIdx);
                            int oldLength = rangeEnd - rangeStart;
                            // Casing follows each occurrence's own original, so in one group "TEH"
                            // becomes "THE" while "Teh" becomes "The".
                            string newReplacement = MatchCase(ctx.Issue.Original, replacementText);
                            range.Text = newReplacement;

                            int shift = newReplacement.Length - oldLength;

                            // Cập nhật các lỗi khác (nếu có) cùng đoạn VÀ PHẢI
                            for (int j = 0; j < _activeIssues.Count; j++)
                            {
                                var other = _activeIssues[j];
                                // The entry being written is skipped, since it is removed right
                                // after this loop.
                                if (other == ctx) continue;
                                int otherPosStart = other.ParaRangeStart + other.Issue.Start;
                                // Only issues positioned after the edit move: those in the same
                                // paragraph get their offsets shifted, and those in later
                                // paragraphs get both paragraph bounds shifted.
                                if (otherPosStart > rangeStart)
                                {
                                    if (other.ParagraphIndex == ctx.ParagraphIndex)
                                    {
                                        other.Issue.Start += shift;
                                        other.Issue.End += shift;
                                    }
                                    else
                                    {
                                        other.ParaRangeStart += shift;
                                        other.ParaRangeEnd += shift;
                                    }
                                }
                            }

                            // Xóa khỏi danh sách hoạt động
                            _activeIssues.Remove(ctx);
                            // Counts only writes that succeeded; a failing entry is passed over
                            // silently and the loop goes on with earlier positions.
                            count++;
                        }
                    }
                    catch { }
                }
            }

            return count;
        }

        /// <summary>
        /// Copies the casing of original onto target. If original has no lowercase letter and more
        /// than one character, the whole target is upper-cased. Otherwise a capital first character
        /// capitalises only target's first character. Anything else returns target unchanged, and
        /// an empty input on either side returns target as is. An original without letters, such as
        /// "12", counts as all caps.
        /// </summary>
        private static string MatchCase(string original, string target)
        {
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(target)) return target;

            // Check if original is all caps (uppercase)
            bool isAllCaps = true;
            for (int i = 0; i < original.Length; i++)
            {
                char c = original[i];
                if (char.IsLetter(c) && !char.IsUpper(c) && c != 'Đ')
                {
                    isAllCaps = false;
                    break;
                }
            }
            // A single capital such as "A" is not treated as all caps and falls through to
            // first-letter capitalisation.
            if (isAllCaps && original.Length > 1)
            {
                return target.ToUpperInvariant();
            }

            // Check if original starts with uppercase
            if (char.IsUpper(original[0]))
            {
                return char.ToUpperInvariant(target[0]) + (target.Length > 1 ? target.Substring(1) : string.Empty);
            }

            return target;
        }

        /// <summary>
        /// Affects only this occurrence: it is marked ignored and dropped without telling the
        /// service, so the same word elsewhere stays listed.
        /// </summary>
        public void IgnoreIssue(WordSpellIssueContext issueCtx)
        {
            if (issueCtx != null)
            {
                issueCtx.Issue.IsIgnored = true;
                _activeIssues.Remove(issueCtx);
            }
        }

        /// <summary>
        /// The word goes to the service only when one exists, but every stored issue with that
        /// original, ignoring case, is removed either way.
        /// </summary>
        public void IgnoreAll(string token)
        {
            if (string.IsNullOrEmpty(token))
                return;

            if (_spellService != null)
            {
                _spellService.IgnoreWord(token);
            }

            _activeIssues.RemoveAll(x => x.Issue.Original.Equals(token, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the count taken before clearing. Each occurrence's word is sent to the service,
        /// so a repeated word is passed once per occurrence.
        /// </summary>
        public int IgnoreAllIssues()
        {
            int ignoredCount = _activeIssues.Count;
            foreach (var ctx in _activeIssues)
            {
                ctx.Issue.IsIgnored = true;
                if (_spellService != null)
                {
                    _spellService.IgnoreWord(ctx.Issue.Original);
                }
            }

            _activeIssues.Clear();
            return ignoredCount;
        }

        /// <summary>
        /// Turns every active issue with a non-blank first suggestion into a planned write,
        /// dropping any whose adapted suggestion equals the original exactly. skipped counts every
        /// issue left out, whether it has no suggestion, no change or an overlap.
        /// </summary>
        public System.Collections.Generic.List<SpellReplacement> BuildReplacementPlan(out int skipped)
        {
            var plan = new System.Collections.Generic.List<SpellReplacement>();
            foreach (var ctx in _activeIssues)
            {
                string replacement = ctx.Issue.FirstSuggestion;
                if (string.IsNullOrWhiteSpace(replacement))
                {
                    continue;
                }
                // Issues of type Abbreviation keep their suggestion exactly as given, so a full
                // form such as "Ủy ban nhân dân (UBND)" does not take the capitals of "UBND";
                // every other type has its casing adapted to the original.
                if (ctx.Issue.Type != SpellCheckIssueType.Abbreviation)
                {
                    replacement = MatchCase(ctx.Issue.Original, replacement);
                }
                if (!string.Equals(ctx.Issue.Original, replacement, StringComparison.Ordinal))
                {
                    plan.Add(new SpellReplacement(ctx, replacement));
                }
            }
            // Không thay các vị trí có vùng chồng lấn: loại bỏ cả hai bên xung đột.
            plan.Sort((a, b) => a.Start.CompareTo(b.Start));
            var conflicts = new System.Collections.Generic.HashSet<SpellReplacement>();
            // Starts are sorted, so the inner loop stops at the first entry starting at or after
            // plan[i].End. Entries at 10..15 and 13..18 overlap and are both removed, while 10..15
            // and 15..20 only touch and both stay.
            for (int i = 0; i < plan.Count; i++)
            {
                for (int j = i + 1; j < plan.Count && plan[j].Start < plan[i].End; j++)
                {
                    conflicts.Add(plan[i]);
                    conflicts.Add(plan[j]);
                }
            }
            plan.RemoveAll(x => conflicts.Contains(x));
            // Example: 10 active issues, of which 2 lack a suggestion and 2 conflict, leave a plan
            // of 6 and give skipped 4.
            skipped = _activeIssues.Count - plan.Count;
            return plan;
        }

        /// <summary>
        /// Applies a plan from BuildReplacementPlan in two passes. The first pass returns 0 with
        /// nothing written if any entry's issue has left the list, if the document text at its
        /// stored range differs from its original, or if Word throws.
        /// </summary>
        public int ReplaceAllIssues(Document doc, System.Collections.Generic.List<SpellReplacement> plan)
        {
            if (doc == null || plan == null || plan.Count == 0) return 0;
            try
            {
                foreach (var item in plan)
                {
                    if (!_activeIssues.Contains(item.Context)) return 0;
                    Microsoft.Office.Interop.Word.Range r = null;
                    try
                    {
                        object startIdx = item.Start;
                        object endIdx = item.End;
                        r = doc.Range(ref startIdx, ref endIdx);
                        if (!string.Equals(r.Text, item.Original, StringComparison.Ordinal)) return 0;
                    }
                    finally { MelleRix.WordEngine.Interop.ComReleaser.Release(ref r); }
                }
            }
            catch { return 0; }
            // Sorting a copy leaves the caller's plan in its original order.
            var ordered = new System.Collections.Generic.List<SpellReplacement>(plan);
            // Ghi từ vị trí cuối đoạn ngược về đầu để giữ nguyên offset của các vị trí trước đó.
            ordered.Sort((a, b) => b.Start.CompareTo(a.Start));
            int count = 0;
            using (var undo = new MelleRix.WordEngine.Interop.SafeUndoScope(_app, "V-Format Sửa Tất Cả Lỗi"))
            {
                foreach (var item in ordered)
                {
                    Microsoft.Office.Interop.Word.Range r = null;
                    try
                    {
                        object startIdx = item.Start;
                        object endIdx = item.End;
                        r = doc.Range(ref startIdx, ref endIdx);
                        r.Text = item.Replacement;
                        // Plan positions were fixed when the plan was built and ShiftIssues does
                        // not move them. Because entries do not overlap and are written last to
                        // first, every position still to be written lies before the edits and
                        // stays correct. ShiftIssues keeps the stored issues in step for later
                        // calls.
                        ShiftIssues(item.Context, item.Replacement.Length - (item.End - item.Start));
                        _activeIssues.Remove(item.Context);
                        count++;
                    }
                    catch { break; }
                    finally { MelleRix.WordEngine.Interop.ComReleaser.Release(ref r); }
                }
            }
            // After a failing write the loop stops, and the count covers only the writes made
            // before it, which stay in the document.
            return count;
        }

        /// <summary>
        /// Works like IgnoreAll but sends the word to the service's custom word list. Matching
        /// issues are removed, ignoring case, whether or not a service exists.
        /// </summary>
        public void AddToDictionary(string token)
        {
            if (string.IsNullOrEmpty(token))
                return;

            if (_spellService != null)
            {
                _spellService.AddCustomWord(token);
            }

            _activeIssues.RemoveAll(x => x.Issue.Original.Equals(token, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// One planned write. Original, Start and End are copied from the context as absolute document
    /// positions when it is built, and stay fixed even if ShiftIssues later moves the context's
    /// offsets.
    /// </summary>
    public sealed class SpellReplacement
    {
        public WordSpellIssueContext Context { get; private set; }
        public string Replacement { get; private set; }
        public string Original { get; private set; }
        public int Start { get; private set; }
        public int End { get; private set; }
        public SpellReplacement(WordSpellIssueContext context, string replacement)
        {
            Context = context;
            Replacement = replacement;
            Original = context.Issue.Original;
            Start = context.ParaRangeStart + context.Issue.Start;
            End = context.ParaRangeStart + context.Issue.End;
        }
    }
}
