/*
 * Checks the DeepL path, OCR, capture and the message bubble. The class fixture starts one
 * DeepLStandIn for all these tests, so TranslatorEngine and the connection test reach the local
 * script through DEEPL_API_URL. As the expectations show, a reply with the right key is the input
 * prefixed by the target code in brackets, and any other key is refused. Screen tests show
 * borderless windows at fixed positions and read them back through CaptureHelper and OcrEngine.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FrameTranslatePc
{
    public class TranslationTests : IClassFixture<DeepLStandIn>
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// TranslatorEngine.
        /// </summary>
        private readonly TranslatorEngine translator = new TranslatorEngine();

        [Fact]
        public void ConnectionTestButtonShowsTheAnswer()
        {
            MainForm form = new MainForm();
            form.Show();
            // The status label is found by its initial text before the click changes it.
            Label status = UiTest.Find<Label>(form, "DeepL接続テストは未実行です");
            UiTest.Find<TextBox>(form, null).Text = DeepLStandIn.Key;
            UiTest.Click(form, "DeepL接続テスト");
            // The answer arrives later while the test pumps messages. WaitFor gives up after 30
            // seconds and leaves the failure to the assertion below.
            UiTest.WaitFor(() => status.Text.StartsWith("DeepL接続成"));
            // By the reply format, the connection test sends the sentence DeepL connection test
            // with target code JA.
            Assert.Equal("DeepL接続成功: [JA] DeepL connection test", status.Text);
            UiTest.Click(form, "終了");
        }

        [Fact]
        public void TranslationFallsBackToTheReadTextWithoutAWorkingKey()
        {
            string label;
            Assert.Equal("[EN-US] こんにちは 世界", translator.Translate("こんにちは 世界", LanguageOption.FromKey("en"), DeepLStandIn.Key, out label));
            Assert.Equal("DeepL", label);

            // A key the script refuses makes Translate fall back: the label names the failure, and
            // the returned text ends with a blank line followed by the unchanged input.
            string refused = translator.Translate("Hello", LanguageOption.FromKey("ja"), "other-key", out label);
            Assert.Equal("DeepL失敗 -> OCR", label);
            Assert.EndsWith("\r\n\r\nHello", refused);

            // A key of only white space is treated like no key, so the label is plain OCR rather
            // than the failure label.
            translator.Translate("Hello", LanguageOption.FromKey("ja"), " ", out label);
            Assert.Equal("OCR", label);

            // Unlike Translate, TestDeepL reports a refused key by throwing.
            Exception error = Assert.Throws<InvalidOperationException>(() => translator.TestDeepL("other-key"));
            Assert.Contains("Authorization failed", error.Message);
        }

        [Fact]
        public void SelectedScreenTextIsReadAndTranslated()
        {
            // The window covers screen (100, 100) to (520, 190), and its label is painted during
            // the 400 ms pump before the capture.
            using (Form window = UiTest.ShowForm(new Rectangle(100, 100, 420, 90), Color.White))
            {
                Label text = new Label();
                text.Text = "Open the file";
                text.Font = new Font(FontFamily.GenericSansSerif, 20.0F);
                text.ForeColor = Color.Black;
                text.Dock = DockStyle.Fill;
                window.Controls.Add(text);
                UiTest.Pump(400);

                SelectionResult selection = new SelectionResult();
                // With VirtualBounds at the origin, overlay coordinates equal screen coordinates,
                // so Bounds selects exactly the window.
                selection.VirtualBounds = new Rectangle(0, 0, 1280, 1024);
                selection.Bounds = new RectangleF(100, 100, 420, 90);
                OcrEngine ocr = new OcrEngine();
                string read;
                using (Bitmap capture = CaptureHelper.Capture(selection, false))
                {
                    read = ocr.Recognize(capture, false);
                }
                // Contains rather than Equal allows extra text around the recognised words.
                Assert.Contains("Open the file", read);

                string label;
                // The translation must be exactly the read text with the EN-US prefix.
                Assert.Equal("[EN-US] " + read, translator.Translate(read, LanguageOption.FromKey("en"), DeepLStandIn.Key, out label));
                Assert.True(ocr.HasJapaneseData);
            }
        }

        [Fact]
        public void LongResultWrapsInsideTheBubble()
        {
            // The second line joins a 48-character sentence 13 times, about 636 characters without
            // a line break, so the label has to wrap it.
            string message = "DeepL -> English\r\n" + string.Join(" ", Enumerable.Repeat("the floating circle waits for the next selection", 13));
            using (MessageBubbleForm bubble = new MessageBubbleForm())
            {
                bubble.ShowMessage(message, false);
                // The label is found by having the whole message as its text.
                Label label = UiTest.Find<Label>(bubble, message);
                // MeasureText with WordBreak at the label's width gives the height the wrapped
                // text needs, and a shorter label would cut off lines.
                Size needed = TextRenderer.MeasureText(message, label.Font, new Size(label.Width, 0), TextFormatFlags.WordBreak);
                Assert.True(label.Height >= needed.Height, label.Height + " < " + needed.Height);
            }
        }

        [Fact]
        public void BlankCaptureIsNotRead()
        {
            // A new Bitmap starts transparent, so it is cleared to white to look like an empty
            // capture.
            using (Bitmap blank = new Bitmap(200, 60))
            {
                using (Graphics graphics = Graphics.FromImage(blank))
                {
                    graphics.Clear(Color.White);
                }
                // When no text is found, Recognize must throw with this exact message rather than
                // return a result.
                Exception error = Assert.Throws<InvalidOperationException>(() => new OcrEngine().Recognize(blank, true));
                Assert.Equal("OCR could not read text", error.Message);
            }
        }

        [Fact]
        public void CaptureTakesTheAreaAndWhitensOutsideALasso()
        {
            using (Form pattern = UiTest.ShowForm(new Rectangle(100, 100, 200, 120), Color.Red))
            using (GraphicsPath triangle = new GraphicsPath())
            {
                // The overlay's origin lies at (40, 30) on screen, so the area is (120, 120) to
                // (220, 180), inside the red form.
                triangle.AddPolygon(new Point[] { new Point(80, 90), new Point(180, 90), new Point(130, 150) });
                // IsLasso starts false, so the first capture ignores the path.
                SelectionResult selection = new SelectionResult();
                selection.VirtualBounds = new Rectangle(40, 30, 1280, 1024);
                // GetBounds gives (80, 90, 100, 60), which Capture rounds to a 100 by 60 bitmap.
                selection.Bounds = triangle.GetBounds();
                selection.Path = triangle;

                using (Bitmap plain = CaptureHelper.Capture(selection, false))
                {
                    Assert.Equal(new Size(100, 60), plain.Size);
                    // Pixel (2, 57) is overlay point (82, 147), in the lower left corner of the
                    // bounds. It lies outside the triangle, whose sides at y 147 are near x 127
                    // and 133. ToArgb is compared because Color equality also checks the colour
                    // name, so Color.Red would not equal a pixel read by GetPixel.
                    Assert.Equal(Color.Red.ToArgb(), plain.GetPixel(2, 57).ToArgb());
                }
                selection.IsLasso = true;
                using (Bitmap masked = CaptureHelper.Capture(selection, false))
                {
                    // Masking shifts the region by (-80, -90) into bitmap space, so the outside
                    // corner turns white.
                    Assert.Equal(Color.White.ToArgb(), masked.GetPixel(2, 57).ToArgb());
                    // Pixel (50, 5) is overlay point (130, 95), inside the triangle, whose sides
                    // there are near x 84 and 176, so it stays red.
                    Assert.Equal(Color.Red.ToArgb(), masked.GetPixel(50, 5).ToArgb());
                }
                using (Bitmap alternate = CaptureHelper.Capture(selection, true))
                {
                    // alternate skips the mask even for a lasso.
                    Assert.Equal(Color.Red.ToArgb(), alternate.GetPixel(2, 57).ToArgb());
                }
            }
        }
    }
}
