/*
 * Runs the settings window and drives the capture, OCR and translation cycle that starts from the
 * floating button. The window starts minimized, and its first show also brings up the floating
 * button. A selection request opens an overlay, and BeginCapture then waits briefly and hands the
 * region to a background task. ProcessSelection captures, reads and translates it, then marshals
 * the text back to the UI thread through FinishProcessing. One AppSettings object is shared by all
 * handlers and saved after each change, and the busy flag blocks new selections until a result is
 * shown.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FrameTranslatePc
{
    /// <summary>
    /// Main settings window, kept alive for the whole process. Closing it by hand only minimizes;
    /// the process ends after RequestExit sets reallyExiting, or when Windows closes it.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Loaded once and mutated in place by the UI handlers, each of which saves it straight
        /// away; the background tasks in ProcessSelection and TestDeepL also read from it.
        /// </summary>
        private readonly AppSettings settings;
        private readonly OcrEngine ocrEngine;
        private readonly TranslatorEngine translatorEngine;
        /// <summary>
        /// Created once and reused for every status and result message; worker threads reach it
        /// only through PostMessage or FinishProcessing.
        /// </summary>
        private readonly MessageBubbleForm messageBubble;
        private FlowLayoutPanel languagePanel;
        private Button rectangleButton;
        private Button lassoButton;
        private TextBox deepLKeyTextBox;
        private Label deepLStatusLabel;
        private Label ocrStatusLabel;
        /// <summary>
        /// Created lazily by ShowFloatingButton, so it may be null or already disposed, which is
        /// why every use checks both.
        /// </summary>
        private FloatingButtonForm floatingButton;
        /// <summary>
        /// Set by BeginCapture and cleared by FinishProcessing on the UI thread; while it is true,
        /// StartSelectionMode ignores new requests.
        /// </summary>
        private bool busy;
        private bool reallyExiting;
        /// <summary>
        /// Cleared by the first SetVisibleCore(true), so only the initial show is redirected.
        /// </summary>
        private bool startupHidden = true;

        public MainForm()
        {
            // Settings must be loaded before BuildUi, which reads the key, the target language and
            // the selection mode from them.
            settings = SettingsStore.Load();
            ocrEngine = new OcrEngine();
            translatorEngine = new TranslatorEngine();
            messageBubble = new MessageBubbleForm();

            // BuildUi reads ocrEngine.Status and HasJapaneseData, so the engine must already
            // exist.
            BuildUi();

            // If icon extraction throws, the error is swallowed and the form keeps its default
            // icon.
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
            }

            ShowInTaskbar = true;
        }

        protected override void SetVisibleCore(bool value)
        {
            // The first request to become visible is turned into a minimized show plus
            // StartResident; every later call goes straight to the base class.
            if (startupHidden && value)
            {
                startupHidden = false;
                ShowInTaskbar = true;
                WindowState = FormWindowState.Minimized;
                // The window is still made visible, only minimized, so it keeps its taskbar entry.
                base.SetVisibleCore(true);
                StartResident();
                return;
            }

            base.SetVisibleCore(value);
        }

        /// <summary>
        /// A close from the title bar or taskbar is cancelled and the window is minimized, so the
        /// floating button keeps working. A shutdown, logoff or task manager close goes through.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!reallyExiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                ShowInTaskbar = true;
                WindowState = FormWindowState.Minimized;
                return;
            }

            // Settings are saved first, then the button position; SaveFloatingButtonLocation reads
            // floatingButton.Left and Top, so it must run before that form is closed.
            SettingsStore.Save(settings);
            if (floatingButton != null && !floatingButton.IsDisposed)
            {
                SaveFloatingButtonLocation();
                floatingButton.Close();
            }
            if (messageBubble != null && !messageBubble.IsDisposed)
            {
                messageBubble.Close();
            }
            base.OnFormClosing(e);
        }

        private void StartResident()
        {
            ShowFloatingButton();
        }

        /// <summary>
        /// Builds the whole window in code: a menu, a scrolling panel and a top-down flow of
        /// sections, each created by the helper methods below.
        /// </summary>
        private void BuildUi()
        {
            Text = "Frame Translate";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(540, 620);
            Size = new Size(620, 760);
            Font = new Font("Meiryo UI", 9.0F);
            BackColor = Color.FromArgb(247, 250, 252);

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem operationsMenu = new ToolStripMenuItem("操作");
            operationsMenu.DropDownItems.Add("白丸を表示", null, delegate
            {
                ShowFloatingButton();
            });
            operationsMenu.DropDownItems.Add("終了", null, delegate
            {
                RequestExit();
            });
            menu.Items.Add(operationsMenu);
            // The menu is added first and the Fill panel is brought to front afterwards, so
            // docking places the panel in the space below the menu instead of under it.
            Controls.Add(menu);
            MainMenuStrip = menu;

            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.AutoScroll = true;
            panel.Padding = new Padding(22, 18, 22, 28);
            panel.BackColor = BackColor;
            Controls.Add(panel);
            panel.BringToFront();

            FlowLayoutPanel root = new FlowLayoutPanel();
            root.FlowDirection = FlowDirection.TopDown;
            root.WrapContents = false;
            root.AutoSize = true;
            // The flow column is 540 wide, and the 520-wide children leave room inside it.
            root.Width = 540;
            root.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            panel.Controls.Add(root);

            Label title = LabelText("Frame Translate", 26.0F, FontStyle.Bold, Color.FromArgb(16, 32, 51));
            title.Width = 520;
            title.Height = 48;
            root.Controls.Add(title);

            Label subtitle = LabelText("囲った文字をその場でOCRして翻訳します", 10.5F, FontStyle.Regular, Color.FromArgb(81, 97, 112));
            subtitle.Width = 520;
            subtitle.Height = 30;
            root.Controls.Add(subtitle);

            root.Controls.Add(Section("翻訳先"));

            languagePanel = new FlowLayoutPanel();
            languagePanel.Width = 520;
            languagePanel.Height = 140;
            languagePanel.WrapContents = true;
            root.Controls.Add(languagePanel);
            // Must run after languagePanel is assigned, because it fills that panel.
            RefreshLanguages();

            root.Controls.Add(Section("囲み方法"));

            FlowLayoutPanel modePanel = new FlowLayoutPanel();
            modePanel.Width = 520;
            modePanel.Height = 56;
            // Both chips start inactive; RefreshMode below sets the real highlight once both
            // buttons exist.
            rectangleButton = ChipButton("四角", false, 246);
            lassoButton = ChipButton("投げ縄", false, 246);
            rectangleButton.Click += delegate
            {
                settings.SelectionMode = "rectangle";
                SettingsStore.Save(settings);
                RefreshMode();
            };
            lassoButton.Click += delegate
            {
                settings.SelectionMode = "lasso";
                SettingsStore.Save(settings);
                RefreshMode();
            };
            modePanel.Controls.Add(rectangleButton);
            modePanel.Controls.Add(lassoButton);
            root.Controls.Add(modePanel);
            RefreshMode();

            root.Controls.Add(Section("DeepL API"));

            Panel deepLPanel = CardPanel(520, 158);
            deepLKeyTextBox = new TextBox();
            deepLKeyTextBox.UseSystemPasswordChar = true;
            deepLKeyTextBox.Text = settings.DeepLApiKey;
            deepLKeyTextBox.Width = 480;
            deepLKeyTextBox.Location = new Point(12, 14);
            deepLKeyTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            deepLPanel.Controls.Add(deepLKeyTextBox);

            Button saveDeepL = SimpleButton("DeepL APIキーを保存", 12, 46, 230);
            saveDeepL.Click += delegate
            {
                // Only the trimmed key is stored; the status text reports the save, and the
                // connection is checked separately by the test button.
                settings.DeepLApiKey = deepLKeyTextBox.Text.Trim();
                SettingsStore.Save(settings);
                deepLStatusLabel.Text = "DeepL APIキーを保存しました";
            };
            deepLPanel.Controls.Add(saveDeepL);

            Button testDeepL = SimpleButton("DeepL接続テスト", 252, 46, 220);
            testDeepL.Click += delegate
            {
                TestDeepL();
            };
            deepLPanel.Controls.Add(testDeepL);

            deepLStatusLabel = LabelText("DeepL接続テストは未実行です", 8.5F, FontStyle.Regular, Color.FromArgb(90, 101, 115));
            deepLStatusLabel.Location = new Point(12, 94);
            deepLStatusLabel.Size = new Size(484, 48);
            deepLPanel.Controls.Add(deepLStatusLabel);
            root.Controls.Add(deepLPanel);

            root.Controls.Add(Section("準備"));

            ocrStatusLabel = LabelText(ocrEngine.Status, 9.0F, FontStyle.Regular, Color.FromArgb(38, 51, 66));
            ocrStatusLabel.Width = 520;
            ocrStatusLabel.Height = 36;
            root.Controls.Add(ocrStatusLabel);

            // Checked once at construction, so the hint does not appear or disappear later without
            // a restart.
            if (!ocrEngine.HasJapaneseData)
            {
                Label hint = LabelText("日本語OCR用 traineddata が未検出です。英語以外を読むには README の手順で追加してください。", 8.5F, FontStyle.Regular, Color.FromArgb(172, 54, 48));
                hint.Width = 520;
                hint.Height = 44;
                root.Controls.Add(hint);
            }

            Button showBubble = PrimaryButton("白丸を表示");
            showBubble.Click += delegate
            {
                ShowFloatingButton();
            };
            root.Controls.Add(showBubble);

            Button exit = SimpleButton("終了", 0, 0, 520);
            exit.ForeColor = Color.FromArgb(172, 54, 48);
            exit.Click += delegate
            {
                RequestExit();
            };
            root.Controls.Add(exit);
        }

        private void RefreshLanguages()
        {
            // The chips are copied out before Clear so they can still be disposed; each ChipButton
            // made its own Font, which is disposed with it.
            Control[] oldChips = new Control[languagePanel.Controls.Count];
            languagePanel.Controls.CopyTo(oldChips, 0);
            languagePanel.Controls.Clear();
            foreach (Control oldChip in oldChips)
            {
                Font oldFont = oldChip.Font;
                oldChip.Dispose();
                oldFont.Dispose();
            }
            for (int i = 0; i < LanguageOption.Supported.Length; i++)
            {
                LanguageOption option = LanguageOption.Supported[i];
                // A chip is highlighted when its key equals the saved key; clicking one saves the
                // key and rebuilds every chip so that the highlight moves.
                Button button = ChipButton(option.Label, option.Key == settings.TargetLanguageKey, 160);
                // option is declared inside the loop body, so each handler captures its own
                // language rather than the last one.
                button.Click += delegate
                {
                    settings.TargetLanguageKey = option.Key;
                    SettingsStore.Save(settings);
                    RefreshLanguages();
                };
                languagePanel.Controls.Add(button);
            }
        }

        private void RefreshMode()
        {
            // If SelectionMode is neither "rectangle" nor "lasso", no chip is highlighted.
            StyleChip(rectangleButton, settings.SelectionMode == "rectangle");
            StyleChip(lassoButton, settings.SelectionMode == "lasso");
        }

        private void ShowFloatingButton()
        {
            // An existing live button is only shown again and raised, so repeated calls never
            // create a second one or repeat the handler wiring.
            if (floatingButton != null && !floatingButton.IsDisposed)
            {
                floatingButton.Show();
                floatingButton.BringToFront();
                return;
            }

            floatingButton = new FloatingButtonForm();
            floatingButton.SelectionRequested += delegate
            {
                StartSelectionMode();
            };
            floatingButton.SettingsRequested += delegate
            {
                OpenSettingsWindow();
            };
            floatingButton.ExitRequested += delegate
            {
                RequestExit();
            };
            floatingButton.LocationSaved += delegate
            {
                SaveFloatingButtonLocation();
            };

            // int.MinValue in either coordinate means no position has been saved; a saved point is
            // used only if it is still on a screen, otherwise the button is placed near this
            // window when the window is visible.
            Point saved = new Point(settings.FloatingButtonX, settings.FloatingButtonY);
            if (settings.FloatingButtonX != int.MinValue &&
                settings.FloatingButtonY != int.MinValue &&
                floatingButton.IsPointOnScreen(saved))
            {
                floatingButton.PositionAt(saved);
            }
            else if (Visible)
            {
                floatingButton.PositionNear(this);
            }
            floatingButton.Show();
        }

        private void OpenSettingsWindow()
        {
            // Restores the window from its minimized resident state and brings it forward.
            ShowInTaskbar = true;
            WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
            Activate();
        }

        private void RequestExit()
        {
            // The flag must be set before Close, or OnFormClosing would treat the close as a user
            // close and only minimize.
            reallyExiting = true;
            Close();
        }

        private void StartSelectionMode()
        {
            // A second selection is refused while a capture is still being processed.
            if (busy)
            {
                return;
            }

            bool lasso = settings.SelectionMode == "lasso";
            if (floatingButton != null && !floatingButton.IsDisposed)
            {
                // The button shows as active while the overlay is open; the canceled handler or
                // BeginCapture turns it off again.
                floatingButton.SetActive(true);
            }
            // Passing true lets this prompt hide itself on the bubble's timer.
            messageBubble.ShowMessage(lasso ? "翻訳したい文字を投げ縄で囲ってください" : "翻訳したい文字を四角で囲ってください", true);

            SelectionOverlayForm overlay = new SelectionOverlayForm(lasso);
            overlay.SelectionCanceled += delegate
            {
                if (floatingButton != null && !floatingButton.IsDisposed)
                {
                    floatingButton.SetActive(false);
                }
            };
            overlay.SelectionCompleted += delegate(object sender, SelectionCompletedEventArgs args)
            {
                BeginCapture(args.Result);
            };
            overlay.Show();
            overlay.Activate();
        }

        private void BeginCapture(SelectionResult result)
        {
            // busy is set here and stays set until FinishProcessing runs for this capture.
            busy = true;
            if (floatingButton != null && !floatingButton.IsDisposed)
            {
                floatingButton.SetActive(false);
                floatingButton.SetBusy(true);
                // The button is hidden before the capture so it can move out of the selected
                // region's screenshot.
                floatingButton.Hide();
            }
            messageBubble.ShowMessage("画面を取得中...", false);

            // This is a Windows Forms timer, so Tick runs on the UI thread; stopping and disposing
            // it in the first tick makes it fire only once, 180 ms later, giving the screen time
            // to redraw without the hidden windows.
            Timer delay = new Timer();
            delay.Interval = 180;
            delay.Tick += delegate
            {
                delay.Stop();
                delay.Dispose();
                // From here the work runs on a pool thread, so every UI update must go through
                // PostMessage or FinishProcessing.
                Task.Factory.StartNew(delegate
                {
                    ProcessSelection(result);
                });
            };
            delay.Start();
        }

        private void ProcessSelection(SelectionResult result)
        {
            string message;
            try
            {
                string ocr;
                // The first attempt uses the false variant; if Recognize throws, the region is
                // captured again with true and read in that mode. If the first capture itself
                // throws, or the retry fails, the outer catch handles it.
                using (Bitmap capture = CaptureHelper.Capture(result, false))
                {
                    try
                    {
                        PostMessage("OCRで読み取り中...", false);
                        ocr = ocrEngine.Recognize(capture, false);
                    }
                    catch
                    {
                        using (Bitmap alt = CaptureHelper.Capture(result, true))
                        {
                            PostMessage("OCRで再読み取り中...", false);
                            ocr = ocrEngine.Recognize(alt, true);
                        }
                    }
                }

                PostMessage("翻訳中...", false);
                LanguageOption target = LanguageOption.FromKey(settings.TargetLanguageKey);
                string sourceLabel;
                // The translator reports the detected source through sourceLabel, which becomes
                // the left side of the header line.
                string translated = translatorEngine.Translate(ocr, target, settings.DeepLApiKey, out sourceLabel);
                // The result has three parts: a "source -> target" header, the translation, and a
                // blank line followed by "OCR: " and a shortened copy of the recognized text.
                message = sourceLabel + " -> " + target.Label + "\r\n" + translated + "\r\n\r\nOCR: " + ShortPreview(ocr);
            }
            catch (Exception ex)
            {
                // Any failure in capture, OCR or translation becomes a message with the same
                // shape, so the UI is restored the same way either way.
                message = "失敗しました\r\n" + ex.Message;
            }
            finally
            {
                // The selection path is disposed whether or not processing succeeded; it can be
                // null, so it is checked first.
                if (result.Path != null)
                {
                    result.Path.Dispose();
                }
            }

            // Runs after the try block, so every capture ends in exactly one FinishProcessing
            // call.
            FinishProcessing(message);
        }

        private void FinishProcessing(string message)
        {
            // On a worker thread, the method re-queues itself on the UI thread with BeginInvoke
            // and returns at once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(FinishProcessing), message);
                return;
            }

            // Cleared on the UI thread, so the next selection request is accepted.
            busy = false;
            if (floatingButton != null && !floatingButton.IsDisposed)
            {
                floatingButton.SetBusy(false);
                floatingButton.Show();
                floatingButton.BringToFront();
            }
            // autoHide is false, so the result stays until it is closed or replaced by another
            // message.
            messageBubble.ShowMessage(message, false);
        }

        private void SaveFloatingButtonLocation()
        {
            if (floatingButton == null || floatingButton.IsDisposed)
            {
                return;
            }
            settings.FloatingButtonX = floatingButton.Left;
            settings.FloatingButtonY = floatingButton.Top;
            // Called on each LocationSaved event and again during the final close.
            SettingsStore.Save(settings);
        }

        private void PostMessage(string message, bool autoHide)
        {
            // BeginInvoke does not wait for the UI thread, so the worker carries on with OCR while
            // the message is posted.
            if (messageBubble.InvokeRequired)
            {
                messageBubble.BeginInvoke(new Action<string, bool>(PostMessage), message, autoHide);
                return;
            }
            messageBubble.ShowMessage(message, autoHide);
        }

        private void TestDeepL()
        {
            // The typed key is saved before the test, so the test and later translations use the
            // same value.
            settings.DeepLApiKey = deepLKeyTextBox.Text.Trim();
            SettingsStore.Save(settings);
            deepLStatusLabel.Text = "DeepL APIを確認中...";

            // The network check runs off the UI thread; only the label update is posted back with
            // BeginInvoke.
            Task.Factory.StartNew(delegate
            {
                string result;
                try
                {
                    result = "DeepL接続成功: " + translatorEngine.TestDeepL(settings.DeepLApiKey);
                }
                catch (Exception ex)
                {
                    result = "DeepL接続失敗: " + ex.Message;
                }

                BeginInvoke(new Action(delegate
                {
                    deepLStatusLabel.Text = result;
                }));
            });
        }

        /// <summary>
        /// Null becomes empty, and CR and LF each become a space, so "a\r\nb" gives "a  b". Text
        /// longer than 120 characters is cut to its first 120 plus "...", which is 123 characters
        /// in all.
        /// </summary>
        private string ShortPreview(string text)
        {
            text = text ?? "";
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length > 120)
            {
                return text.Substring(0, 120) + "...";
            }
            return text;
        }

        private Label Section(string text)
        {
            Label label = LabelText(text, 13.0F, FontStyle.Bold, Color.FromArgb(16, 32, 51));
            // The 20 px top margin separates sections in the top-down flow.
            label.Margin = new Padding(0, 20, 0, 8);
            label.Width = 520;
            label.Height = 28;
            return label;
        }

        /// <summary>
        /// Each label gets its own Font instance.
        /// </summary>
        private Label LabelText(string text, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = text,
                Font = new Font("Meiryo UI", size, style),
                ForeColor = color,
                AutoSize = false
            };
        }

        private Button ChipButton(string text, bool active, int width)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = width;
            button.Height = 44;
            // The right and bottom margins of 8 space the chips apart when the language panel
            // wraps them.
            button.Margin = new Padding(0, 0, 8, 8);
            button.FlatStyle = FlatStyle.Flat;
            button.Font = new Font("Meiryo UI", 9.0F, FontStyle.Bold);
            StyleChip(button, active);
            return button;
        }

        /// <summary>
        /// An active chip has a dark fill with white text; an inactive chip is the reverse, with a
        /// lighter border.
        /// </summary>
        private void StyleChip(Button button, bool active)
        {
            button.BackColor = active ? Color.FromArgb(16, 32, 51) : Color.White;
            button.ForeColor = active ? Color.White : Color.FromArgb(16, 32, 51);
            button.FlatAppearance.BorderColor = active ? Color.FromArgb(16, 32, 51) : Color.FromArgb(218, 226, 234);
        }

        private Button PrimaryButton(string text)
        {
            Button button = SimpleButton(text, 0, 0, 520);
            button.BackColor = Color.FromArgb(15, 163, 177);
            button.ForeColor = Color.White;
            return button;
        }

        /// <summary>
        /// Location matters only inside the DeepL card panel; inside a FlowLayoutPanel it is
        /// ignored, and the 10 px top margin spaces the buttons instead.
        /// </summary>
        private Button SimpleButton(string text, int x, int y, int width)
        {
            return new Button
            {
                Text = text,
                Location = new Point(x, y),
                Width = width,
                Height = 44,
                Margin = new Padding(0, 10, 0, 0),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Meiryo UI", 9.5F, FontStyle.Bold),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(16, 32, 51),
                FlatAppearance =
                {
                    BorderColor = Color.FromArgb(211, 219, 229)
                }
            };
        }

        private Panel CardPanel(int width, int height)
        {
            return new Panel
            {
                Width = width,
                Height = height,
                BackColor = Color.White,
                Margin = Padding.Empty
            };
        }
    }
}
