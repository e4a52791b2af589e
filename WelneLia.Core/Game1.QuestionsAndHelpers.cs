/*
 * Draws the in-play popups (multiplication keypad, vocab multiple choice, answer feedback, game
 * over) and supplies shared drawing, text and layout helpers. Each popup rebuilds the buttons it
 * draws every frame, so the keypad list, the vocab option list and the single-button fields hold
 * the bounds of the most recent draw. On an AI player's turn, the question and feedback popups
 * draw a "thinking" or "reacting" line and return before creating buttons. ResolveFocusTarget and
 * ResolveHint read the turn state to pick which bounds to highlight and which hint line to show.
 * Rounded panels are built from the one-pixel and circle textures.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;

namespace WelneLia.Core
{
    public partial class Game1 : Game
    {
        // Multiplication question with the on-screen keypad; vocab questions get their own popup.
        private void DrawQuestionPopup()
        {
            // A pending vocab question takes precedence, so the multiplication panel is not drawn
            // at all while one exists.
            if (_turns.CurrentVocabQuestion != null)
            {
                DrawVocabQuestionPopup();
                return;
            }

            Question question = _turns.CurrentQuestion;
            // The comparison is by reference, so a new Question object clears the typed answer
            // even if its factors match the previous one.
            if (!ReferenceEquals(_answerInputQuestion, question))
            {
                _answerInputQuestion = question;
                _answerInput = "";
            }

            var panel = new Rectangle(VirtualWidth / 2 - 220, 145, 440, 430);
            // The panel rectangle is stored every frame, including on AI turns.
            _keypadPanelRect = panel;
            NineSlice.Draw(_spriteBatch, _panelLandscape, panel, PanelLandscapeCornerInset, null);
            DrawPopupPlayerBanner(panel);
            DrawAiCharacterBesidePopup(panel);

            string title = _turns.IsFuelCheckQuestion ? "Refuel Check" : "Nav Computer";
            Color titleColor = _turns.IsFuelCheckQuestion ? new Color(255, 190, 90) : new Color(140, 200, 255);
            DrawLabel(_font, title, new Vector2(panel.X + PanelSafeLeft, panel.Y + PanelSafeTop), titleColor, 1.5f);

            string equation = $"{question.FactorA} x {question.FactorB} = ?";
            Vector2 equationSize = _displayFont.MeasureString(equation);
            DrawShadowedString(_displayFont, equation, new Vector2(panel.Center.X - equationSize.X / 2f, panel.Y + PanelSafeTop + 36), Color.White);

            var field = new Rectangle(panel.X + 30, panel.Y + PanelSafeTop + 80, panel.Width - 60, 40);
            NineSlice.Draw(_spriteBatch, _panelLandscape, field, PanelLandscapeCornerInset, null);
            // The cursor blinks once per second and is visible for the first 0.6 s of each second:
            // at 3.4 s the remainder 0.4 shows it, and at 3.8 s it is hidden.
            bool cursorVisible = _elapsedSeconds % 1f < 0.6f;
            string shownInput = _answerInput + (cursorVisible ? "_" : "");
            Vector2 inputSize = _font.MeasureString(shownInput);
            _spriteBatch.DrawString(_font, shownInput, new Vector2(field.Center.X - inputSize.X / 2f, field.Center.Y - inputSize.Y / 2f), AccentCyan);

            // The list is cleared before the AI check, so no keypad buttons remain on an AI turn.
            _keypadButtons.Clear();
            if (_turns.ActivePlayer.IsAi)
            {
                _spriteBatch.DrawString(_font, _turns.ActivePlayer.Name + " is thinking...", new Vector2(panel.X + 30, panel.Y + PanelSafeTop + 132), Color.LightGray);
                return;
            }

            // 388 is the keypad width: two 134 px column steps plus one 120 px key. With the 440
            // px panel, the keypad starts 26 px in from each side.
            int keypadLeft = panel.X + (panel.Width - 388) / 2;
            int keypadTop = panel.Y + PanelSafeTop + 132;
            // '\b' and '\r' are the backspace and carriage-return characters, so the on-screen
            // keys carry the same characters as typed input. Each character is stored with its
            // button in _keypadButtons.
            var keypadRows = new (char Char, string Label)[][]
            {
                new[] { ('1', "1"), ('2', "2"), ('3', "3") },
                new[] { ('4', "4"), ('5', "5"), ('6', "6") },
                new[] { ('7', "7"), ('8', "8"), ('9', "9") },
                new[] { ('\b', "<-"), ('0', "0"), ('\r', "OK") },
            };
            for (int row = 0; row < keypadRows.Length; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    var (keyChar, keyLabel) = keypadRows[row][col];
                    // The 134 px column step leaves 14 px between keys. Rows step 50 px for 42 px
                    // tall keys, leaving 8 px between rows.
                    var key = new UiButton
                    {
                        Bounds = new Rectangle(keypadLeft + col * 134, keypadTop + row * 50, 120, 42),
                        Label = keyLabel
                    };
                    DrawButton(key);
                    _keypadButtons.Add((key, keyChar));
                }
            }
        }

        private void DrawVocabQuestionPopup()
        {
            VocabQuestion vocab = _turns.CurrentVocabQuestion;
            var panel = new Rectangle(VirtualWidth / 2 - 280, 145, 560, 430);
            NineSlice.Draw(_spriteBatch, _panelLandscape, panel, PanelLandscapeCornerInset, null);
            DrawPopupPlayerBanner(panel);
            DrawAiCharacterBesidePopup(panel);
            DrawLabel(_font, "Vocab Check!", new Vector2(panel.X + PanelSafeLeft, panel.Y + PanelSafeTop), new Color(255, 190, 60), 1.5f);

            // The prompt wraps to the panel width less 48 px and is centred line by line. Each
            // line advances by its own height plus 4 px.
            List<string> promptLines = WrapText(_font, vocab.Prompt, panel.Width - 48);
            float lineY = panel.Y + PanelSafeTop + 30;
            foreach (string line in promptLines)
            {
                Vector2 lineSize = _font.MeasureString(line);
                DrawShadowedString(_font, line, new Vector2(panel.Center.X - lineSize.X / 2f, lineY), Color.White);
                lineY += lineSize.Y + 4f;
            }

            _vocabOptionButtons.Clear();
            int optionWidth = panel.Width - 40;
            int optionX = panel.X + 20;
            // The options start 14 px below the last prompt line, so a longer prompt pushes all
            // four options down. The four options span 3 × 55 + 48 = 213 px.
            float optionsTop = lineY + 14f;
            string[] letters = { "A", "B", "C", "D" };

            if (_turns.ActivePlayer.IsAi)
            {
                _spriteBatch.DrawString(_font, _turns.ActivePlayer.Name + " is thinking...", new Vector2(panel.X + 30, (int)optionsTop), Color.LightGray);
                return;
            }

            // Exactly four options are always drawn, so vocab.Options needs at least four entries.
            for (int i = 0; i < 4; i++)
            {
                var optionRect = new Rectangle(optionX, (int)optionsTop + i * 55, optionWidth, 48);
                NineSlice.Draw(_spriteBatch, _buttonNormal, optionRect, ButtonCornerInset, null);
                string optionText = letters[i] + ".  " + vocab.Options[i];
                Vector2 textSize = _font.MeasureString(optionText);
                float maxWidth = optionRect.Width - 24;
                // Only overlong text is shrunk, never enlarged. For example, text 600 px wide in a
                // 516 px slot draws at 516/600 ≈ 0.86 scale, and the scaled height keeps it
                // vertically centred.
                float scale = textSize.X > maxWidth ? maxWidth / textSize.X : 1f;
                _spriteBatch.DrawString(_font, optionText, new Vector2(optionRect.X + 12, optionRect.Center.Y - textSize.Y * scale / 2f),
                    Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
                // The label is empty because the text was already drawn above with scaling. The
                // stored index i identifies which option (0 = A) the button stands for.
                _vocabOptionButtons.Add((new UiButton { Bounds = optionRect, Label = "" }, i));
            }
        }

        private void DrawFeedbackBanner()
        {
            var panel = new Rectangle(VirtualWidth / 2 - 260, 250, 520, 220);
            NineSlice.Draw(_spriteBatch, _panelLandscape, panel, PanelLandscapeCornerInset, null);
            DrawPopupPlayerBanner(panel);
            DrawAiCharacterBesidePopup(panel);

            List<string> lines = WrapText(_font, _turns.FeedbackMessage, panel.Width - 48);
            float lineY = panel.Y + PanelSafeTop;
            foreach (string line in lines)
            {
                Vector2 lineSize = _font.MeasureString(line);
                DrawShadowedString(_font, line, new Vector2(panel.Center.X - lineSize.X / 2f, lineY), Color.White);
                lineY += lineSize.Y + 4f;
            }

            if (_turns.ActivePlayer.IsAi)
            {
                _spriteBatch.DrawString(_font, _turns.ActivePlayer.Name + " is reacting...", new Vector2(panel.X + 24, panel.Bottom - 34), Color.LightGray);
                return;
            }

            // On an AI turn this field is not reassigned, so it keeps whatever button was set
            // last.
            _continueButton = new UiButton { Bounds = new Rectangle(panel.Center.X - 90, panel.Bottom - 58, 180, 42), Label = "OK" };
            DrawButton(_continueButton);
        }

        private void DrawGameOver()
        {
            FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 180));

            // If Winner is null, string concatenation treats it as empty and the title begins with
            // " Reaches".
            string title = _turns.Winner?.Name + " Reaches The Finish Line!";
            var panel = new Rectangle(VirtualWidth / 2 - 260, 235, 520, 250);
            NineSlice.Draw(_spriteBatch, _panelLandscape, panel, PanelLandscapeCornerInset, new Color(255, 235, 190));

            const float titleScale = 0.7f;
            // The measured size is multiplied by the same scale used for drawing, so the centring
            // matches the drawn width.
            Vector2 titleSize = _displayFont.MeasureString(title) * titleScale;
            DrawShadowedString(_displayFont, title, new Vector2(panel.Center.X - titleSize.X / 2f, panel.Y + PanelSafeTop), Color.Gold, titleScale);

            int buttonY = panel.Y + PanelSafeTop + 100;
            // The two 170 px buttons and the 20 px gap total 360 px, so starting 180 px left of
            // the centre centres the pair.
            int buttonsLeft = VirtualWidth / 2 - 180;
            _playAgainButton = new UiButton { Bounds = new Rectangle(buttonsLeft, buttonY, 170, 56), Label = "PLAY AGAIN" };
            DrawButton(_playAgainButton);
            _gameOverQuitButton = new UiButton { Bounds = new Rectangle(buttonsLeft + 170 + 20, buttonY, 170, 56), Label = "QUIT" };
            DrawButton(_gameOverQuitButton);
        }

        private void DrawButton(UiButton button)
        {
            NineSlice.Draw(_spriteBatch, _buttonNormal, button.Bounds, ButtonCornerInset, null);
            // Buttons with an empty label draw only their background; vocab options rely on this.
            if (button.Label.Length > 0)
            {
                Vector2 labelSize = _font.MeasureString(button.Label);
                var labelPos = new Vector2(button.Bounds.Center.X - labelSize.X / 2f, button.Bounds.Center.Y - labelSize.Y / 2f);
                _spriteBatch.DrawString(_font, button.Label, labelPos, Color.White);
            }
        }

        private void DrawIconCentered(Texture2D icon, Rectangle bounds, int iconSize)
        {
            int x = bounds.Center.X - iconSize / 2;
            int y = bounds.Center.Y - iconSize / 2;
            _spriteBatch.Draw(icon, new Rectangle(x, y, iconSize, iconSize), Color.White);
        }

        private void DrawShadowedString(SpriteFont font, string text, Vector2 pos, Color color, float scale = 1f)
        {
            // The shadow is drawn first, 2 px down and right with alpha 150, so the coloured text
            // lands on top of it.
            _spriteBatch.DrawString(font, text, pos + new Vector2(2f, 2f), new Color(0, 0, 0, 150), 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            _spriteBatch.DrawString(font, text, pos, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }

        // Upper-case text drawn glyph by glyph with extra letter spacing and a 1px shadow.
        private void DrawLabel(SpriteFont font, string text, Vector2 pos, Color color, float trackingPx = 2f)
        {
            Vector2 cursor = pos;
            foreach (char ch in text.ToUpperInvariant())
            {
                string glyph = ch.ToString();
                _spriteBatch.DrawString(font, glyph, cursor + new Vector2(1f, 1f), new Color(0, 0, 0, 150));
                _spriteBatch.DrawString(font, glyph, cursor, color);
                // The cursor advances by each glyph's width plus the tracking. The popup titles
                // pass 1.5 here as extra spacing in pixels, not as a scale.
                cursor.X += font.MeasureString(glyph).X + trackingPx;
            }
        }

        private static float MeasureLabelWidth(SpriteFont font, string text, float trackingPx = 2f)
        {
            float width = 0f;
            foreach (char ch in text.ToUpperInvariant())
                width += font.MeasureString(ch.ToString()).X + trackingPx;
            // Tracking is added after every glyph, so the trailing gap is removed. For glyphs 10
            // and 12 px wide with 2 px tracking: 10 + 2 + 12 + 2 = 26, minus 2 gives 24. An empty
            // string returns 0.
            return width > 0f ? width - trackingPx : 0f;
        }

        private static string OrdinalLabel(int rank1Based)
        {
            // 11, 12 and 13 in the last two digits take "th" regardless of the final digit: 112
            // gives 112th, while 21 gives 21st and 23 gives 23rd.
            int lastTwo = rank1Based % 100;
            if (lastTwo >= 11 && lastTwo <= 13)
                return $"{rank1Based}th";

            switch (rank1Based % 10)
            {
                case 1: return $"{rank1Based}st";
                case 2: return $"{rank1Based}nd";
                case 3: return $"{rank1Based}rd";
                default: return $"{rank1Based}th";
            }
        }

        private static string TruncateToWidth(SpriteFont font, string text, float maxWidth, float scale)
        {
            // Text that already fits is returned unchanged. Otherwise the text is shortened one
            // character at a time from the end until the prefix plus "..." fits.
            if (font.MeasureString(text).X * scale <= maxWidth)
                return text;

            for (int length = text.Length - 1; length > 0; length--)
            {
                string candidate = text.Substring(0, length) + "...";
                if (font.MeasureString(candidate).X * scale <= maxWidth)
                    return candidate;
            }
            // If even a one-character prefix with the ellipsis is too wide, "..." is returned
            // alone, without checking that it fits.
            return "...";
        }

        private void FillRect(Rectangle rect, Color color)
        {
            _spriteBatch.Draw(_pixel, rect, color);
        }

        private void DrawRoundedPanel(Rectangle rect, Color fill, Color border, int cornerRadius, int borderThickness)
        {
            FillRoundedRect(rect, border, cornerRadius);
            // The inner fill is inset by the border thickness on every side. Its radius shrinks by
            // the same amount, floored at 0, so the border stays roughly even around the corners.
            var inner = new Rectangle(rect.X + borderThickness, rect.Y + borderThickness, rect.Width - borderThickness * 2, rect.Height - borderThickness * 2);
            FillRoundedRect(inner, fill, Math.Max(0, cornerRadius - borderThickness));
        }

        private void FillRoundedRect(Rectangle rect, Color color, int radius)
        {
            // The radius is clamped to half the shorter side: a 40×20 rectangle asked for radius
            // 15 uses 10. A radius of zero or less falls back to a plain rectangle.
            radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2);
            if (radius <= 0)
            {
                FillRect(rect, color);
                return;
            }

            // A full-height centre strip and two side strips cover everything except the four
            // corners. Circles centred one radius in from each corner then round those corners.
            FillRect(new Rectangle(rect.X + radius, rect.Y, rect.Width - radius * 2, rect.Height), color);
            FillRect(new Rectangle(rect.X, rect.Y + radius, radius, rect.Height - radius * 2), color);
            FillRect(new Rectangle(rect.Right - radius, rect.Y + radius, radius, rect.Height - radius * 2), color);
            FillCircle(new Vector2(rect.X + radius, rect.Y + radius), radius, color);
            FillCircle(new Vector2(rect.Right - radius, rect.Y + radius), radius, color);
            FillCircle(new Vector2(rect.X + radius, rect.Bottom - radius), radius, color);
            FillCircle(new Vector2(rect.Right - radius, rect.Bottom - radius), radius, color);
        }

        private void FillCircle(Vector2 center, float radius, Color color)
        {
            // The circle texture is stretched to a square of the diameter, with coordinates
            // truncated to whole pixels.
            var bounds = new Rectangle((int)(center.X - radius), (int)(center.Y - radius), (int)(radius * 2f), (int)(radius * 2f));
            _spriteBatch.Draw(_circle, bounds, color);
        }

        private static readonly Vector2 EngineFlameOrigin = new Vector2(128f, 22f);
        private static readonly Vector2[] AethelEngineMounts = new Vector2[]
        {
            new Vector2(-0.34f, 0.69f),
            new Vector2(0.29f, 0.69f),
        };
        /// <summary>
        /// Top-row keys come first, then the numpad keys, so for any index the digit is index % 10.
        /// </summary>
        private static readonly Keys[] DigitKeys = new[]
        {
            Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9,
            Keys.NumPad0, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4, Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9
        };

        private static readonly Color AccentCyan = new Color(90, 210, 255);

        /// <summary>
        /// Returns null for a null button instead of throwing.
        /// </summary>
        internal static Rectangle? BoundsOf(UiButton b) => b?.Bounds;

        private bool IsInPlay() => _turns != null && _stage == GameStage.Playing;
        /// <summary>
        /// There is no focus target outside play or on an AI turn. AwaitingRoll yields null when
        /// rolling is not allowed. The primary delegate is only called for states not listed here.
        /// </summary>
        private Rectangle? ResolveFocusTarget(Func<Rectangle?> primary) => !IsInPlay() || _turns.ActivePlayer.IsAi ? null
            : _turns.State switch
            {
                TurnState.ShowingStory or TurnState.ShowingFeedback => BoundsOf(_continueButton),
                TurnState.ShowingQuestion when _turns.CurrentVocabQuestion != null => VocabOptionsBounds(),
                TurnState.AwaitingRoll => !_turns.CanRoll ? null : BoundsOf(_rollButton),
                _ => primary(),
            };

        private string ResolveHint(string primary)
        {
            if (!IsInPlay()) return primary;
            // An AI turn shows this hint whatever the turn state.
            if (_turns.ActivePlayer.IsAi) return "Watch your rival fly - then it's your turn!";
            return _turns.State switch
            {
                TurnState.ShowingStory => "Read what happened, then tap Continue!",
                TurnState.ShowingFeedback => "Tap Continue to keep going!",
                TurnState.AwaitingRoll => "Tap ROLL to blast off! The dice shows how many planets you fly past.",
                _ => primary,
            };
        }

        private Rectangle? VocabOptionsBounds()
        {
            // The options are merged into one rectangle that covers all of them. An empty list,
            // such as on an AI turn, gives null.
            if (_vocabOptionButtons.Count == 0) return null;
            var r = _vocabOptionButtons[0].Btn.Bounds;
            foreach (var (ob, _) in _vocabOptionButtons) r = Rectangle.Union(r, ob.Bounds);
            return r;
        }

        private UiButton RightAlignedButton(string label, int rightX, int y, int h, int minWidth = 100)
        {
            // The width is the label width plus 32 px of padding, but at least minWidth. The
            // button's right edge sits at rightX.
            int w = Math.Max(minWidth, (int)_font.MeasureString(label).X + 32);
            return new UiButton { Bounds = new Rectangle(rightX - w, y, w, h), Label = label };
        }
        private UiButton CenteredButton(string label, int cx, int y, int h = 32)
        {
            // The width is the label width plus 40 px of padding, at least 120 px, and the button
            // is centred on cx.
            int w = Math.Max(120, (int)_font.MeasureString(label).X + 40);
            return new UiButton { Bounds = new Rectangle(cx - w / 2, y, w, h), Label = label };
        }

        private enum InfoPopupKind { None, Credits, Xp }
    }
}
