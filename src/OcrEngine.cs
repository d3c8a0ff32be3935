/*
 * Reads text from a bitmap by running an external Tesseract executable on several differently
 * prepared copies of the image and keeping the best-scoring result. Recognize tries up to three
 * images in turn: a bottom text band cut from label-sized images, the whole image, then a crop to
 * its ink bounds. TryRecognizeSet walks each image through preprocessing variants and page
 * segmentation modes until IsGoodEnough accepts. Every attempt goes through a temporary PNG, a
 * Tesseract run and a score. One Candidate is passed by ref through all attempts and is replaced
 * only by a strictly higher score; the executable, tessdata folder and language list are fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace FrameTranslatePc {
    internal sealed class OcrEngine {
        /// <summary>
        /// Empty string when no executable was found; Status and Recognize test its Length rather
        /// than null. The other two fields derive from it in the constructor.
        /// </summary>
        private readonly string tesseractPath;
        private readonly string tessDataPath;
        /// <summary>
        /// Plus-joined language codes passed to -l, built from whichever traineddata files exist.
        /// </summary>
        private readonly string languageArgument;

        public OcrEngine() {
            tesseractPath = FindTesseract();
            // The tessdata folder is taken to sit next to the executable, and stays empty when
            // Tesseract was not found.
            tessDataPath = tesseractPath.Length == 0 ? "" : Path.Combine(Path.GetDirectoryName(tesseractPath), "tessdata");
            languageArgument = BuildLanguageArgument(tessDataPath);
        }

        public string Status {
            get {
                if (tesseractPath.Length == 0) {
                    return "Tesseract OCR not found";
                }
                return "OCR: " + Path.GetFileName(tesseractPath) + " / langs: " + languageArgument;
            }
        }

        /// <summary>
        /// True when either horizontal or vertical Japanese trained data sits in the tessdata
        /// folder.
        /// </summary>
        public bool HasJapaneseData {
            get { return HasData("jpn") || HasData("jpn_vert"); }
        }

        /// <summary>
        /// Throws InvalidOperationException when Tesseract is missing or when no attempt produced
        /// any text. Each stage returns early once the best candidate so far passes IsGoodEnough
        /// for the image just tried, so the single-line rule follows that image's size, not the
        /// original's. All stages feed the same best candidate, so a weak result from an early
        /// stage can still be the one returned at the end.
        /// </summary>
        public string Recognize(Bitmap bitmap, bool retryLayout) {
            if (tesseractPath.Length == 0) {
                throw new InvalidOperationException("Tesseract OCR not found. Check C:\\Program Files\\Tesseract-OCR\\tesseract.exe");
            }
            // Starts at score 0, so a result scoring zero or below never replaces it and the text
            // stays empty.
            Candidate best = new Candidate("", 0);
            // The crop is null for images that are not label-sized or show no text band; using on
            // null simply skips disposal.
            using (Bitmap desktopText = CropDesktopLabelText(bitmap)) {
                if (desktopText != null) {
                    TryRecognizeSet(desktopText, retryLayout, ref best);
                    if (IsGoodEnough(best, desktopText)) {
                        return best.Text;
                    }
                }
            }
            TryRecognizeSet(bitmap, retryLayout, ref best);
            if (IsGoodEnough(best, bitmap)) {
                return best.Text;
            }
            // Last stage crops to the ink bounds, trimming a leading icon on wide strips.
            using (Bitmap text = CropLikelyText(bitmap)) {
                if (text != null) {
                    TryRecognizeSet(text, retryLayout, ref best);
                    if (IsGoodEnough(best, text)) {
                        return best.Text;
                    }
                }
            }
            // When no stage was good enough, the best partial text is still returned rather than
            // discarded.
            if (best.Text.Length == 0) {
                throw new InvalidOperationException("OCR could not read text");
            }
            return best.Text;
        }

        /// <summary>
        /// Tries variants in a fixed order and stops as soon as best passes IsGoodEnough. Page
        /// segmentation mode 7 treats the image as one line, 6 as a uniform block, 4 as a column of
        /// varying text and 11 as sparse text. Single-line images try 7 and then 6; taller ones try
        /// 6 and then 4.
        /// </summary>
        private void TryRecognizeSet(Bitmap bitmap, bool retryLayout, ref Candidate best) {
            bool singleLine = IsLikelySingleLine(bitmap);
            // Threshold for the second binarized pass: 150 on dark backgrounds, 180 on light ones.
            int darkThreshold = HasDarkBackground(bitmap) ? 150 : 180;

            // Label-sized images are first tried as a hard black-and-white 8x enlargement, read as
            // a block and then as a single line.
            if (IsLikelyDesktopLabel(bitmap)) {
                using (Bitmap enlarged = PrepareDesktopLabelForOcr(bitmap)) {
                    TryRecognizeVariant(enlarged, "6", ref best);
                    // Acceptance is judged on the source size, not the enlarged one, so the
                    // single-line rule matches the later checks.
                    if (IsGoodEnough(best, bitmap)) {
                        return;
                    }
                    TryRecognizeVariant(enlarged, "7", ref best);
                    if (IsGoodEnough(best, bitmap)) {
                        return;
                    }
                }
            }

            // Threshold 0 gives an upscaled grayscale image without binarization, inverted when
            // the background is dark.
            using (Bitmap grayscale = PrepareForOcr(bitmap, 0, retryLayout)) {
                TryRecognizeVariant(grayscale, singleLine ? "7" : "6", ref best);
                if (IsGoodEnough(best, bitmap)) {
                    return;
                }
                TryRecognizeVariant(grayscale, singleLine ? "6" : "4", ref best);
                if (IsGoodEnough(best, bitmap)) {
                    return;
                }
            }

            using (Bitmap grayscale = PrepareForOcr(bitmap, darkThreshold, retryLayout)) {
                TryRecognizeVariant(grayscale, singleLine ? "7" : "6", ref best);
                if (IsGoodEnough(best, bitmap)) {
                    return;
                }
                TryRecognizeVariant(grayscale, singleLine ? "6" : "4", ref best);
                if (IsGoodEnough(best, bitmap)) {
                    return;
                }
            }

            // The untouched source is read as a further variant in the primary mode.
            TryRecognizeVariant(bitmap, singleLine ? "7" : "6", ref best);
            if (IsGoodEnough(best, bitmap)) {
                return;
            }

            // Two more thresholds on either side of the earlier one, for example 120 and 180 on a
            // dark background, each read only in the primary mode.
            int[] thresholds = HasDarkBackground(bitmap) ? new int[] { 120, 180 } : new int[] { 140, 210 };
            for (int i = 0; i < thresholds.Length; i++) {
                using (Bitmap grayscale = PrepareForOcr(bitmap, thresholds[i], retryLayout)) {
                    TryRecognizeVariant(grayscale, singleLine ? "7" : "6", ref best);
                    if (IsGoodEnough(best, bitmap)) {
                        return;
                    }
                }
            }

            // Sparse-text mode on the raw image runs only when the caller asks for layout retries.
            if (retryLayout) {
                TryRecognizeVariant(bitmap, "11", ref best);
            }
        }

        /// <summary>
        /// Saves the variant to a uniquely named temp PNG so repeated runs never share a file. Any
        /// exception from saving, running or parsing is swallowed so one failed variant does not
        /// stop the rest, and the file is removed in finally either way.
        /// </summary>
        private void TryRecognizeVariant(Bitmap bitmap, string pageSegMode, ref Candidate best) {
            string path = Path.Combine(Path.GetTempPath(), "frame-translate-" + Guid.NewGuid().ToString("N") + ".png");
            try {
                bitmap.Save(path, ImageFormat.Png);
                Candidate candidate = RunTesseract(path, pageSegMode);
                // Strictly greater: on a tie the earlier candidate is kept.
                if (candidate.Score > best.Score) {
                    best = candidate;
                }
            } catch {
            } finally {
                TryDelete(path);
            }
        }

        /// <summary>
        /// Runs Tesseract at most twice: first with TSV output to get per-word confidence, and only
        /// if that yields no text, a plain-text run whose result is scored without any confidence
        /// bonus.
        /// </summary>
        private Candidate RunTesseract(string imagePath, string pageSegMode) {
            // Both runs share these options; stdout as the output base makes Tesseract print its
            // result instead of writing a file.
            string arguments = Quote(imagePath) + " stdout --tessdata-dir " + Quote(tessDataPath) + " -l " + languageArgument + " --psm " + pageSegMode + " --dpi 300 -c preserve_interword_spaces=1";
            string tsv = ExecuteTesseract(arguments + " tsv");
            OcrText parsed = ParseTsv(tsv);
            // Text that survived the confidence and word filters earns Score plus the TSV
            // confidence bonus.
            if (parsed.Text.Trim().Length > 0) {
                string cleaned = CleanRecognizedText(parsed.Text);
                return new Candidate(cleaned, Score(cleaned) + parsed.ConfidenceBonus);
            }
            string text = CleanRecognizedText(ExecuteTesseract(arguments));
            return new Candidate(text, Score(text));
        }

        /// <summary>
        /// Starts Tesseract hidden with UTF-8 redirected streams and returns trimmed stdout; a
        /// nonzero exit code throws with a shortened stderr, which TryRecognizeVariant swallows.
        /// </summary>
        private string ExecuteTesseract(string arguments) {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = tesseractPath;
            info.Arguments = arguments;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            // TESSDATA_PREFIX is set alongside --tessdata-dir only when the folder is known.
            if (tessDataPath.Length > 0) {
                info.EnvironmentVariables["TESSDATA_PREFIX"] = tessDataPath;
            }
            using (Process process = Process.Start(info)) {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                string text = (output ?? "").Trim();
                if (process.ExitCode != 0) {
                    throw new InvalidOperationException("OCR failed: " + Shorten(error));
                }
                return text;
            }
        }

        /// <summary>
        /// Parses Tesseract TSV, whose columns hold block, paragraph and line numbers at indexes 2
        /// to 4, confidence at 10 and text at 11; row 0 is the header and is skipped. Rows that are
        /// not words carry confidence -1 and fall out at the 45 cut-off, together with
        /// low-confidence words and words LooksUsefulWord rejects.
        /// </summary>
        private OcrText ParseTsv(string tsv) {
            if (string.IsNullOrWhiteSpace(tsv)) {
                return new OcrText("", 0);
            }
            StringBuilder builder = new StringBuilder();
            string currentLine = "";
            double confidenceSum = 0;
            int confidenceCount = 0;
            string[] lines = tsv.Replace("\r\n", "\n").Split('\n');
            for (int i = 1; i < lines.Length; i++) {
                string line = lines[i];
                if (line.Trim().Length == 0) {
                    continue;
                }
                string[] cells = line.Split('\t');
                if (cells.Length < 12) {
                    continue;
                }
                double confidence;
                if (!double.TryParse(cells[10], NumberStyles.Float, CultureInfo.InvariantCulture, out confidence)) {
                    continue;
                }
                if (confidence < 45) {
                    continue;
                }
                string word = cells[11].Trim();
                if (!LooksUsefulWord(word)) {
                    continue;
                }
                // Words sharing block, paragraph and line number go on one output line separated
                // by spaces; a change of key starts a new line.
                string lineKey = cells[2] + ":" + cells[3] + ":" + cells[4];
                if (currentLine.Length > 0 && !string.Equals(currentLine, lineKey, StringComparison.Ordinal)) {
                    builder.AppendLine();
                } else if (builder.Length > 0 && builder[builder.Length - 1] != '\n') {
                    builder.Append(' ');
                }
                builder.Append(word);
                confidenceSum += confidence;
                confidenceCount++;
                currentLine = lineKey;
            }
            // The bonus is the rounded mean confidence of kept words plus 6 per word, capped at
            // 60; three words at 90, 80 and 70 give 80 + 18 = 98.
            int confidenceBonus = 0;
            if (confidenceCount > 0) {
                confidenceBonus = (int)Math.Round(confidenceSum / confidenceCount);
                confidenceBonus += Math.Min(60, confidenceCount * 6);
            }
            return new OcrText(builder.ToString(), confidenceBonus);
        }

        /// <summary>
        /// Rejects blank tokens, tokens with no letter or digit, and single characters other than
        /// a, A and I; a lone kanji is also a single character here and is dropped.
        /// </summary>
        private bool LooksUsefulWord(string word) {
            if (string.IsNullOrWhiteSpace(word)) {
                return false;
            }
            int letterOrDigit = 0;
            for (int i = 0; i < word.Length; i++) {
                if (char.IsLetterOrDigit(word[i])) {
                    letterOrDigit++;
                }
            }
            if (letterOrDigit == 0) {
                return false;
            }
            if (word.Length == 1 && !string.Equals(word, "a", StringComparison.OrdinalIgnoreCase) && !string.Equals(word, "I", StringComparison.Ordinal)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the text line by line: each line is split on spaces and tabs, filtered through
        /// LooksUsefulWord and rejoined with single spaces, and lines left empty are dropped
        /// instead of kept as blank lines.
        /// </summary>
        private string CleanRecognizedText(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return "";
            }
            StringBuilder cleaned = new StringBuilder();
            string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] lines = normalized.Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                string[] words = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder line = new StringBuilder();
                for (int j = 0; j < words.Length; j++) {
                    string word = words[j].Trim();
                    if (!LooksUsefulWord(word)) {
                        continue;
                    }
                    if (line.Length > 0) {
                        line.Append(' ');
                    }
                    line.Append(word);
                }
                if (line.Length == 0) {
                    continue;
                }
                if (cleaned.Length > 0) {
                    cleaned.AppendLine();
                }
                cleaned.Append(line.ToString());
            }
            return cleaned.ToString().Trim();
        }

        /// <summary>
        /// Upscales the source onto a white canvas with a 16 px border, then maps each pixel to
        /// Rec. 601 luminance. Scale is 6 for images under 480 wide or 180 tall and 3 otherwise, so
        /// a 200 x 50 crop becomes 1232 x 332. With threshold 0 or below the result is grayscale,
        /// inverted on dark backgrounds; otherwise pixels past the threshold become black and the
        /// rest white, so text ends up black on white either way.
        /// </summary>
        private Bitmap PrepareForOcr(Bitmap source, int threshold, bool retryLayout) {
            int scale = source.Width < 480 || source.Height < 180 ? 6 : 3;
            if (retryLayout) {
                if (scale < 3) {
                    scale = 3;
                }
            }
            int padding = 16;
            Bitmap upscaled = new Bitmap(source.Width * scale + padding * 2, source.Height * scale + padding * 2);
            using (Graphics graphics = Graphics.FromImage(upscaled)) {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.DrawImage(source, new Rectangle(padding, padding, source.Width * scale, source.Height * scale));
            }
            // Darkness is judged on the original, so the added white border does not shift the
            // average.
            bool dark = HasDarkBackground(source);
            Bitmap processed = new Bitmap(upscaled.Width, upscaled.Height);
            for (int y = 0; y < upscaled.Height; y++) {
                for (int x = 0; x < upscaled.Width; x++) {
                    Color color = upscaled.GetPixel(x, y);
                    int luminance = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
                    int value;
                    if (threshold <= 0) {
                        value = dark ? 255 - luminance : luminance;
                    } else if (dark) {
                        value = luminance >= threshold ? 0 : 255;
                    } else {
                        value = luminance <= threshold ? 0 : 255;
                    }
                    processed.SetPixel(x, y, Color.FromArgb(value, value, value));
                }
            }
            // Only the intermediate copy is disposed here; callers own and dispose the returned
            // bitmap.
            upscaled.Dispose();
            return processed;
        }

        /// <summary>
        /// Crops to the bounding box of text-like pixels with a 3 px margin, returning null when
        /// the ink box or the final crop is smaller than 8 x 6. The caller owns the returned clone.
        /// </summary>
        private Bitmap CropLikelyText(Bitmap source) {
            bool darkBackground = HasDarkBackground(source);
            Rectangle ink = FindInkBounds(source, darkBackground);
            if (ink.Width < 8 || ink.Height < 6) {
                return null;
            }
            // Wide short strips, at least 80 wide, at most 90 tall and three times as wide as
            // tall, such as 240 x 60, get their first ink run trimmed off when a text start after
            // it is found.
            if (source.Width >= 80 && source.Height <= 90 && source.Width >= source.Height * 3) {
                int textStart = FindTextStartAfterUiIcon(source, ink, darkBackground);
                // The trim is kept only if it lands inside the ink box with more than 10 columns
                // of ink left.
                if (textStart > ink.Left && textStart < ink.Right - 10) {
                    ink = Rectangle.FromLTRB(textStart, ink.Top, ink.Right, ink.Bottom);
                }
            }
            int paddingX = 3;
            int paddingY = 3;
            Rectangle crop = Rectangle.FromLTRB(
                Clamp(ink.Left - paddingX, 0, source.Width - 1),
                Clamp(ink.Top - paddingY, 0, source.Height - 1),
                Clamp(ink.Right + paddingX, 1, source.Width),
                Clamp(ink.Bottom + paddingY, 1, source.Height));
            if (crop.Width < 8 || crop.Height < 6) {
                return null;
            }
            return source.Clone(crop, PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// For label-sized images, finds the lowest horizontal band of text and crops to it. A row
        /// counts as text when it holds at least width/80 label-text pixels, minimum 2, so a 240 px
        /// wide image needs 3. Scanning upward from the lowest such row, the band grows until 10
        /// consecutive non-text rows have passed more than 10 rows above the bottom, so gaps of up
        /// to 9 rows between lines are bridged. Returns null when there is no text row, no
        /// horizontal extent or a band under 8 rows.
        /// </summary>
        private Bitmap CropDesktopLabelText(Bitmap source) {
            if (!IsLikelyDesktopLabel(source)) {
                return null;
            }
            bool darkBackground = HasDarkBackground(source);
            int minRowPixels = Math.Max(2, source.Width / 80);
            int bottomText = -1;
            for (int y = source.Height - 1; y >= 0; y--) {
                int textPixels = CountDesktopTextPixelsInRow(source, y, darkBackground);
                if (textPixels >= minRowPixels) {
                    bottomText = y;
                    break;
                }
            }
            if (bottomText < 0) {
                return null;
            }
            int topText = bottomText;
            int emptyRows = 0;
            for (int y = bottomText; y >= 0; y--) {
                int textPixels = CountDesktopTextPixelsInRow(source, y, darkBackground);
                if (textPixels >= minRowPixels) {
                    topText = y;
                    emptyRows = 0;
                } else {
                    emptyRows++;
                    if (emptyRows >= 10 && bottomText - y > 10) {
                        break;
                    }
                }
            }
            int left = source.Width;
            int right = 0;
            // Margins of 3 rows above and 4 below, clamped to the image; bottom is exclusive.
            int top = Clamp(topText - 3, 0, source.Height - 1);
            int bottom = Clamp(bottomText + 4, 1, source.Height);
            for (int y = top; y < bottom; y++) {
                for (int x = 0; x < source.Width; x++) {
                    Color pixel = source.GetPixel(x, y);
                    if (!LooksLikeDesktopTextPixel(pixel, darkBackground)) {
                        continue;
                    }
                    if (x < left) {
                        left = x;
                    }
                    if (x + 1 > right) {
                        right = x + 1;
                    }
                }
            }
            if (right <= left || bottom - top < 8) {
                return null;
            }
            // A 5 px horizontal margin on each side, clamped to the image width.
            Rectangle crop = Rectangle.FromLTRB(
                Clamp(left - 5, 0, source.Width - 1),
                top,
                Clamp(right + 5, 1, source.Width),
                bottom);
            return source.Clone(crop, PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// Returns the smallest rectangle, with exclusive right and bottom, that holds every
        /// text-like pixel, or Rectangle.Empty when there is none, which callers reject through its
        /// zero size.
        /// </summary>
        private Rectangle FindInkBounds(Bitmap source, bool darkBackground) {
            int left = source.Width;
            int top = source.Height;
            int right = 0;
            int bottom = 0;
            for (int y = 0; y < source.Height; y++) {
                for (int x = 0; x < source.Width; x++) {
                    Color pixel = source.GetPixel(x, y);
                    if (!LooksLikeTextPixel(pixel, darkBackground)) {
                        continue;
                    }
                    if (x < left) {
                        left = x;
                    }
                    if (x + 1 > right) {
                        right = x + 1;
                    }
                    if (y < top) {
                        top = y;
                    }
                    if (y + 1 > bottom) {
                        bottom = y + 1;
                    }
                }
            }
            if (right <= left || bottom <= top) {
                return Rectangle.Empty;
            }
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Returns the first text column after a leading ink run, or bounds.Left when none is
        /// found. Columns are scanned up to max(42, 2 x height) past the left edge, and a column
        /// has ink when at least height/12 of its pixels, minimum 1, look like text. The first run
        /// at least 9 columns wide that starts within 12 columns of the left edge is skipped, and
        /// FindGapEnd finds what follows it. For a 30 px tall strip the scan covers 61 columns and
        /// needs 2 ink pixels per column.
        /// </summary>
        private int FindTextStartAfterUiIcon(Bitmap source, Rectangle bounds, bool darkBackground) {
            int maxIconX = Math.Min(source.Width - 1, bounds.Left + Math.Max(42, source.Height * 2));
            bool inInk = false;
            int currentInkStart = -1;
            int firstInkEnd = -1;
            for (int x = bounds.Left; x <= maxIconX; x++) {
                int textPixels = 0;
                for (int y = 0; y < source.Height; y++) {
                    if (LooksLikeTextPixel(source.GetPixel(x, y), darkBackground)) {
                        textPixels++;
                    }
                }
                bool hasText = textPixels >= Math.Max(1, source.Height / 12);
                if (hasText && !inInk) {
                    currentInkStart = x;
                    inInk = true;
                }
                if (!hasText && inInk) {
                    firstInkEnd = x - 1;
                    if (firstInkEnd - currentInkStart >= 8 && currentInkStart <= bounds.Left + 12) {
                        int gapEnd = FindGapEnd(source, x, maxIconX, darkBackground);
                        // FindGapEnd returns its start column on failure, so only a larger value
                        // counts as found; otherwise later runs are still examined.
                        if (gapEnd > x) {
                            return gapEnd;
                        }
                    }
                    inInk = false;
                }
            }
            return bounds.Left;
        }

        /// <summary>
        /// Scans from startX to maxX and returns the first ink column that follows at least 2
        /// consecutive blank columns; an ink column after a shorter gap resets the count. Returns
        /// startX when no such column exists.
        /// </summary>
        private int FindGapEnd(Bitmap source, int startX, int maxX, bool darkBackground) {
            int gap = 0;
            for (int x = startX; x <= maxX; x++) {
                int textPixels = 0;
                for (int y = 0; y < source.Height; y++) {
                    if (LooksLikeTextPixel(source.GetPixel(x, y), darkBackground)) {
                        textPixels++;
                    }
                }
                if (textPixels == 0) {
                    gap++;
                    continue;
                }
                if (gap >= 2) {
                    return x;
                }
                gap = 0;
            }
            return startX;
        }

        /// <summary>
        /// Text pixels are dark, luminance under 115, on light backgrounds and bright, over 155, on
        /// dark ones; mid-tones count as neither.
        /// </summary>
        private bool LooksLikeTextPixel(Color pixel, bool darkBackground) {
            int luminance = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
            if (!darkBackground) {
                return luminance < 115;
            }
            return luminance > 155;
        }

        /// <summary>
        /// Looser rule for labels: on dark backgrounds anything over 150 counts, and on light
        /// backgrounds both very bright pixels, over 215, and very dark ones, under 120, count.
        /// </summary>
        private bool LooksLikeDesktopTextPixel(Color pixel, bool darkBackground) {
            int luminance = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
            if (darkBackground) {
                return luminance > 150;
            }
            return luminance > 215 || luminance < 120;
        }

        private int CountDesktopTextPixelsInRow(Bitmap source, int y, bool darkBackground) {
            int count = 0;
            for (int x = 0; x < source.Width; x++) {
                if (LooksLikeDesktopTextPixel(source.GetPixel(x, y), darkBackground)) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Samples a grid of about 48 x 48 points and calls the image dark when their mean
        /// luminance is under 128; a 960 x 240 image is sampled every 20 px across and every 5 px
        /// down. Text pixels are part of the mean.
        /// </summary>
        private bool HasDarkBackground(Bitmap source) {
            long sum = 0;
            int count = 0;
            int stepX = Math.Max(1, source.Width / 48);
            int stepY = Math.Max(1, source.Height / 48);
            for (int y = 0; y < source.Height; y += stepY) {
                for (int x = 0; x < source.Width; x += stepX) {
                    Color pixel = source.GetPixel(x, y);
                    sum += (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
                    count++;
                }
            }
            return count > 0 && (sum / count) < 128;
        }

        /// <summary>
        /// Single line when 70 px tall or less, or when at least five times as wide as tall and at
        /// most 120 tall; 600 x 110 qualifies, 500 x 110 does not.
        /// </summary>
        private bool IsLikelySingleLine(Bitmap source) {
            if (source.Height <= 70) {
                return true;
            }
            if (source.Width >= source.Height * 5 && source.Height <= 120) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Label-sized means 24 to 280 px wide and 16 to 180 tall, bounds inclusive.
        /// </summary>
        private bool IsLikelyDesktopLabel(Bitmap source) {
            return source.Width <= 280 && source.Height <= 180 && source.Width >= 24 && source.Height >= 16;
        }

        /// <summary>
        /// Binarizes with the label-text rule and enlarges each source pixel into an 8 x 8 block
        /// with no smoothing, on a white canvas with a 22 px border, so a 100 x 40 label becomes
        /// 844 x 364. Text pixels become black and all others white.
        /// </summary>
        private Bitmap PrepareDesktopLabelForOcr(Bitmap source) {
            bool darkBackground = HasDarkBackground(source);
            int scale = 8;
            int padding = 22;
            Bitmap prepared = new Bitmap(source.Width * scale + padding * 2, source.Height * scale + padding * 2);
            using (Graphics graphics = Graphics.FromImage(prepared)) {
                graphics.Clear(Color.White);
            }
            for (int y = 0; y < source.Height; y++) {
                for (int x = 0; x < source.Width; x++) {
                    Color pixel = source.GetPixel(x, y);
                    bool isText = LooksLikeDesktopTextPixel(pixel, darkBackground);
                    Color value = isText ? Color.Black : Color.White;
                    int left = padding + x * scale;
                    int top = padding + y * scale;
                    for (int yy = 0; yy < scale; yy++) {
                        for (int xx = 0; xx < scale; xx++) {
                            prepared.SetPixel(left + xx, top + yy, value);
                        }
                    }
                }
            }
            return prepared;
        }

        /// <summary>
        /// Single-line images need a score of 48 or more and either 5 characters or 2 words; other
        /// images need 140 and at least 5 words. Empty text never passes.
        /// </summary>
        private bool IsGoodEnough(Candidate candidate, Bitmap source) {
            if (candidate.Text.Length == 0) {
                return false;
            }
            string[] words = candidate.Text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool singleLine = IsLikelySingleLine(source);
            if (singleLine) {
                return candidate.Score >= 48 && (candidate.Text.Length >= 5 || words.Length >= 2);
            }
            return candidate.Score >= 140 && words.Length >= 5;
        }

        /// <summary>
        /// Adds each language whose traineddata file exists, in fixed order with Japanese first,
        /// and joins them with '+', the Tesseract syntax for combining languages. With none found
        /// it still passes eng.
        /// </summary>
        private string BuildLanguageArgument(string dataPath) {
            List<string> languages = new List<string>();
            AddIfExists(languages, dataPath, "jpn");
            AddIfExists(languages, dataPath, "jpn_vert");
            AddIfExists(languages, dataPath, "eng");
            AddIfExists(languages, dataPath, "kor");
            AddIfExists(languages, dataPath, "chi_sim");
            AddIfExists(languages, dataPath, "chi_tra");
            if (languages.Count == 0) {
                languages.Add("eng");
            }
            return string.Join("+", languages.ToArray());
        }

        private void AddIfExists(List<string> languages, string dataPath, string language) {
            if (File.Exists(Path.Combine(dataPath, language + ".traineddata"))) {
                languages.Add(language);
            }
        }

        private bool HasData(string language) {
            return File.Exists(Path.Combine(tessDataPath, language + ".traineddata"));
        }

        /// <summary>
        /// Checks a tesseract folder under the application base directory before the two standard
        /// install locations; the first existing file wins, and an empty string means not found.
        /// </summary>
        private string FindTesseract() {
            string[] candidates = new string[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tesseract", "tesseract.exe"),
                @"C:\Program Files\Tesseract-OCR\tesseract.exe",
                @"C:\Program Files (x86)\Tesseract-OCR\tesseract.exe"
            };
            for (int i = 0; i < candidates.Length; i++) {
                if (File.Exists(candidates[i])) {
                    return candidates[i];
                }
            }
            return "";
        }

        /// <summary>
        /// Heuristic quality score: 4 per letter or digit and 1 per other character, then +12 if
        /// the text holds '.', '_' or '-', +12 for six or more letters or digits, +8 per word up to
        /// 80, -20 for two characters or fewer, -20 when symbols exceed half the letters and
        /// digits, and -30 for 16 or more characters with no whitespace. For example, "Hello world"
        /// gets 40 + 1 + 12 + 16 = 69.
        /// </summary>
        private int Score(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return 0;
            }
            int letterOrDigit = 0;
            int symbol = 0;
            int whitespace = 0;
            int score = 0;
            for (int i = 0; i < text.Length; i++) {
                char ch = text[i];
                if (char.IsLetterOrDigit(ch)) {
                    letterOrDigit++;
                    score += 4;
                } else if (!char.IsWhiteSpace(ch)) {
                    symbol++;
                    score += 1;
                } else {
                    whitespace++;
                    score += 1;
                }
            }
            string trimmed = text.Trim();
            string[] words = trimmed.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (trimmed.Length <= 2) {
                score -= 20;
            }
            if (trimmed.IndexOf('.') >= 0 || trimmed.IndexOf('_') >= 0 || trimmed.IndexOf('-') >= 0) {
                score += 12;
            }
            if (letterOrDigit >= 6) {
                score += 12;
            }
            score += Math.Min(80, words.Length * 8);
            if (symbol > letterOrDigit / 2) {
                score -= 20;
            }
            if (trimmed.Length >= 16 && whitespace == 0) {
                score -= 30;
            }
            return score;
        }

        private int Clamp(int value, int min, int max) {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Wraps a command-line argument in double quotes, backslash-escaping any embedded quote.
        /// </summary>
        private string Quote(string value) {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Flattens line breaks to spaces and caps the text at 180 characters plus an ellipsis, for
        /// use in exception messages.
        /// </summary>
        private string Shorten(string value) {
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length > 180) {
                return value.Substring(0, 180) + "...";
            }
            return value;
        }

        /// <summary>
        /// Best-effort removal; any failure is ignored so cleanup never hides the OCR result.
        /// </summary>
        private void TryDelete(string path) {
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            } catch {
            }
        }

        /// <summary>
        /// Result of one attempt; text is trimmed and null becomes empty, so Length checks
        /// elsewhere hold.
        /// </summary>
        private struct Candidate {
            public readonly string Text;
            public readonly int Score;

            public Candidate(string text, int score) {
                Text = (text ?? "").Trim();
                Score = score;
            }
        }

        /// <summary>
        /// Parsed TSV text with its confidence bonus; the text is not trimmed here, so callers trim
        /// before testing for content.
        /// </summary>
        private struct OcrText {
            public readonly string Text;
            public readonly int ConfidenceBonus;

            public OcrText(string text, int confidenceBonus) {
                Text = text ?? "";
                ConfidenceBonus = confidenceBonus;
            }
        }
    }
}
