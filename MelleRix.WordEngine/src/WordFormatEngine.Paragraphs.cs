/*
 * Walks the document's paragraphs in order, gives each one a semantic role and applies that role's
 * formatting, then returns how many paragraphs it counted as processed. Before the loop it
 * normalizes the document-type paragraph and turns automatic body numbering into literal text, so
 * the rule engine and the regex checks see real numbers. Inside the loop, flags carried from one
 * paragraph to the next refine the rule engine's guess using the paragraphs before it. These flags
 * cover the title frame, the recipient list, body start, signature reached and the last bare
 * Part/Chapter label. The final role picks a style through DocumentStyleResolver and
 * ParagraphFormatter applies it. Role- and rule-pack-specific touch-ups then overwrite parts of
 * that result, so they must run after FormatParagraph.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using MelleRix.Core.Common;
using MelleRix.Core.Enums;
using MelleRix.Core.Models;
using MelleRix.Core.Rules;
using MelleRix.WordEngine.Builders;
using MelleRix.WordEngine.Formatters;
using MelleRix.WordEngine.Interop;

namespace MelleRix.WordEngine
{
    public partial class WordFormatEngine
    {
        /// <summary>
        /// The count covers separators, every paragraph from the signature anchor onward, and
        /// paragraphs that reach the end of the loop body without throwing. Table, blank and
        /// raw-header paragraphs are skipped and not counted. onProgress receives (index, total)
        /// every fifth paragraph and on the last one; when it is null, ReportProgress is called
        /// instead.
        /// </summary>
        private int FormatAllParagraphs(Document doc, ProfileModel profile, Action<int, int> onProgress = null)
        {
            // Normalize the document-type paragraph before the paragraphs are classified.
            NormalizeDocumentTypeParagraph(doc);

            int processed = 0;

            // Determine the raw header / table boundary used for converting
            // automatic body numbering.
            int rawHeaderEnd = 0;
            // Everything in this boundary step shares one empty catch. If any call throws,
            // rawHeaderEnd keeps its last assigned value, numbering conversion is skipped, and
            // paragraph formatting still goes ahead.
            Table firstTable = null;
            try
            {
                rawHeaderEnd = SemanticComponentFormatter.RawHeaderEnd(doc);
                firstTable = doc.Tables.Count > 0 ? doc.Tables[1] : null;
                // A first table that starts within the first 200 characters is treated as part of
                // the header block, so the boundary moves to the table's end. For example, with
                // RawHeaderEnd 120 and a table spanning 0–350, rawHeaderEnd becomes 350.
                if (firstTable != null && firstTable.Range.Start < 200)
                {
                    rawHeaderEnd = Math.Max(rawHeaderEnd, firstTable.Range.End);
                }

                // Turn automatic list numbering in the body into literal text
                // BEFORE the rule engine classifies the paragraphs.
                ConvertBodyAutoNumbering(doc, rawHeaderEnd);
            }
            catch { }

            // The paragraph count is read once, after numbering conversion, and the loop indexes
            // this same collection.
            Paragraphs paras = doc.Paragraphs;
            int paraCount = paras.Count;

            // State-machine buffer for detecting the document title and its continuation lines
            bool isDecisionFrame = false;
            // These three flags are fixed for the whole run. They select rule-pack variants below:
            // separator size and bold, legal-ground dashes, Part/Chapter label casing,
            // clause-number bold and the recipient-line styling.
            bool isPartyFrame = profile.RulePack == RulePackType.HD05_VPTW;
            bool isMilitaryFrame = profile.RulePack == RulePackType.TT68_2023_BQP;
            bool isYouthUnionFrame = RulePackTraits.IsYouthUnion(profile.RulePack);
            // Set at the first article title and never cleared; the military pack bolds clause
            // numbers only before that point.
            bool hasSeenArticle = false;

            // State machine for Administrative List continuations
            bool isRecipientList = false;

            // Starting document type for style resolution. It is replaced by a later title line's
            // text when that line contains QUYET DINH, NGHI QUYET, QUY CHE or QUY DINH in its
            // unsigned upper-case form.
            string frameDocType = DetectPrimaryDocumentType(doc);

            // Number of continuation lines attached to the document title
            int titleContinuationCount = 0;

            // State-machine buffer for detecting Preamble end
            bool isBodyStarted = false;

            // Anti-split tracking
            bool signaturePlaced = false;

            // Last bare Part/Chapter label, so the title line after it takes the same role
            SemanticRole? lastChapterRole = null;

            // Starting point for body search: end of the raw header
            int bodySearchStart = SemanticComponentFormatter.RawHeaderEnd(doc);

            // Word collections are 1-based, so the loop runs from 1 through paraCount inclusive.
            for (int i = 1; i <= paraCount; i++)
            {
                OperationProgress.Step();

                // Throttle progress callback reporting to the UI so we don't flood
                // the message pump with one cross-thread invoke per paragraph.
                if (onProgress != null
                    && (i % 5 == 0 || i == paraCount))
                {
                    // With 23 paragraphs the callback fires at 5, 10, 15, 20 and 23. Exceptions
                    // from the callback are swallowed so formatting carries on.
                    try { onProgress(i, paraCount); } catch { }
                }

                // Declared outside the try so the finally block can release the COM object on
                // every path, including the continue statements.
                Paragraph para = null;
                try
                {
                    para = paras[i];

                    // Skip paragraphs that live inside a table cell.
                    if (para.Range.Tables.Count > 0)
                    {
                        // Table paragraphs are skipped before any other check and are not counted
                        // in processed.
                        continue;
                    }

                    // The alignment is captured before any formatting, so the direct-recipient
                    // step can keep a line centered even after FormatParagraph changes it.
                    WdParagraphAlignment originalParaAlign = para.Format.Alignment;
                    string pText = para.Range.Text;
                    if (string.IsNullOrEmpty(pText) || pText.Trim().Length == 0)
                    {
                        continue;
                    }

                    // Skip ANY paragraph that still lives inside the raw source
                    // header. The header is rebuilt separately, so rule-based
                    // classification must not touch it.
                    if (bodySearchStart > 0 && para.Range.Start < bodySearchStart)
                    {
                        // A bodySearchStart of 0 turns this skip off. This boundary comes from
                        // RawHeaderEnd alone, not from the table-extended rawHeaderEnd used for
                        // numbering conversion.
                        continue;
                    }

                    // Paragraph marks, line feeds and cell-end characters are removed, so regex
                    // tests and the length limits below count only visible text.
                    string cleanText = pText.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                    // The literal checks below, such as "CAN CU" and "QUYET DINH:", compare
                    // against this unsigned upper-case form.
                    string cleanUpper = ConvertToUnsigned(cleanText).ToUpperInvariant();

                    // SIGNATURE PROTECTION: once the signature block has been reached near the
                    // end of the document, the remaining paragraphs are left as they are.
                    if (!signaturePlaced && i >= Math.Max(1, paraCount - 20))
                    {
                        // Only the last 21 paragraphs are tested. For paraCount 100, checking
                        // starts at i = 80, and with 10 paragraphs Math.Max keeps the start at 1.
                        // A strong anchor counts at once; a standalone sign position counts only
                        // when no body content follows it.
                        bool isSignAnchor = SignatureRebuilder.HasStrongSignatureAnchor(cleanText)
                                             || (RegexPatterns.IsStandaloneSignPosition(cleanText)
                                                 && !IsFollowedByBodyContent(paras, i, paraCount));

                        if (isSignAnchor)
                        {
                            signaturePlaced = true;
                        }
                    }

                    // signaturePlaced is never reset, so from the anchor onward each non-table,
                    // non-blank paragraph is counted as processed but left untouched.
                    if (signaturePlaced)
                    {
                        processed++;
                        continue;
                    }

                    // HEADER TAB CLEANUP: strip leading tab characters before classifying.
                    StripLeadingTabs(para);

                    // Marker spacing is best-effort: if it fails, the text stays as read and
                    // classification continues.
                    try
                    {
                        // Read a fresh view, since the tab cleanup above may have changed the paragraph.
                        string freshParaText = para.Range.Text ?? "";

                        // MARKER SPACE CLEANUP: insert the missing space after a leading
                        // list marker, then re-read the text so everything downstream
                        // sees the post-write paragraph state.
                        Match markerMatch = MissingSpaceAfterMarker.Match(freshParaText);
                        if (markerMatch.Success && para.Range.Fields.Count == 0)
                        {
                            // The collapsed range sits markerMatch.Length characters after the
                            // paragraph start, so the space lands right after the matched marker
                            // text.
                            Microsoft.Office.Interop.Word.Range markerRng = para.Range.Duplicate;
                            markerRng.SetRange(
                                para.Range.Start + markerMatch.Length,
                                para.Range.Start + markerMatch.Length);
                            markerRng.InsertAfter(" ");
                            // Each Duplicate range is a separate COM object and is released as
                            // soon as it has been used.
                            ComReleaser.Release(ref markerRng);

                            // pText is refreshed as well, because the rule engine classifies pText
                            // rather than cleanText.
                            pText = para.Range.Text;
                            cleanText = pText.Replace("\r", "").Replace("\n", "").Replace("\a", "").Trim();
                            cleanUpper = ConvertToUnsigned(cleanText).ToUpperInvariant();
                        }
                    }
                    catch { }

                    // The rule engine sees pText with its paragraph mark still attached; the
                    // overrides below test cleanText and cleanUpper.
                    SemanticRole currentRole = _ruleEngine.ClassifyParagraph(pText, i, paraCount, false);

                    // A sign-position guess that is not a standalone sign position is body text.
                    if (currentRole == SemanticRole.SignTitle
                        && !RegexPatterns.IsStandaloneSignPosition(cleanText))
                    {
                        currentRole = SemanticRole.BodyText;
                    }

                    // A title guess that does not look like a document title is body text.
                    if (currentRole == SemanticRole.DocumentType
                        && !IsLikelyDocumentTitle(cleanText, i, isBodyStarted))
                    {
                        currentRole = SemanticRole.BodyText;
                    }

                    // =========================================================
                    // COMPREHENSIVE SEPARATOR LINE DETECTION
                    // =========================================================
                    if (HeaderRebuilder.IsSeparatorLine(cleanText))
                    {
                        // A separator closes any open title frame, so the lines after it are not
                        // taken as title continuations.
                        isDecisionFrame = false;

                        // Keep the separator with the paragraph that follows it.
                        para.Range.ParagraphFormat.KeepWithNext = -1;

                        para.Range.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                        para.Range.ParagraphFormat.FirstLineIndent = 0;
                        para.Range.ParagraphFormat.LeftIndent = 0;
                        para.Range.ParagraphFormat.RightIndent = 0;
                        para.Range.ParagraphFormat.SpaceBefore = 2;
                        para.Range.ParagraphFormat.SpaceAfter = 6;
                        para.Range.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                        para.Range.Font.Name = InsertFont;
                        // The party (HD05) and youth-union schemes use a 14 pt separator. All
                        // other schemes use 10 pt.
                        para.Range.Font.Size = (isPartyFrame || isYouthUnionFrame) ? 14 : 10;
                        // Word interop uses -1 for true and 0 for false on Bold, Italic and
                        // similar flags. Youth-union separators end up non-bold; every other pack
                        // bolds them.
                        para.Range.Font.Bold = isYouthUnionFrame ? 0 : -1;
                        para.Range.Font.Italic = 0;
                        para.Range.Font.Underline = WdUnderline.wdUnderlineNone;

                        // Paragraph borders are cleared both through Enable and through each
                        // border's line style. A border that rejects the change is skipped on its
                        // own without stopping the others.
                        try
                        {
                            para.Range.ParagraphFormat.Borders.Enable = 0;
                            foreach (Microsoft.Office.Interop.Word.Border b in para.Borders)
                            {
                                try { b.LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                            }
                        }
                        catch { }

                        // Separators are counted here and skip all role-based formatting below.
                        processed++;
                        continue;
                    }

                    // =========================================================
                    // Document title continuation (Body start)
                    // =========================================================
                    if (isDecisionFrame)
                    {
                        // While a title frame is open, each following line is either a
                        // continuation (SubjectExcerpt) or the cue that ends the frame. Cues are a
                        // legal-ground line, a numbered heading, a trailing colon, an abstract
                        // body boundary, or four continuations already taken. For example, the
                        // fifth line after the title ends the frame even with no other cue.
                        bool isFrameEnded = false;
                        if (cleanUpper.StartsWith("CAN CU") || RegexPatterns.LegalGround.IsMatch(cleanText)) isFrameEnded = true;
                        else if (IsRomanNumeralHeading(cleanText) || IsClauseHeading(cleanText) || IsLetterHeading(cleanText)) isFrameEnded = true;
                        else if (cleanText.EndsWith(":") || cleanUpper.EndsWith("NHU SAU:") || cleanUpper.EndsWith("NHU SAU :")) isFrameEnded = true;
                        else if (IsAbstractBodyBoundary(para, cleanText)) isFrameEnded = true;
                        else if (titleContinuationCount >= 4) isFrameEnded = true;

                        if (isFrameEnded)
                        {
                            // Ending the frame leaves currentRole as classified, and the same line
                            // can open a new frame just below if it looks like a title.
                            isDecisionFrame = false;
                        }
                        else
                        {
                            currentRole = SemanticRole.SubjectExcerpt;
                            titleContinuationCount++;
                        }
                    }

                    // A line taken as a continuation is never re-tested here because the frame is
                    // still open. A new title resets the continuation count to 0.
                    if (!isDecisionFrame && IsLikelyDocumentTitle(cleanText, i, isBodyStarted))
                    {
                        isDecisionFrame = true;
                        titleContinuationCount = 0;
                        currentRole = SemanticRole.DocumentType;
                        string normalizedUpper = ConvertToUnsigned(cleanText).ToUpperInvariant();
                        // Titles without one of these four unsigned names keep the earlier
                        // frameDocType.
                        if (normalizedUpper.Contains("QUYET DINH") || normalizedUpper.Contains("NGHI QUYET") ||
                            normalizedUpper.Contains("QUY CHE") || normalizedUpper.Contains("QUY DINH"))
                        {
                            frameDocType = cleanText;
                        }
                    }

                    // Heading tests run only outside a title frame, and the first match wins.
                    // Roman numerals are therefore tested before letter and clause headings. Each
                    // branch sets isBodyStarted, which is never cleared and later turns off
                    // legal-ground detection.
                    if (!isDecisionFrame)
                    {
                        if (IsRomanNumeralHeading(cleanText))
                        {
                            currentRole = SemanticRole.SectionHeader;
                            isBodyStarted = true;
                        }
                        else if (IsLetterHeading(cleanText))
                        {
                            // Lowercase letter items are list items; uppercase ones are clause headings.
                            currentRole = (char.IsLower(cleanText[0]) ? SemanticRole.PointText : SemanticRole.SectionHeader);
                            isBodyStarted = true;
                        }
                        else if (IsClauseHeading(cleanText))
                        {
                            currentRole = SemanticRole.ClauseText;
                            isBodyStarted = true;
                        }
                        else if (RegexPatterns.ArticleTitle.IsMatch(cleanText))
                        {
                            currentRole = SemanticRole.ArticleTitle;
                            isBodyStarted = true;
                        }
                        else if (RegexPatterns.PartHeader.IsMatch(cleanText))
                        {
                            currentRole = SemanticRole.PartHeader;
                            isBodyStarted = true;
                        }
                        else if (RegexPatterns.ChapterHeader.IsMatch(cleanText))
                        {
                            currentRole = SemanticRole.ChapterHeader;
                            isBodyStarted = true;
                        }
                        else if (RegexPatterns.SectionHeader.IsMatch(cleanText))
                        {
                            currentRole = SemanticRole.SectionHeader;
                            isBodyStarted = true;
                        }
                        else if (RegexPatterns.PointLetter.IsMatch(cleanText))
                        {
                            currentRole = SemanticRole.PointText;
                            isBodyStarted = true;
                        }
                        else if (cleanUpper == "QUYET DINH:" || cleanUpper.StartsWith("QUYET DINH:") || cleanUpper == "QUYET NGHI:" || cleanUpper.StartsWith("QUYET NGHI:") || cleanUpper == "YEU CAU:" || cleanUpper.StartsWith("YEU CAU:") || cleanText.EndsWith("như sau:") || cleanText.EndsWith("như sau :"))
                        {
                            // The decision label keeps its classified role; it only marks
                            // that the body has begun.
                            isBodyStarted = true;
                        }
                    }

                    // Standalone "Nơi nhận:" recipient-list header
                    if (RegexPatterns.RecipientHeader.IsMatch(cleanText))
                    {
                        // The header opens a list that stays open while lines start with "-" or
                        // "+". The first line without one closes the list and keeps its own role.
                        isRecipientList = true;
                        currentRole = SemanticRole.RecipientHeader;
                    }
                    // Dash recipient item following a recipient header
                    else if (isRecipientList)
                    {
                        if (cleanText.StartsWith("-") || cleanText.StartsWith("+"))
                        {
                            currentRole = SemanticRole.RecipientItem;
                        }
                        else
                        {
                            // End of administrative list
                            isRecipientList = false;
                        }
                    }
                    else if (currentRole == SemanticRole.RecipientItem)
                    {
                        // Outside a recipient list, a RecipientItem guess from the rule engine is
                        // demoted to PointText.
                        currentRole = SemanticRole.PointText;
                    }

                    // Before the body starts, "Căn cứ ..." lines are legal grounds.
                    if (!isBodyStarted && !isRecipientList
                        && (cleanUpper.StartsWith("CAN CU")
                            || RegexPatterns.LegalGround.IsMatch(cleanText)))
                    {
                        // Legal grounds are recognized only before the body starts and outside a
                        // recipient list. After the body starts, a LegalGround guess falls to
                        // BodyText in the else branch.
                        currentRole = SemanticRole.LegalGround;

                        // The party (HD05) scheme requires a leading "- " on every legal ground.
                        // Other schemes strip any such bullet.
                        if (isPartyFrame)
                        {
                            if (!cleanText.StartsWith("-"))
                            {
                                para.Range.InsertBefore("- ");
                                // cleanText is updated together with the document, so the tests
                                // that follow see the added dash.
                                cleanText = "- " + cleanText;
                            }
                        }
                        else if (cleanText.StartsWith("- ") || cleanText.StartsWith("-"))
                        {
                            // Strip a user-inserted bullet so the line starts flush left.
                            Microsoft.Office.Interop.Word.Range delRng = para.Range.Duplicate;
                            // The dash is found in the range text rather than in the trimmed
                            // cleanText, so leading whitespace in the range is included in the
                            // offset. A -1 from IndexOf is clamped to 0. "- Căn cứ" deletes two
                            // characters and "-Căn cứ" deletes one.
                            int dashIdx = Math.Max(0, (para.Range.Text ?? "").IndexOf('-'));
                            delRng.SetRange(delRng.Start + dashIdx, delRng.Start + dashIdx + (cleanText.StartsWith("- ") ? 2 : 1));
                            delRng.Delete();
                            ComReleaser.Release(ref delRng);
                        }

                        // Capitalize the first letter after "Căn cứ" when it names a document type.
                        try
                        {
                            // The text is re-read after the dash insert or delete, so the group
                            // index lines up with the range as it stands now.
                            string groundText = para.Range.Text ?? "";
                            // The pattern allows an optional leading dash and an optional "vào",
                            // then captures the first letter of the next word. With IgnoreCase an
                            // upper-case letter also matches, and the comparison below then leaves
                            // it unchanged.
                            Match capMatch = Regex.Match(groundText, @"^(?:-\s*)?Căn\s+cứ\s+(?:vào\s+)?([a-zà-ỹ])", RegexOptions.IgnoreCase);
                            // Capitalization goes ahead only when LegalGroundDocTypeAfterCanCu
                            // also matches the text; otherwise the match is dropped.
                            if (capMatch.Success && !LegalGroundDocTypeAfterCanCu.IsMatch(groundText))
                            {
                                capMatch = Match.Empty;
                            }
                            if (capMatch.Success)
                            {
                                Group letterGroup = capMatch.Groups[1];
                                string letter = letterGroup.Value;
                                string upperLetter = letter.ToUpper(CultureInfo.CurrentCulture);
                                if (letter != upperLetter)
                                {
                                    Microsoft.Office.Interop.Word.Range letterRng = para.Range.Duplicate;
                                    // letterGroup.Index is relative to the range text, so adding
                                    // the paragraph start gives the document position of the
                                    // single character that is replaced.
                                    letterRng.Start = para.Range.Start + letterGroup.Index;
                                    letterRng.End = letterRng.Start + 1;
                                    letterRng.Text = upperLetter;
                                    ComReleaser.Release(ref letterRng);
                                }
                            }
                        }
                        catch { }
                    }
                    else if (isBodyStarted && currentRole == SemanticRole.LegalGround)
                    {
                        currentRole = SemanticRole.BodyText;
                    }

                    // A title line right after a bare Part/Chapter label takes the label's role.
                    if (lastChapterRole.HasValue && !isRecipientList && IsHeadingTitleLine(cleanText))
                    {
                        // Only weak roles (body text, continuation, title) are overridden. The
                        // title frame is closed so the heading title does not pull in
                        // continuations.
                        if (currentRole == SemanticRole.BodyText
                            || currentRole == SemanticRole.SubjectExcerpt
                            || currentRole == SemanticRole.DocumentType)
                        {
                            currentRole = lastChapterRole.Value;
                            isDecisionFrame = false;
                        }
                    }

                    // Bare Part label: write "PHẦN" in its lowercase form.
                    if (currentRole == SemanticRole.PartHeader && !isPartyFrame && !isYouthUnionFrame && IsBareHeadingLabel(cleanText))
                    {
                        try
                        {
                            // The paragraph mark and cell end are trimmed, so replacing
                            // partText.Length characters keeps the paragraph mark in place.
                            string partText = (para.Range.Text ?? "").TrimEnd('\r', '\a');
                            if (partText.StartsWith("PHẦN", StringComparison.Ordinal) && para.Range.Fields.Count == 0)
                            {
                                string loweredPart = LowercasePartLabel(partText);
                                if (!string.Equals(loweredPart, partText, StringComparison.Ordinal))
                                {
                                    Microsoft.Office.Interop.Word.Range partRng = para.Range.Duplicate;
                                    partRng.SetRange(para.Range.Start, para.Range.Start + partText.Length);
                                    partRng.Text = loweredPart;
                                    ComReleaser.Release(ref partRng);
                                }
                                // AllCaps is cleared so the lowered text also displays lowered.
                                para.Range.Font.AllCaps = 0;
                            }
                        }
                        catch { }
                    }

                    // Bare Chapter label: "CHƯƠNG" becomes "Chương".
                    if (currentRole == SemanticRole.ChapterHeader && !isPartyFrame && !isYouthUnionFrame && IsBareHeadingLabel(cleanText))
                    {
                        try
                        {
                            string chapterText = para.Range.Text ?? "";
                            if (chapterText.StartsWith("CHƯƠNG", StringComparison.Ordinal) && para.Range.Fields.Count == 0)
                            {
                                Microsoft.Office.Interop.Word.Range chapterRng = para.Range.Duplicate;
                                // The ordinal StartsWith check ensures the range begins with
                                // exactly the six characters of the literal. Replacing six
                                // characters therefore swaps only that word and leaves the number
                                // after it untouched.
                                chapterRng.SetRange(para.Range.Start, para.Range.Start + 6);
                                chapterRng.Text = "Chương";
                                ComReleaser.Release(ref chapterRng);
                                para.Range.Font.AllCaps = 0;
                            }
                        }
                        catch { }
                    }

                    // Only a bare label is remembered; any other paragraph reaching this point
                    // clears it. Skipped blank, table and separator paragraphs leave it untouched,
                    // so the next classified paragraph inherits the role.
                    lastChapterRole = ((currentRole == SemanticRole.ChapterHeader || currentRole == SemanticRole.PartHeader) && IsBareHeadingLabel(cleanText)) ? currentRole : (SemanticRole?)null;

                    // The style depends on the final role and frameDocType, so every role override
                    // must come before this call.
                    ComponentStyle style = DocumentStyleResolver.Resolve(profile, currentRole, frameDocType);

                    // Everything after this call adjusts the formatting FormatParagraph applied.
                    ParagraphFormatter.FormatParagraph(para, style, profile.Typography);

                    // Attached decision indicator line: upright bold off, italic on.
                    if (currentRole == SemanticRole.SubjectExcerpt
                        && SignatureRebuilder.IsAttachedDecisionIndicatorLine(cleanText))
                    {
                        para.Range.Font.Bold = 0;
                        para.Range.Font.Italic = -1;
                    }

                    // Force italic off after FormatParagraph for body text and clause roles.
                    if (currentRole == SemanticRole.BodyText
                        || currentRole == SemanticRole.ClauseText
                        || currentRole == SemanticRole.PointText)
                    {
                        // Only whole-paragraph italic (-1) is cleared; mixed italic, which Word
                        // reports as a different value, is left as it is.
                        if (para.Range.Font.Italic == -1) { para.Range.Font.Italic = 0; }
                    }

                    // Long or body-starting body paragraphs must not stay bold.
                    if (currentRole == SemanticRole.BodyText && para.Range.Font.Bold != 0)
                    {
                        // A bold body paragraph stays bold only if it is at most 80 characters and
                        // not a body starter. For example, a 95-character line loses its bold.
                        if (cleanText.Length > 80 || IsBodyStarter(cleanText))
                        {
                            para.Range.Font.Bold = 0;
                        }
                    }

                    if (currentRole == SemanticRole.SectionHeader || currentRole == SemanticRole.PartHeader)
                    {
                        // Only headings with a Roman-numeral or letter label get this layout;
                        // other section and part headers keep their style's layout.
                        if (IsRomanNumeralHeading(cleanText) || IsLetterHeading(cleanText))
                        {
                            // Bold label, left-aligned at Left ruler 0,
                            // KeepWithNext so the lead-in stays with its content block.
                            para.Range.Font.Bold = -1;
                            para.Format.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                            para.Format.FirstLineIndent = 0;
                            para.Format.LeftIndent = 0;
                            para.Format.KeepWithNext = -1;
                            para.Format.KeepTogether = -1;
                        }
                    }

                    // TITLED ROMAN CLAUSE CAPITALIZATION: a titled "I." heading is written
                    // in upper case (the text itself, not the AllCaps font flag) and bolded.
                    if (currentRole == SemanticRole.SectionHeader || currentRole == SemanticRole.PartHeader)
                    {
                        // The label of up to four I, V or X characters followed by a dot or dash
                        // is stripped before IsTitledClause tests the rest. For example, "II.
                        // Nhiệm vụ" is tested as "Nhiệm vụ". Lines longer than 200 characters are
                        // not rewritten.
                        if (IsRomanNumeralHeading(cleanText)
                            && cleanText.Length <= 200
                            && IsTitledClause(Regex.Replace(cleanText, @"^\s*[IVXivx]{1,4}\s*[.\-]\s*", "")))
                        {
                            try
                            {
                                string itemText = para.Range.Text ?? "";
                                int endIdx = itemText.Length;
                                // Trailing paragraph mark, cell-end and line-feed characters are
                                // excluded, so the replacement stops before the paragraph mark.
                                while (endIdx > 0 && (itemText[endIdx - 1] == '\r' || itemText[endIdx - 1] == '\a' || itemText[endIdx - 1] == '\n'))
                                {
                                    endIdx--;
                                }
                                if (endIdx > 0 && para.Range.Fields.Count == 0) // don't rewrite fields
                                {
                                    string originalSegment = itemText.Substring(0, endIdx);
                                    // Vietnamese culture rules are used for the upper-case
                                    // conversion of the accented letters.
                                    string upperCaseSegment = originalSegment.ToUpper(new CultureInfo("vi-VN"));
                                    if (!string.Equals(upperCaseSegment, originalSegment, StringComparison.Ordinal))
                                    {
                                        Microsoft.Office.Interop.Word.Range segRng = para.Range.Duplicate;
                                        segRng.SetRange(para.Range.Start, para.Range.Start + endIdx);
                                        segRng.Text = upperCaseSegment;
                                        ComReleaser.Release(ref segRng);
                                        // Bold is set here only when the text actually changed;
                                        // AllCaps is cleared in either case.
                                        para.Range.Font.Bold = -1;
                                    }
                                }
                                para.Range.Font.AllCaps = 0;
                            }
                            catch { }
                        }
                    }

                    // Titled letter items are bolded and kept with their content.
                    if (currentRole == SemanticRole.PointText && IsLetterHeading(cleanText))
                    {
                        // A trailing colon is removed before the titled-clause test.
                        if (IsTitledClause(cleanText.TrimEnd(':')))
                        {
                            para.Range.Font.Bold = -1;
                            para.Format.KeepWithNext = -1;
                            para.Format.KeepTogether = -1;
                        }
                    }

                    // TITLED CLAUSE ITEMS ("a) Khoản thu ...") are bolded, with the first
                    // letter of the title capitalized.
                    if (currentRole == SemanticRole.PointText && RegexPatterns.PointLetter.IsMatch(cleanText) && cleanText.Length <= 160 && !IsLeadInSentence(cleanText))
                    {
                        // The "a) " label is removed so only the title text is tested.
                        string untagged = Regex.Replace(cleanText, @"^\s*[a-zđA-ZĐ]\)\s*", "");
                        if (IsTitledClause(untagged.TrimEnd(':')))
                        {
                            try
                            {
                                string itemText = para.Range.Text ?? "";
                                // Only a lower-case label followed by whitespace and a lower-case
                                // letter is rewritten. Groups[1].Index plus the paragraph start
                                // gives the letter's document position.
                                Match labelMatch = Regex.Match(itemText, @"^\s*[a-zđ]\)\s+(\p{Ll})");
                                if (labelMatch.Success && para.Range.Fields.Count == 0)
                                {
                                    Microsoft.Office.Interop.Word.Range charRng = para.Range.Duplicate;
                                    int absIdx = para.Range.Start + labelMatch.Groups[1].Index;
                                    charRng.SetRange(absIdx, absIdx + 1);
                                    charRng.Text = labelMatch.Groups[1].Value.ToUpper(CultureInfo.CurrentCulture);
                                    ComReleaser.Release(ref charRng);
                                }
                            }
                            catch { }

                            // Bold and keep settings are applied even when the capitalization step
                            // failed or found nothing to change.
                            para.Range.Font.Bold = -1;
                            para.Format.KeepWithNext = -1;
                            para.Format.KeepTogether = -1;
                        }
                    }

                    if (currentRole == SemanticRole.ArticleTitle)
                    {
                        hasSeenArticle = true;
                    }

                    // ARTICLE BODY: bold only the "Điều x." head when the article carries
                    // its body text on the same line.
                    if (currentRole == SemanticRole.ArticleTitle)
                    {
                        // The body after the "Điều x." head must be longer than 50 characters and
                        // end in "." or ";". A shorter line such as "Điều 1. Phạm vi" keeps
                        // whatever bold FormatParagraph gave it.
                        Match headMatch = ArticleContentPrefix.Match(cleanText);
                        string contentBody = headMatch.Success ? cleanText.Substring(headMatch.Length).Trim() : "";
                        if (headMatch.Success && contentBody.Length > 50 && (contentBody.EndsWith(".") || contentBody.EndsWith(";")))
                        {
                            try
                            {
                                // The head is searched in the raw range text because cleanText was
                                // trimmed. A not-found -1 is clamped to 0, and the bold then
                                // starts at the paragraph start.
                                int absIdx = (para.Range.Text ?? "").IndexOf(headMatch.Value.Trim(), StringComparison.Ordinal);

                                // Reset whole paragraph bold first, then bold only the head marker.
                                para.Range.Font.Bold = 0;
                                // Clearing bold across the whole paragraph first means only the
                                // head stays bold after the next step.
                                Microsoft.Office.Interop.Word.Range headRng = para.Range.Duplicate;
                                headRng.SetRange(para.Range.Start + Math.Max(0, absIdx), para.Range.Start + Math.Max(0, absIdx) + headMatch.Value.Trim().Length);
                                headRng.Font.Bold = -1;
                                ComReleaser.Release(ref headRng);
                            }
                            catch { }
                        }
                    }

                    if (currentRole == SemanticRole.ClauseText)
                    {
                        // Normalize the gap after a leading "1." marker to a single space.
                        string clauseText = para.Range.Text ?? "";
                        // Only a number of up to three digits before the dot is handled, since
                        // dotIdx must be between 1 and 3.
                        if (clauseText.Length > 2 && char.IsDigit(clauseText[0]))
                        {
                            int dotIdx = clauseText.IndexOf('.');
                            if (dotIdx > 0 && dotIdx <= 3)
                            {
                                int afterDot = dotIdx + 1;
                                int gapLength = 0;
                                for (; afterDot + gapLength < clauseText.Length && (clauseText[afterDot + gapLength] == ' ' || clauseText[afterDot + gapLength] == '\t' || clauseText[afterDot + gapLength] == '\u00a0'); gapLength++)
                                { }
                                // For "1.\tNội dung" the single tab is rewritten, and "12.   X"
                                // collapses three spaces to one. "1. Nội dung" with one ordinary
                                // space is left alone.
                                if (gapLength > 1 || (gapLength == 1 && (clauseText[afterDot] == '\t' || clauseText[afterDot] == '\u00a0')))
                                {
                                    try
                                    {
                                        Microsoft.Office.Interop.Word.Range gapRng = para.Range.Duplicate;
                                        // The range from the paragraph start through the gap is
                                        // replaced by the number, the dot and one space.
                                        gapRng.End = gapRng.Start + afterDot + gapLength;
                                        gapRng.Text = clauseText.Substring(0, afterDot) + " ";
                                        ComReleaser.Release(ref gapRng);
                                        // cleanText is rebuilt so the colon search below uses the
                                        // new offsets.
                                        cleanText = clauseText.Substring(0, afterDot) + " " + clauseText.Substring(afterDot + gapLength).Replace("\r", "").Replace("\a", "").Trim();
                                    }
                                    catch { }
                                }
                            }
                        }

                        // Lead-in sentences stay unbolded; a short label before a colon is
                        // bolded; otherwise a titled clause is bolded in full.
                        int colonIdx = cleanText.IndexOf(':');
                        if (IsLeadInSentence(cleanText))
                        {
                            try
                            {
                                para.Range.Font.Bold = 0;
                            }
                            catch { }
                        }
                        else if (colonIdx > 0 && colonIdx < 120)
                        {
                            try
                            {
                                // Bold covers the paragraph start through the colon, so colonIdx
                                // 14 bolds 15 characters. This branch runs only when the colon
                                // sits at index 1 to 119.
                                Microsoft.Office.Interop.Word.Range labelRng = para.Range.Duplicate;
                                labelRng.End = labelRng.Start + colonIdx + 1;
                                labelRng.Font.Bold = -1;
                                labelRng.Font.Italic = 0;
                                ComReleaser.Release(ref labelRng);
                            }
                            catch { }
                        }
                        else if (IsTitledClause(cleanText))
                        {
                            para.Range.Font.Bold = -1;
                            para.Format.KeepWithNext = -1;
                            para.Format.KeepTogether = -1;
                        }

                        // Bold the clause number itself.
                        if (isYouthUnionFrame || (isMilitaryFrame && !hasSeenArticle))
                        {
                            // Youth-union packs always bold the clause number; the military pack
                            // does so only until the first article title.
                            if (para.Range.Fields.Count == 0)
                            {
                                try
                                {
                                    // Up to two digits and a dot that is not followed by a digit,
                                    // so "1.2" is not taken as a clause number.
                                    Match numMatch = Regex.Match(para.Range.Text ?? "", @"^\s*\d{1,2}\.(?!\d)");
                                    if (numMatch.Success)
                                    {
                                        Microsoft.Office.Interop.Word.Range numRng = para.Range.Duplicate;
                                        numRng.SetRange(para.Range.Start, para.Range.Start + numMatch.Length);
                                        numRng.Font.Bold = -1;
                                        ComReleaser.Release(ref numRng);
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    // Runs for every paragraph that reaches this point in youth-union packs,
                    // whatever its role, after the clause handling above.
                    if (RulePackTraits.IsYouthUnion(profile.RulePack))
                    {
                        ApplyYouthMultiLevelStyle(para, cleanText);
                    }

                    // "Kính gửi:" direct recipient line.
                    if (currentRole == SemanticRole.DirectRecipient || RegexPatterns.DirectRecipient.IsMatch(cleanText))
                    {
                        try
                        {
                            // A line stays centered if its style is centered or it was centered
                            // before formatting; otherwise it is left-aligned.
                            para.Format.Alignment = ((style != null && style.Alignment == AlignmentType.Center) || originalParaAlign == WdParagraphAlignment.wdAlignParagraphCenter)
                                ? WdParagraphAlignment.wdAlignParagraphCenter
                                : WdParagraphAlignment.wdAlignParagraphLeft;
                            para.Format.FirstLineIndent = 0;
                            para.Format.LeftIndent = 0;
                            para.Range.Font.Bold = 0;
                            // The profile's size for the role is used, with 14 pt as the fallback.
                            para.Range.Font.Size = GetComponentSizeOrDefault(profile, SemanticRole.DirectRecipient, 14f);

                            if (RulePackTraits.IsYouthUnion(profile.RulePack))
                            {
                                int colonIdx = cleanText.IndexOf(':');
                                // The label ends after the first colon, or at nine characters when
                                // there is none. For "Kính gửi: Ban ..." the colon is at index 8,
                                // so labelEnd is 9. In youth-union packs the label is bold italic
                                // and the rest bold upright.
                                int labelEnd = colonIdx > 0 ? colonIdx + 1 : Math.Min(cleanText.Length, 9);
                                Microsoft.Office.Interop.Word.Range labelRng = para.Range.Duplicate;
                                labelRng.End = labelRng.Start + labelEnd;
                                labelRng.Font.Bold = -1;
                                labelRng.Font.Italic = -1;
                                ComReleaser.Release(ref labelRng);
                                if (cleanText.Length > labelEnd)
                                {
                                    Microsoft.Office.Interop.Word.Range restRng = para.Range.Duplicate;
                                    restRng.Start = restRng.Start + labelEnd;
                                    restRng.Font.Bold = -1;
                                    restRng.Font.Italic = 0;
                                    ComReleaser.Release(ref restRng);
                                }
                            }
                            else if (profile.RulePack == RulePackType.HD05_VPTW)
                            {
                                int colonIdx = cleanText.IndexOf(':');
                                // In the party pack the label is italic but not bold, and the rest
                                // is plain.
                                int labelEnd = colonIdx > 0 ? colonIdx + 1 : Math.Min(cleanText.Length, 9);
                                Microsoft.Office.Interop.Word.Range labelRng = para.Range.Duplicate;
                                labelRng.End = labelRng.Start + labelEnd;
                                labelRng.Font.Bold = 0;
                                labelRng.Font.Italic = -1;
                                ComReleaser.Release(ref labelRng);
                                if (cleanText.Length > labelEnd)
                                {
                                    Microsoft.Office.Interop.Word.Range restRng = para.Range.Duplicate;
                                    restRng.Start = restRng.Start + labelEnd;
                                    restRng.Font.Bold = 0;
                                    restRng.Font.Italic = 0;
                                    ComReleaser.Release(ref restRng);
                                }
                            }
                            else
                            {
                                // Other packs keep the whole line upright after bold was cleared
                                // above.
                                para.Range.Font.Italic = 0;
                            }
                        }
                        catch { }
                    }

                    if (currentRole == SemanticRole.DocumentType || currentRole == SemanticRole.SubjectExcerpt)
                    {
                        try
                        {
                            // Borders and underline on title and continuation lines are cleared
                            // before the style's underline rule runs below, so that rule is the
                            // only underline applied.
                            para.Range.ParagraphFormat.Borders.Enable = 0;
                            foreach (Microsoft.Office.Interop.Word.Border b in para.Borders)
                            {
                                try { b.LineStyle = WdLineStyle.wdLineStyleNone; } catch { }
                            }

                            para.Range.Font.Underline = WdUnderline.wdUnderlineNone;
                            para.Range.Underline = WdUnderline.wdUnderlineNone;
                        }
                        catch { }
                    }

                    if (style != null && style.UnderlineRule != UnderlineRuleType.None)
                    {
                        // Styles with an underline rule get it applied last, after every other
                        // formatting change.
                        UnderlineFormatter.ApplyUnderlineRule(para, style.UnderlineRule);
                    }

                    // Only paragraphs that reach here without an exception are counted; a throw
                    // anywhere above is swallowed and the loop moves on.
                    processed++;
                }
                catch { }
                finally
                {
                    // finally also runs on the continue paths, so every fetched paragraph is
                    // released.
                    ComReleaser.Release(ref para);
                }

                if (onProgress == null && (i % 15 == 0 || i == paraCount))
                {
                    // Without an onProgress callback, body formatting fills the 25–80% band of
                    // overall progress. For example, paragraph 40 of 80 reports 25 + 0.5 × 55 =
                    // 52%, and the last paragraph reports 80%.
                    int currentPercent = 25 + (int)((float)i / paraCount * 55f);
                    // The message shows the 1-based paragraph index and the total count.
                    ReportProgress(currentPercent, 100, $"Đang chuẩn hóa đoạn {i}/{paraCount}...");
                }
            }

            // The paragraphs collection is released once, after the loop.
            ComReleaser.Release(ref paras);

            return processed;
        }
    }
}
