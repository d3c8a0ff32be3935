/*
 * Drives MainForm, the floating circle and SettingsStore through the real settings file, deleting
 * it first so each test starts from defaults. Chip and key choices must survive into a new
 * MainForm. A plain close must keep the form alive, while a shutdown close saves. Load must keep
 * defaults for missing or unreadable values. A click on the circle must open the overlay, while a
 * drag moves the circle and stores its place.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace FrameTranslatePc
{
    public class SettingsWindowTests
    {
        [Fact]
        public void ChipsAndKeyAreStoredAndShownAfterRestart()
        {
            File.Delete(UiTest.SettingsFile);
            MainForm form = new MainForm();
            form.Show();
            UiTest.Click(form, "English");
            UiTest.Click(form, "投げ縄");
            // Find with null text takes the first TextBox in control order, which the test treats
            // as the DeepL key box.
            UiTest.Find<TextBox>(form, null).Text = "secret-key";
            UiTest.Click(form, "DeepL APIキーを保存");

            string stored = File.ReadAllText(UiTest.SettingsFile);
            Assert.Contains("target=en", stored);
            Assert.Contains("mode=lasso", stored);
            // The key must not reach the file as typed, yet the restart below still shows it, so
            // Load must turn the stored form back into the key.
            Assert.DoesNotContain("secret-key", stored);

            form.Close();
            // A plain Close leaves the form undisposed, so the shutdown close and the button click
            // below still act on the same form.
            Assert.False(form.IsDisposed);
            File.Delete(UiTest.SettingsFile);
            // The file is deleted first, so the fabX line can only come from the save made while
            // closing for a shutdown, and that close must not be cancelled.
            FormClosingEventArgs shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            UiTest.Raise(form, "OnFormClosing", shutdown);
            Assert.False(shutdown.Cancel);
            Assert.Contains("fabX=", File.ReadAllText(UiTest.SettingsFile));
            // The 終了 button must dispose the form and also close the floating circle.
            UiTest.Click(form, "終了");
            Assert.True(form.IsDisposed);
            Assert.Null(UiTest.OpenForm<FloatingButtonForm>());

            // The new form is never shown, so its constructor alone must load the settings into
            // the chips and the key box.
            using (MainForm again = new MainForm())
            {
                // The selected chip colour is the same as the circle's outline colour in
                // FloatingButtonForm, and unselected chips stay white.
                Color active = Color.FromArgb(16, 32, 51);
                Assert.Equal(active, UiTest.Find<Button>(again, "English").BackColor);
                Assert.Equal(Color.White, UiTest.Find<Button>(again, "日本語").BackColor);
                Assert.Equal(active, UiTest.Find<Button>(again, "投げ縄").BackColor);
                Assert.Equal("secret-key", UiTest.Find<TextBox>(again, null).Text);
            }
        }

        [Fact]
        public void LoadKeepsDefaultsForMissingKeysAndMarksAnUnreadablePosition()
        {
            File.Delete(UiTest.SettingsFile);
            // With no file, Load returns the AppSettings defaults, where int.MinValue means no
            // saved circle position.
            AppSettings defaults = SettingsStore.Load();
            Assert.Equal("ja", defaults.TargetLanguageKey);
            Assert.Equal("rectangle", defaults.SelectionMode);
            Assert.Equal(int.MinValue, defaults.FloatingButtonX);

            Directory.CreateDirectory(Path.GetDirectoryName(UiTest.SettingsFile));
            // fabX cannot be parsed, so X keeps int.MinValue while the readable fabY=40 is taken.
            // A deepl value that Load cannot turn back into a key gives an empty key, and the
            // missing target line leaves ja.
            File.WriteAllText(UiTest.SettingsFile, "fabX=abc\nfabY=40\ndeepl=not-a-protected-key\n");
            AppSettings loaded = SettingsStore.Load();
            Assert.Equal(int.MinValue, loaded.FloatingButtonX);
            Assert.Equal(40, loaded.FloatingButtonY);
            Assert.Equal("", loaded.DeepLApiKey);
            Assert.Equal("ja", loaded.TargetLanguageKey);
        }

        [Fact]
        public void UnknownLanguageKeyFallsBackToJapanese()
        {
            // Both null and an unknown key fall back to Supported[0], whose DeepL code is JA.
            Assert.Equal("JA", LanguageOption.FromKey(null).DeepLCode);
            Assert.Equal("JA", LanguageOption.FromKey("xx").DeepLCode);
            Assert.Equal("EN-US", LanguageOption.FromKey("en").DeepLCode);
        }

        [Fact]
        public void CircleClickOpensTheOverlayAndADragStoresThePosition()
        {
            File.Delete(UiTest.SettingsFile);
            MainForm form = new MainForm();
            form.Show();
            // SingleOrDefault also checks that MainForm opened exactly one circle.
            FloatingButtonForm circle = UiTest.OpenForm<FloatingButtonForm>();

            // A (0, 0) drag is a click, so OnMouseUp raises SelectionRequested, and while the
            // overlay is open the circle must leave plain white.
            UiTest.Drag(circle, 0, 0);
            SelectionOverlayForm overlay = UiTest.OpenForm<SelectionOverlayForm>();
            Assert.NotNull(overlay);
            Assert.NotEqual(Color.White, circle.BackColor);
            // Escape must close the overlay and put the circle back to white.
            UiTest.Raise(overlay, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Null(UiTest.OpenForm<SelectionOverlayForm>());
            Assert.Equal(Color.White, circle.BackColor);

            Point before = circle.Location;
            // Moving by (-40, -30) exceeds the drag size, so OnMouseMove sets Location to
            // pressLocation plus the cursor delta. OnMouseUp then raises LocationSaved instead of
            // opening the overlay.
            UiTest.Drag(circle, -40, -30);
            Assert.Equal(new Point(before.X - 40, before.Y - 30), circle.Location);
            Assert.Null(UiTest.OpenForm<SelectionOverlayForm>());
            // The saved file must hold exactly the circle's new position.
            AppSettings stored = SettingsStore.Load();
            Assert.Equal(circle.Location, new Point(stored.FloatingButtonX, stored.FloatingButtonY));

            UiTest.Click(form, "終了");
        }
    }
}
