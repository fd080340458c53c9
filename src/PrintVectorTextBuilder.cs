/*
 * Rebuilds readable table rows from positioned text runs of a captured page, then merges several
 * pages into one package. ReconstructTableRows groups runs into rows by vertical midpoint and
 * joins each row from left to right. It puts a space or " | " between runs depending on the
 * horizontal gap, and records each row's Y band in the page's own text coordinates.
 * BuildPackageFromPages stacks the page bitmaps vertically, maps each row's band onto fractions of
 * the combined image height, and attaches the text only if IsVectorTextReliable accepts it. The
 * caller fills one VectorPageRows per page, in the same order as the bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace PriteTro
{
    /// <summary>
    /// One rebuilt line of text. MinY and MaxY are the vertical band its runs cover, in the same
    /// coordinates as the runs' MidY, with at least 4 units on either side of each run's midpoint.
    /// </summary>
    public class ReconstructedTextRow
    {
        public string Text;
        public int MinY;
        public int MaxY;
    }

    /// <summary>
    /// Per-page input to BuildPackageFromPages. BitmapTopPx is overwritten there with the page's
    /// offset in the stacked image, and the Coord bounds with BitmapHeightPx let row Y values be
    /// rescaled into that image.
    /// </summary>
    public class VectorPageRows
    {
        public int BitmapTopPx;       // 当前页位图之上的拼接高度(含间隔)
        public int BitmapHeightPx;    // 当前页位图本身高度
        public int CoordTopY;         // 当前页文字坐标轴上边界
        public int CoordBottomY;      // 当前页文字坐标轴下边界
        public List<ReconstructedTextRow> Rows;
    }

    public static class PrintVectorTextBuilder
    {
        // 把同一张 emf 底稿上所有文字条按 Y 行重聚类、X 排序, 反推出真实表格行.
        public static List<ReconstructedTextRow> ReconstructTableRows(List<VectorTextRun> runs)
        {
            List<ReconstructedTextRow> rows = new List<ReconstructedTextRow>();
            if (runs == null || runs.Count == 0) return rows;

            // The median of the positive run heights sets every tolerance below. With an even
            // count the upper middle element is taken, and 14 is used when no run has a positive
            // height. Example: a median of 20 gives a row threshold of max(6, 11) = 11.
            List<int> heights = new List<int>(runs.Count);
            for (int i = 0; i < runs.Count; i++) if (runs[i].Height > 0) heights.Add(runs[i].Height);
            heights.Sort();
            int medianHeight = heights.Count > 0 ? heights[heights.Count / 2] : 14;
            double rowYThreshold = Math.Max(6, medianHeight * 0.55);

            // Sorts the caller's list in place by midpoint, then by left edge, so each run only
            // needs comparing with the most recently opened rows.
            runs.Sort(delegate (VectorTextRun a, VectorTextRun b)
            {
                int c = a.MidY.CompareTo(b.MidY);
                if (c == 0) return a.Left.CompareTo(b.Left);
                return c;
            });

            List<List<VectorTextRun>> grouped = new List<List<VectorTextRun>>();
            List<double> rowAvgYs = new List<double>();
            for (int i = 0; i < runs.Count; i++)
            {
                VectorTextRun r = runs[i];
                int matchIdx = -1;
                double bestDist = double.MaxValue;
                // Only the last six groups are searched, since after sorting the earlier groups
                // lie further up. Among groups within the threshold, the nearest running average
                // wins. Example with threshold 11: a run at MidY 108 joins a row averaging 100,
                // while one at 112 starts a new row.
                for (int g = grouped.Count - 1; g >= 0 && g >= grouped.Count - 6; g--)
                {
                    double d = Math.Abs(r.MidY - rowAvgYs[g]);
                    if (d <= rowYThreshold && d < bestDist) { bestDist = d; matchIdx = g; }
                }
                if (matchIdx < 0)
                {
                    List<VectorTextRun> nw = new List<VectorTextRun>();
                    nw.Add(r);
                    grouped.Add(nw);
                    rowAvgYs.Add(r.MidY);
                }
                else
                {
                    List<VectorTextRun> rb = grouped[matchIdx];
                    rb.Add(r);
                    double sum = 0;
                    for (int k = 0; k < rb.Count; k++) sum += rb[k].MidY;
                    // The row average is recomputed from all its members, so it drifts toward
                    // later runs, and later runs are measured against the updated value.
                    rowAvgYs[matchIdx] = sum / rb.Count;
                }
            }

            // Groups are created in midpoint order but their averages can drift, so rows are
            // re-sorted by final average before output.
            List<int> sortedOrder = new List<int>(grouped.Count);
            for (int i = 0; i < grouped.Count; i++) sortedOrder.Add(i);
            sortedOrder.Sort(delegate (int a, int b) { return rowAvgYs[a].CompareTo(rowAvgYs[b]); });

            // Horizontal gap limits. Example: a median of 20 gives 23 and 6, so a gap of 30
            // becomes " | ", a gap of 10 a single space, and a gap of 4 or any overlap nothing.
            double gapMultiPipe = Math.Max(10, medianHeight * 1.15);
            double gapSingleSpace = Math.Max(3, medianHeight * 0.3);

            for (int oi = 0; oi < sortedOrder.Count; oi++)
            {
                List<VectorTextRun> rb = grouped[sortedOrder[oi]];
                rb.Sort(delegate (VectorTextRun a, VectorTextRun b) { return a.Left.CompareTo(b.Left); });

                StringBuilder sb = new StringBuilder();
                int prevRight = int.MinValue;
                int rowMinY = int.MaxValue, rowMaxY = int.MinValue;
                for (int k = 0; k < rb.Count; k++)
                {
                    VectorTextRun r = rb[k];
                    // Each run spans at least 4 units above and below its midpoint; a run with
                    // MidY 100 and height 20 covers 90 to 110. Runs with empty text still widen
                    // the row band before they are skipped.
                    int top = r.MidY - Math.Max(4, r.Height / 2);
                    int bottom = r.MidY + Math.Max(4, r.Height / 2);
                    if (top < rowMinY) rowMinY = top;
                    if (bottom > rowMaxY) rowMaxY = bottom;

                    if (string.IsNullOrEmpty(r.Text)) continue;
                    // No separator comes before the first text in a row. prevRight keeps the
                    // furthest right edge seen so far, so a short run nested inside an earlier one
                    // does not create a false gap for the next run.
                    if (sb.Length > 0 && prevRight != int.MinValue)
                    {
                        int gap = r.Left - prevRight;
                        if (gap > gapMultiPipe) sb.Append(" | ");
                        else if (gap > gapSingleSpace) sb.Append(' ');
                    }
                    sb.Append(r.Text);
                    if (r.Right > prevRight) prevRight = r.Right;
                }
                // Rows whose text trims to empty are dropped, even if runs widened their band.
                string txt = sb.ToString().Trim();
                if (!string.IsNullOrEmpty(txt))
                {
                    rows.Add(new ReconstructedTextRow { Text = txt, MinY = rowMinY, MaxY = rowMaxY });
                }
            }
            return rows;
        }

        /// <summary>
        /// What: 表格文字重组后做**信任度门禁**。
        /// Why:
        ///   - 部分驱动的 EMF 以字形索引输出文字, 解码器读不到这些字符, 解码行极少或字符混乱
        ///   - 若此时仍走结构化表格链路, 只会得到被截断的几行
        ///   - 正确策略: 检测到乱码/解码不足时, 走 OCR 整图链路
        /// How: 满足全部条件才信任重组结果:
        ///   1) 有效行数 >= 3
        ///   2) 不含替换字符, 非空白字符 >= 30 且可读字符占比 >= 80%
        ///   3) 因字形编码跳过的文字条数低于总量的 25%
        /// </summary>
        public static bool IsVectorTextReliable(List<string> lines, int decodedRuns, int glyphSkippedRuns)
        {
            // A null list or fewer than three lines fails at once.
            if (lines == null || lines.Count < 3) return false;

            // GLYPHS 跳过比例过高 → 大段文字在字体编码里, OCR 更可靠
            int totalChars = decodedRuns + glyphSkippedRuns;
            // The ratio counts runs: 30 decoded and 10 skipped give 10/40 = 0.25, which already
            // fails.
            if (glyphSkippedRuns > 0 && totalChars > 0)
            {
                double skipRatio = (double)glyphSkippedRuns / totalChars;
                if (skipRatio >= 0.25) return false;
            }

            // 行文本有效字符占比检验: 必须能看到中英文字符、数字、常见符号
            int charTotal = 0, charReadable = 0;
            for (int li = 0; li < lines.Count; li++)
            {
                string line = lines[li];
                for (int ci = 0; ci < line.Length; ci++)
                {
                    char ch = line[ci];
                    if (ch == '\uFFFD') return false;                // 发现替换字符, 乱码
                    // Whitespace and the '|' separators inserted by ReconstructTableRows are left
                    // out of both counts, so column breaks neither raise nor lower the ratio.
                    if (char.IsWhiteSpace(ch) || ch == '|') continue;
                    charTotal++;
                    // Readable means a letter or digit by char.IsLetterOrDigit, a CJK unified
                    // ideograph from U+4E00 to U+9FFF, or one of the listed punctuation marks. Any
                    // other character counts against the ratio.
                    if (char.IsLetterOrDigit(ch)
                        || (ch >= '\u4E00' && ch <= '\u9FFF')
                        || ".,:;+-*/%()（）[]【】·~—/°℃μµ".IndexOf(ch) >= 0) charReadable++;
                }
            }
            // Example: 40 counted characters with 32 readable gives exactly 0.8 and passes. With
            // only 29 counted characters the check fails whatever the ratio.
            if (charTotal < 30) return false;
            return (double)charReadable / charTotal >= 0.8;
        }

        /// <summary>
        /// What: 多页位图拼接 + 重组文字 + 构造信任度门禁的 EmfCapturePackage.
        /// Why: 多页打印任务只取第一页就会丢后续页.
        /// </summary>
        public static EmfCapturePackage BuildPackageFromPages(
            List<Bitmap> pageBitmaps,
            List<VectorPageRows> pageRowsList,
            int totalDecodedRuns,
            int totalGlyphSkipped,
            string formatTag)
        {
            // Returns null when there are no pages. pageRowsList may hold fewer entries than there
            // are bitmaps.
            if (pageBitmaps == null || pageBitmaps.Count == 0) return null;
            int n = pageBitmaps.Count;

            Bitmap finalBmp;
            int totalHeightPx;
            if (n == 1)
            {
                // A single page is copied into a new bitmap, so PreviewImage is a different object
                // from the page kept in PageBitmaps.
                finalBmp = new Bitmap(pageBitmaps[0]);
                totalHeightPx = finalBmp.Height;
                if (pageRowsList.Count > 0) pageRowsList[0].BitmapTopPx = 0;
            }
            else
            {
                int maxWidth = 0;
                int gapPx = 16;
                int sumHeight = 0;
                for (int i = 0; i < n; i++)
                {
                    if (pageBitmaps[i].Width > maxWidth) maxWidth = pageBitmaps[i].Width;
                    // Page i's top is the sum of the earlier page heights plus 16 px for each
                    // earlier gap, which matches the draw offsets below. Two 1000 px pages give
                    // tops 0 and 1016 and a total height of 2016.
                    if (i < pageRowsList.Count) pageRowsList[i].BitmapTopPx = sumHeight + (i > 0 ? gapPx : 0);
                    sumHeight += pageBitmaps[i].Height + (i > 0 ? gapPx : 0);
                }
                totalHeightPx = sumHeight;
                // The canvas is as wide as the widest page. Narrower pages are drawn at x = 0, and
                // the clear colour fills the rest.
                finalBmp = new Bitmap(maxWidth, sumHeight, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(finalBmp))
                {
                    g.Clear(Color.FromArgb(241, 245, 249));
                    int y = 0;
                    for (int i = 0; i < n; i++)
                    {
                        g.DrawImage(pageBitmaps[i], new Point(0, y));
                        y += pageBitmaps[i].Height + gapPx;
                    }
                }
            }

            List<string> allRowsText = new List<string>();
            List<string> allAnnotatedRows = new List<string>();
            for (int pi = 0; pi < pageRowsList.Count; pi++)
            {
                VectorPageRows pg = pageRowsList[pi];
                // Rows get a position tag only when the page has a positive coordinate range and
                // the image has height; otherwise the plain text is kept.
                double coordHeight = Math.Max(1.0, pg.CoordBottomY - pg.CoordTopY);
                for (int ri = 0; ri < pg.Rows.Count; ri++)
                {
                    ReconstructedTextRow row = pg.Rows[ri];
                    allRowsText.Add(row.Text);
                    if (totalHeightPx > 0 && pg.CoordBottomY > pg.CoordTopY)
                    {
                        double localTopFrac = (row.MinY - pg.CoordTopY) / coordHeight;
                        double localBottomFrac = (row.MaxY - pg.CoordTopY) / coordHeight;
                        // Example: on the second of two 1000 px pages (top 1016, height 1000,
                        // total 2016), a row halfway down the coordinate range maps to (1016 +
                        // 500) / 2016 ≈ 0.752.
                        double bitmapTopFracRow = (pg.BitmapTopPx + localTopFrac * pg.BitmapHeightPx) / totalHeightPx;
                        double bitmapBottomFracRow = (pg.BitmapTopPx + localBottomFrac * pg.BitmapHeightPx) / totalHeightPx;
                        // The top is capped at 0.995, and the bottom is kept at least 0.012 below
                        // the top, so every row has a band of some height.
                        bitmapTopFracRow = Math.Max(0.0, Math.Min(0.995, bitmapTopFracRow));
                        bitmapBottomFracRow = Math.Max(bitmapTopFracRow + 0.012, Math.Min(1.0, bitmapBottomFracRow));
                        // Invariant culture keeps '.' as the decimal mark in the tag whatever the
                        // system locale.
                        allAnnotatedRows.Add(string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "[@y={0:F3}-{1:F3}] {2}",
                            bitmapTopFracRow, bitmapBottomFracRow, row.Text));
                    }
                    else
                    {
                        allAnnotatedRows.Add(row.Text);
                    }
                }
            }

            EmfCapturePackage pkg = new EmfCapturePackage();
            pkg.PreviewImage = finalBmp;
            pkg.PageCount = n;
            pkg.FormatTag = formatTag;
            // The page bitmaps move into the package and the caller's list is emptied, so the
            // caller no longer holds them. The combined image is a separate object.
            for (int i = 0; i < pageBitmaps.Count; i++)
            {
                pkg.PageBitmaps.Add(pageBitmaps[i]);
            }
            pageBitmaps.Clear(); // Ownership transferred
            // Reliability is judged on the untagged text. Only when it passes are DetectedRows and
            // VectorText filled: a header line with the page and row counts, followed by the
            // tagged rows.
            bool reliable = IsVectorTextReliable(allRowsText, totalDecodedRuns, totalGlyphSkipped);
            pkg.VectorTextReliable = reliable;
            if (reliable)
            {
                pkg.DetectedRows = allRowsText.Count;
                StringBuilder sbAll = new StringBuilder();
                sbAll.AppendFormat("[EVBEVO_EMF_VECTOR_TEXT pages={0} rows={1}]\n", pkg.PageCount, allRowsText.Count);
                for (int i = 0; i < allAnnotatedRows.Count; i++) sbAll.AppendLine(allAnnotatedRows[i]);
                pkg.VectorText = sbAll.ToString().Trim();
            }
            return pkg;
        }
    }
}
