/*
 * Draws the game's modal popups and menu screens onto the virtual canvas: the multiplayer waiting
 * times-table activity, the credits and XP info popups, the download chooser, the locked-board
 * notice, the ship select grid and the settings overlay. Each draw method renders its panel and
 * also stores freshly built UiButton bounds in fields or lists, so tap handling
 * (HandleWaitingActivityTap here) tests against whatever layout was drawn most recently. Popups
 * first dim the whole canvas with a translucent fill, then draw a panel centered horizontally.
 * Some state outlives a frame: _waitingActivityRevealed keeps which chart cells were uncovered,
 * and _shipBuyFlashTimers drives the price warning. The cockpit frame helpers at the end turn
 * canvas fractions and insets into rectangles.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Auth;
using WelneLia.Core.Audio;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Rendering;
using WelneLia.Core.Multiplayer;

namespace WelneLia.Core;

public partial class Game1
{
    // ===============================================================================
    // MULTIPLAYER WAITING: ACTIVITY OVERLAY
    // ===============================================================================
    private void DrawWaitingActivityOverlay()
    {
        // Cleared every frame so only cells from the current layout can catch a tap; if the method
        // returns early below, HandleWaitingActivityTap finds no cells to hit.
        _waitingActivityCellButtons.Clear();
        IReadOnlyList<int> tables = _pendingBoardSpec?.TableNumbers ?? Array.Empty<int>();
        // With no board spec or an empty table list there is nothing to chart, so the overlay
        // closes itself instead of drawing an empty grid.
        if (tables.Count == 0) { _waitingActivityOpen = false; return; }

        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 170));

        // One row per table plus a header row, with 12 factor columns. For 3 tables: gridW = 46 +
        // 46*12 = 598 and gridH = 36*4 = 144. Because gridW is always 598 here, popW is always
        // max(598, 460) + 48 = 646.
        int rows = tables.Count, cellW = 46, cellH = 36, labelColW = 46;
        int gridW = labelColW + cellW * 12, gridH = cellH * (rows + 1);
        int popW = Math.Max(gridW, 460) + 48;

        string current = "your opponent";
        MultiplayerSession? session = MultiplayerManager.ActiveSession;
        if (session != null && session.CurrentActiveSlot < session.PlayerNames.Length &&
            !string.IsNullOrWhiteSpace(session.PlayerNames[session.CurrentActiveSlot]))
            current = session.PlayerNames[session.CurrentActiveSlot];

        string chartName = _pendingBoardSpec?.Subtitle ?? "times table";
        string bodyText = $"While {current} takes their turn, want to explore the {chartName} chart? Tap a square to reveal it!";
        // Wrap width is what remains after 48px of side insets, the 84px bolt, the 16px gap and
        // 44px kept clear for the close button; with popW 646 that is 454px.
        List<string> lines = WrapText(_font, bodyText, popW - 48 - 84 - 16 - 44);
        int lineH = _font.LineSpacing;
        int textH = lines.Count * lineH;
        // The header band is as tall as the larger of the text block and the bolt; the bolt's
        // height gets twice its bob amplitude, rounded up, so the bobbing image stays inside the
        // band.
        int contentH = Math.Max(110 + (int)MathF.Ceiling(BoltBobAmplitude) * 2, textH);
        // Offset from the popup top where the grid begins: 24px top inset, the header band, then a
        // 16px gap.
        int contentBottom = 24 + contentH + 16;
        int popH = contentBottom + gridH + 24;

        int popX = VirtualWidth / 2 - popW / 2;
        // Centers the popup around y = 360 but never starts it less than 24px from the top; e.g.
        // popH 500 gives 360 - 250 = 110.
        int popY = Math.Max(24, 360 - popH / 2);
        Rectangle popupRect = new Rectangle(popX, popY, popW, popH);
        DrawRoundedPanel(popupRect, new Color(8, 14, 34), new Color(70, 210, 170), 18, 3);

        int insetX = popupRect.X + 24, insetY = popupRect.Y + 24;
        // Centers the 110px bolt vertically in the header band; the bob amplitude margin is split
        // evenly above and below.
        int boltY = insetY + (contentH - 110) / 2;
        DrawBolt(new Vector2(insetX, boltY), 84, 110);

        int textX = insetX + 84 + 16;
        // Centers the wrapped text block in the same band, so short text sits level with the bolt.
        int textStartY = insetY + (contentH - textH) / 2;
        for (int i = 0; i < lines.Count; i++)
            _spriteBatch.DrawString(_font, lines[i], new Vector2(textX, textStartY + i * lineH), new Color(225, 235, 255));

        // Square in the top-right corner, nudged 10px above the inset line so it reads as a corner
        // control.
        Rectangle closeRect = new Rectangle(popupRect.Right - 24 - 28, popupRect.Y + 24 - 10, 28, 28);
        _waitingActivityCloseButton = new UiButton { Bounds = closeRect, Label = "X" };
        DrawRoundedPanel(closeRect, new Color(40, 20, 20), new Color(220, 90, 90), 8, 2);
        Vector2 xMeas = _font.MeasureString("X");
        _spriteBatch.DrawString(_font, "X", new Vector2(closeRect.Center.X - xMeas.X / 2, closeRect.Center.Y - xMeas.Y / 2), Color.White);

        // Centers the grid within the popup's inner width; with the fixed sizes above the offset
        // works out to 0.
        int gridX = popupRect.X + 24 + Math.Max(0, (popW - 48 - gridW) / 2);
        int gridY = popupRect.Y + contentBottom;
        // Header row of factors 1 to 12, shifted right past the label column.
        for (int c = 0; c < 12; c++)
        {
            Rectangle topCell = new Rectangle(gridX + labelColW + c * cellW, gridY, cellW, cellH);
            DrawRoundedPanel(topCell, new Color(20, 40, 60), AccentCyan, 6, 1);
            string h = (c + 1).ToString();
            Vector2 sz = _font.MeasureString(h);
            _spriteBatch.DrawString(_font, h, new Vector2(topCell.Center.X - sz.X / 2, topCell.Center.Y - sz.Y / 2), AccentCyan);
        }
        // Row r shows tables[r]; reveals are keyed by row and column index, not by table number,
        // so a reveal stays at its grid position even if the table list changes.
        for (int r = 0; r < rows; r++)
        {
            int n = tables[r];
            Rectangle labelCell = new Rectangle(gridX, gridY + cellH + r * cellH, labelColW, cellH);
            DrawRoundedPanel(labelCell, new Color(20, 40, 60), AccentCyan, 6, 1);
            string label = n.ToString();
            Vector2 lm = _font.MeasureString(label);
            _spriteBatch.DrawString(_font, label, new Vector2(labelCell.Center.X - lm.X / 2, labelCell.Center.Y - lm.Y / 2), AccentCyan);

            for (int c = 0; c < 12; c++)
            {
                int factor = c + 1;
                Rectangle cell = new Rectangle(gridX + labelColW + c * cellW, gridY + cellH + r * cellH, cellW, cellH);
                // Unrevealed cells show "?" in a dim style; revealed cells show the product, e.g.
                // table 7 in column index 2 shows 7 * 3 = 21.
                bool revealed = _waitingActivityRevealed.Contains((r, c));
                // The tile is drawn 2px smaller on each side for visible gaps, while the tap
                // bounds below use the full cell so taps between tiles still land.
                Rectangle inner = cell; inner.Inflate(-2, -2);
                Color fill = revealed ? new Color(30, 80, 70) : new Color(16, 24, 46);
                Color border = revealed ? new Color(90, 230, 190) : new Color(50, 70, 110);
                DrawRoundedPanel(inner, fill, border, 6, 2);
                string text = revealed ? (n * factor).ToString() : "?";
                Vector2 sz = _font.MeasureString(text);
                _spriteBatch.DrawString(_font, text, new Vector2(cell.Center.X - sz.X / 2, cell.Center.Y - sz.Y / 2),
                    revealed ? Color.White : new Color(120, 135, 170));
                // Each cell's button carries its row and column so the tap handler can record the
                // reveal without recomputing the layout.
                _waitingActivityCellButtons.Add((new UiButton { Bounds = cell, Label = text }, r, c));
            }
        }
    }

    /// <summary>
    /// Tests the close button first, then the cells; a tap outside both does nothing and leaves the
    /// overlay open.
    /// </summary>
    private void HandleWaitingActivityTap(Point virtualPoint)
    {
        // The null-conditional test lets this run before the overlay has ever been drawn, when no
        // close button exists yet.
        if (_waitingActivityCloseButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _waitingActivityOpen = false;
            return;
        }
        foreach (var (btn, r, c) in _waitingActivityCellButtons)
        {
            if (!btn.Contains(virtualPoint)) continue;
            // Only a newly added pair plays the tap sound; tapping an already revealed cell
            // changes nothing and stays silent.
            if (_waitingActivityRevealed.Add((r, c))) AudioManager.PlaySfx(Sfx.KeypadTap);
            // Cells don't overlap, so the first hit ends the search.
            return;
        }
    }

    // ===============================================================================
    // INFO POPUP (credits / xp explainers)
    // ===============================================================================
    private void DrawInfoPopup()
    {
        // Dims everything behind the popup; text and buttons below are laid out against the fixed
        // 520x220 panel starting at y 250.
        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 160));

        int popupW = 520, popupH = 220;
        int popupX = VirtualWidth / 2 - popupW / 2;
        int popupY = 250;
        Rectangle popupRect = new Rectangle(popupX, popupY, popupW, popupH);
        NineSlice.Draw(_spriteBatch, _panelLandscape, popupRect, PanelLandscapeCornerInset, Color.White);

        // Reset on every draw so the finance button from the XP variant can't be tapped while the
        // credits variant is showing.
        _infoPopupFinanceButton = null;
        if (_infoPopup == InfoPopupKind.Credits)
        {
            // The measurement is scaled by the same 0.7 factor used for drawing, so the centering
            // matches the rendered width.
            Vector2 titleMeas = _displayFont.MeasureString("LAS DOLLARS") * 0.7f;
            DrawShadowedString(_displayFont, "LAS DOLLARS", new Vector2(VirtualWidth / 2f - titleMeas.X / 2, popupY + 16), new Color(255, 220, 90), 0.7f);
            string[] lines = {
                "Earn LAS dollars by answering questions",
                "correctly in Space.",
                "Spend them in the Space Dock to buy",
                "new ships and engines.",
            };
            // Body lines start 62px below the top and step 24px, centered one by one.
            float ly = popupY + 62;
            foreach (string line in lines)
            {
                Vector2 sz = _font.MeasureString(line) * 0.85f;
                DrawShadowedString(_font, line, new Vector2(VirtualWidth / 2f - sz.X / 2, ly), new Color(200, 215, 245), 0.85f);
                ly += 24;
            }
        }
        else
        {
            Vector2 titleMeas = _displayFont.MeasureString("EXPERIENCE POINTS (XP)") * 0.6f;
            DrawShadowedString(_displayFont, "EXPERIENCE POINTS (XP)", new Vector2(VirtualWidth / 2f - titleMeas.X / 2, popupY + 16), new Color(120, 200, 255), 0.6f);
            string[] lines = {
                "Earn XP by answering questions correctly",
                "in Space.",
                "Use your XP in the LAS Finance Game",
                "to invest and grow your wealth.",
            };
            // The XP variant starts its lines at 58px, slightly higher than the credits variant's
            // 62px.
            float ly = popupY + 58;
            foreach (string line in lines)
            {
                Vector2 sz = _font.MeasureString(line) * 0.85f;
                DrawShadowedString(_font, line, new Vector2(VirtualWidth / 2f - sz.X / 2, ly), new Color(200, 215, 245), 0.85f);
                ly += 24;
            }

            // Sits 52px above the bottom edge and is 36px tall, ending 16px above the edge.
            _infoPopupFinanceButton = new UiButton
            {
                Bounds = new Rectangle(VirtualWidth / 2 - 190, popupY + popupH - 52, 380, 36),
                Label = "LAS Finance Game - Coming Soon"
            };
            DrawButton(_infoPopupFinanceButton);
        }

        Vector2 dismissMeas = _font.MeasureString("Tap anywhere to dismiss") * 0.75f;
        // The hint at 28px above the bottom would overlap the finance button, so it is drawn only
        // for the credits variant.
        if (_infoPopup == InfoPopupKind.Credits)
            DrawShadowedString(_font, "Tap anywhere to dismiss", new Vector2(VirtualWidth / 2f - dismissMeas.X / 2, popupY + popupH - 28), new Color(110, 125, 160), 0.75f);
    }

    // ===============================================================================
    // DOWNLOAD AN APP POPUP
    // ===============================================================================
    private void DrawDownloadAppPopup()
    {
        // Fixed 420x360 panel starting at y 180, centered horizontally.
        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 160));
        int popupW = 420, popupH = 360;
        int popupX = VirtualWidth / 2 - popupW / 2, popupY = 180;
        Rectangle popupRect = new Rectangle(popupX, popupY, popupW, popupH);
        NineSlice.Draw(_spriteBatch, _panelLandscape, popupRect, PanelLandscapeCornerInset, Color.White);

        Vector2 title = _displayFont.MeasureString("GET THE LAS APP") * 0.65f;
        DrawShadowedString(_displayFont, "GET THE LAS APP", new Vector2(VirtualWidth / 2f - title.X / 2, popupY + 18), new Color(120, 200, 255), 0.65f);

        Vector2 sub = _font.MeasureString("Where would you like to download it from?") * 0.8f;
        DrawShadowedString(_font, "Where would you like to download it from?", new Vector2(VirtualWidth / 2f - sub.X / 2, popupY + 56), new Color(200, 215, 245), 0.8f);

        // Four 300x46 buttons stacked 60px apart, leaving 14px gaps; the last ends at popupY +
        // 322, above the cancel hint at popupY + 334.
        int bw = 300, bh = 46, bx = VirtualWidth / 2 - bw / 2, by = popupY + 96;
        _downloadAppleButton = new UiButton { Bounds = new Rectangle(bx, by, bw, bh), Label = "Apple (iOS)" };
        DrawButton(_downloadAppleButton);
        _downloadAndroidButton = new UiButton { Bounds = new Rectangle(bx, by + 60, bw, bh), Label = "Android" };
        DrawButton(_downloadAndroidButton);
        _downloadWindowsButton = new UiButton { Bounds = new Rectangle(bx, by + 120, bw, bh), Label = "Windows" };
        DrawButton(_downloadWindowsButton);
        _downloadFinanceButton = new UiButton { Bounds = new Rectangle(bx, by + 180, bw, bh), Label = "LAS Finance Game" };
        DrawButton(_downloadFinanceButton);

        Vector2 dismissMeas = _font.MeasureString("Tap outside to cancel") * 0.7f;
        DrawShadowedString(_font, "Tap outside to cancel", new Vector2(VirtualWidth / 2f - dismissMeas.X / 2, popupY + popupH - 26), new Color(110, 125, 160), 0.7f);
    }

    // ===============================================================================
    // LOCKED BOARD POPUP
    // ===============================================================================
    private void DrawLockedBoardPopup()
    {
        // Fixed 540x170 panel starting at y 275; content depends on whether the lock comes from
        // the subscription or from progress.
        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 160));

        int popupW = 540, popupH = 170;
        int popupX = VirtualWidth / 2 - popupW / 2;
        int popupY = 275;
        Rectangle popupRect = new Rectangle(popupX, popupY, popupW, popupH);
        NineSlice.Draw(_spriteBatch, _panelLandscape, popupRect, PanelLandscapeCornerInset, Color.White);

        string title = _lockedBoardNeedsSubscription ? "SUBSCRIPTION REQUIRED" : "SYSTEM LOCKED";
        Vector2 titleMeas = _displayFont.MeasureString(title) * 0.7f;
        DrawShadowedString(_displayFont, title, new Vector2(VirtualWidth / 2f - titleMeas.X / 2, popupY + 16), new Color(180, 150, 255), 0.7f);

        string[] lines = _lockedBoardNeedsSubscription
            ? new[] { "Board 1 is free - subscribe to unlock", "the rest of the galaxy." }
            : new[] { "Get a perfect score in the previous system", "to unlock this one." };
        // Line height comes from one measured glyph at the drawing scale of 0.9, plus 4px spacing
        // between lines.
        float lineH = _font.MeasureString("A").Y * 0.9f;
        float ly = popupY + 68;
        foreach (string line in lines)
        {
            Vector2 sz = _font.MeasureString(line) * 0.9f;
            DrawShadowedString(_font, line, new Vector2(VirtualWidth / 2f - sz.X / 2, ly), new Color(190, 200, 235), 0.9f);
            ly += lineH + 4;
        }

        // The subscription variant gets a Subscribe button at the bottom; the progress variant
        // shows a dismiss hint in its place.
        if (_lockedBoardNeedsSubscription)
        {
            _lockedBoardSubscribeButton = new UiButton
            {
                Bounds = new Rectangle(VirtualWidth / 2 - 90, popupY + popupH - 46, 180, 32),
                Label = "Subscribe"
            };
            DrawButton(_lockedBoardSubscribeButton);
        }
        else
        {
            Vector2 hintMeas = _font.MeasureString("Tap anywhere to dismiss") * 0.75f;
            DrawShadowedString(_font, "Tap anywhere to dismiss", new Vector2(VirtualWidth / 2f - hintMeas.X / 2, popupY + 136), new Color(120, 135, 170), 0.75f);
        }
    }

    // ===============================================================================
    // SHIP SELECT SCREEN
    // ===============================================================================
    private void DrawShipSelectMenu()
    {
        // Full-scale title centered near the top, with the hint line below it.
        string title = "CHOOSE YOUR SHIP";
        Vector2 titleMeas = _displayFont.MeasureString(title);
        DrawShadowedString(_displayFont, title, new Vector2(VirtualWidth / 2f - titleMeas.X / 2, 36), AccentCyan, 1.0f);

        float hintW = MeasureLabelWidth(_font, "Tap A Ship To Select It", 2f);
        DrawLabel(_font, "Tap A Ship To Select It", new Vector2(VirtualWidth / 2f - hintW / 2, 84), new Color(180, 195, 235), 2f);

        _shipSelectBackButton = new UiButton { Bounds = new Rectangle(30, 26, 130, 42), Label = "Back" };
        DrawButton(_shipSelectBackButton);
        // Empty label because the button face is filled by the centered settings icon drawn next.
        _settingsButton = new UiButton { Bounds = new Rectangle(VirtualWidth - 68, 22, 48, 48), Label = "" };
        DrawButton(_settingsButton);
        DrawIconCentered(_settingsIcon, _settingsButton.Bounds, 28);

        // Rebuilt every frame alongside the panels, so the tap targets always follow the catalog
        // order and the current layout.
        _shipSelectButtons.Clear();
        const int panelW = 190, panelH = 150, gap = 20;
        const int perRow = 5;
        int totalRowW = perRow * panelW + (perRow - 1) * gap; // 1030
        int gridX = VirtualWidth / 2 - totalRowW / 2;
        // Ships fill rows of 5; row pitch is 170 (150 panel + 20 gap). E.g. ship 7 lands in column
        // 2, row 1: x = gridX + 420, y = 310.
        for (int i = 0; i < ShipCatalog.Ships.Count; i++)
        {
            var spec = ShipCatalog.Ships[i];
            int col = i % perRow;
            int row = i / perRow;
            Rectangle panel = new Rectangle(gridX + col * (panelW + gap), 140 + row * 170, panelW, panelH);
            bool isSelected = i == _selectedShipIndex;
            bool unlocked = ProgressManager.IsShipUnlocked(spec.Id);
            // Selection outranks lock state for the border color; locked, unselected ships get a
            // gray border.
            Color border = isSelected ? new Color(200, 240, 255) :
                unlocked ? Color.White : new Color(80, 85, 100);
            NineSlice.Draw(_spriteBatch, _panelLandscape, panel, PanelLandscapeCornerInset, border);

            // _shipTextures is indexed in step with ShipCatalog.Ships, so each index must have a
            // texture.
            Texture2D shipTex = _shipTextures[i];
            float target = 80f;
            // Scales the longer side to 80px while keeping the aspect ratio; e.g. a 160x100
            // texture draws at 0.5, as 80x50.
            float shipScale = target / Math.Max(shipTex.Width, shipTex.Height);
            Vector2 shipOrigin = new Vector2(shipTex.Width / 2f, shipTex.Height / 2f);
            // Drawn around its center, 56px below the panel top, because the origin is the texture
            // center.
            var shipPos = new Vector2(panel.Center.X, panel.Y + 56);
            // Lock-color the ship image if not unlocked
            Color tint = unlocked ? Color.White : new Color(60, 65, 80);
            _spriteBatch.Draw(shipTex, shipPos, null, tint, 0f, shipOrigin, shipScale, SpriteEffects.None, 0f);

            Color nameCol = isSelected ? AccentCyan :
                unlocked ? Color.White : new Color(90, 95, 115);
            float nameW = _font.MeasureString(spec.Name).X * 0.85f;
            DrawShadowedString(_font, spec.Name,
                new Vector2(panel.Center.X - nameW / 2, panel.Bottom - 44), nameCol, 0.85f);

            // The bottom strip shows "SELECTED" for the chosen ship, a price tag for locked ships,
            // and nothing for unlocked ships that aren't selected.
            if (isSelected)
            {
                float sW = MeasureLabelWidth(_font, "SELECTED", 1f);
                DrawLabel(_font, "SELECTED", new Vector2(panel.Center.X - sW / 2, panel.Bottom - 22), new Color(140, 255, 190), 1f);
            }
            else if (!unlocked)
            {
                string priceStr = $"{spec.Price}";
                Rectangle priceRect = new Rectangle(panel.Center.X - 34, panel.Bottom - 24, 68, 20);
                DrawRoundedPanel(priceRect, new Color(20, 18, 40), new Color(255, 200, 60), 4, 1);
                _spriteBatch.Draw(_lasCoinIcon, new Rectangle(priceRect.X + 4, priceRect.Y + 2, 16, 16), Color.White);
                DrawShadowedString(_font, priceStr, new Vector2(priceRect.X + 24, priceRect.Y + 3),
                    new Color(255, 220, 100), 0.85f);
                // Insufficient-credits flash — "Need N more" floats above
                // the panel when the player taps this ship without enough
                // LAS dollars. Fades over its last 0.3 s.
                if (_shipBuyFlashTimers.TryGetValue(i, out var flashT) && flashT > 0f)
                {
                    // The shortfall is computed from the current credit count on each draw, so it
                    // updates if credits change while the flash shows.
                    int shortfall = spec.Price - ProgressManager.LasCredits;
                    string msg = $"Need {shortfall} more";
                    float mW = _font.MeasureString(msg).X * 0.75f;
                    // Alpha stays at 1 until the timer drops below 0.3; e.g. 0.15 left gives 0.5.
                    float alpha = Math.Min(1f, flashT / 0.3f);
                    DrawShadowedString(_font, msg,
                        new Vector2(panel.Center.X - mW / 2, panel.Y + 4),
                        new Color(255, 100, 80) * alpha, 0.75f);
                }
            }

            // The whole panel is the tap target and carries the catalog index.
            _shipSelectButtons.Add((new UiButton { Bounds = panel, Label = "" }, i));
        }

        // Settings overlay drawn on top when open
        if (_settingsOpen)
            DrawSettingsOverlay();
    }

    private void DrawSettingsOverlay()
    {
        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 180));
        // Dev tools appear only when the signed-in email matches one fixed address, compared
        // ignoring case; that account gets a 600px panel instead of 480 to fit the extra rows.
        bool isDevAccount = string.Equals(SupabaseAuth.UserEmail, "qa.account@example.com", StringComparison.OrdinalIgnoreCase);
        int popupH = isDevAccount ? 600 : 480;
        int popupW = 420;
        int popupX = VirtualWidth / 2 - popupW / 2;
        // Centers the popup vertically around y = 360 for either height.
        int popupY = 360 - popupH / 2;
        Rectangle popupRect = new Rectangle(popupX, popupY, popupW, popupH);
        DrawRoundedPanel(popupRect, new Color(10, 18, 38), new Color(80, 160, 240), 10, 2);

        Vector2 headerMeas = _font.MeasureString("SETTINGS");
        _spriteBatch.DrawString(_font, "SETTINGS",
            new Vector2(popupX + popupW / 2f - headerMeas.X / 2, popupY + 16), AccentCyan);

        int rowY = popupY + 58;
        // MUSIC row
        DrawLabel(_font, "MUSIC", new Vector2(popupX + 24, rowY + 7), new Color(180, 200, 240), 2f);
        _musicVolDownButton = new UiButton { Bounds = new Rectangle(popupX + 160, rowY, 36, 30), Label = "<" };
        DrawButton(_musicVolDownButton);
        // The cast truncates toward zero, e.g. a volume of 0.555 shows as 55.
        int musicPct = (int)(AudioManager.MusicVolume * 100f);
        // Padding the number to 3 characters keeps the percent text the same width from 0% to
        // 100%, so it stays between the arrow buttons.
        string musicTxt = $"{musicPct,3}%";
        _spriteBatch.DrawString(_font, musicTxt, new Vector2(popupX + 206, rowY + 7), Color.White);
        _musicVolUpButton = new UiButton { Bounds = new Rectangle(popupX + 270, rowY, 36, 30), Label = ">" };
        DrawButton(_musicVolUpButton);

        int rowY2 = rowY + 52;
        DrawLabel(_font, "SFX  ", new Vector2(popupX + 24, rowY2 + 7), new Color(180, 200, 240), 2f);
        _sfxVolDownButton = new UiButton { Bounds = new Rectangle(popupX + 160, rowY2, 36, 30), Label = "<" };
        DrawButton(_sfxVolDownButton);
        int sfxPct = (int)(AudioManager.SfxVolume * 100f);
        string sfxTxt = $"{sfxPct,3}%";
        _spriteBatch.DrawString(_font, sfxTxt, new Vector2(popupX + 206, rowY2 + 7), Color.White);
        _sfxVolUpButton = new UiButton { Bounds = new Rectangle(popupX + 270, rowY2, 36, 30), Label = ">" };
        DrawButton(_sfxVolUpButton);

        // The account section starts 60px below the SFX row; the signed-in line is drawn only when
        // an email is known.
        int authSectionY = rowY2 + 52 + 8;
        if (SupabaseAuth.IsAuthenticated && SupabaseAuth.UserEmail != null)
        {
            string authLabel = "Signed in: " + SupabaseAuth.UserEmail;
            DrawLabel(_font, authLabel, new Vector2(popupX + 24, authSectionY), new Color(140, 180, 220), 1.1f);
        }

        // 210 is half of popupW, so btnX is the popup's horizontal center.
        int btnX = popupX + 210;
        string nameText = "Name: " + ProgressManager.PlayerName;
        _changeNameButton = CenteredButton(nameText, btnX, authSectionY + 30, 32);
        DrawButton(_changeNameButton);

        // Optional buttons are nulled each draw so any not drawn this frame, such as when signed
        // out or on a non-dev account, can't be hit.
        _settingsManageSubButton = null;
        _settingsFamilyCodesButton = null;
        _settingsLogOutButton = null;
        _settingsUnlockAllButton = null;
        _settingsReplayTutorialButton = null;
        if (SupabaseAuth.IsAuthenticated)
        {
            // Signed-in actions are stacked 42px apart below the name button.
            _settingsManageSubButton = CenteredButton("Manage Subscription", btnX, authSectionY + 74, 32);
            DrawButton(_settingsManageSubButton);
            _settingsFamilyCodesButton = CenteredButton("Family Codes", btnX, authSectionY + 116, 32);
            DrawButton(_settingsFamilyCodesButton);
            _settingsLogOutButton = CenteredButton("Log Out", btnX, authSectionY + 158, 32);
            DrawButton(_settingsLogOutButton);
            _settingsReplayTutorialButton = CenteredButton("Replay Tutorial", btnX, authSectionY + 200, 32);
            DrawButton(_settingsReplayTutorialButton);

            _settingsAddCreditsButton = null;
            _settingsAddXpButton = null;
            if (isDevAccount)
            {
                // Toggle label tracks the current override state so the
                // button text reads as the action that WILL happen on tap.
                string toggleLabel = ProgressManager.AllUnlockedOverride ? "Lock All" : "Unlock All";
                _settingsUnlockAllButton = CenteredButton(toggleLabel, btnX, authSectionY + 244, 32);
                DrawButton(_settingsUnlockAllButton);

                // Dev cheat: add credits or xp by typing an amount and tapping Add
                int cheatRowY = authSectionY + 288;
                // Both cheat rows pair a text field with an Add button; the active field index, 1
                // for credits or 2 for XP, picks which field draws highlighted.
                DrawLabel(_font, "Credits:", new Vector2(popupX + 24, cheatRowY + 10), new Color(140, 180, 120), 2f);
                Rectangle creditsFieldRect = new Rectangle(popupX + 130, cheatRowY, 110, 38);
                DrawAuthField(creditsFieldRect, "", _cheatCreditsInput, false, _cheatActiveField == 1);
                _settingsAddCreditsButton = new UiButton
                {
                    Bounds = new Rectangle(popupX + 250, cheatRowY + 3, 60, 32),
                    Label = "Add"
                };
                DrawButton(_settingsAddCreditsButton);

                // The XP row sits 48px below the credits row.
                int xpRowY = cheatRowY + 48;
                DrawLabel(_font, "XP:", new Vector2(popupX + 24, xpRowY + 10), new Color(140, 180, 120), 2f);
                Rectangle xpFieldRect = new Rectangle(popupX + 130, xpRowY, 110, 38);
                DrawAuthField(xpFieldRect, "", _cheatXpInput, false, _cheatActiveField == 2);
                _settingsAddXpButton = new UiButton
                {
                    Bounds = new Rectangle(popupX + 250, xpRowY + 3, 60, 32),
                    Label = "Add"
                };
                DrawButton(_settingsAddXpButton);
            }
        }

        // Anchored 48px above the bottom edge, so it tracks whichever popup height was chosen.
        _settingsCloseButton = CenteredButton("Close", btnX, popupY + popupH - 48, 36);
        DrawButton(_settingsCloseButton);

        // FAMILY CODES info popup draws ON TOP of the settings card when open.
        if (_showFamilyCodesPopup)
            DrawFamilyCodesPopup();
    }

    // Shared helper — the cockpit frame is drawn stretched to the full
    // virtual canvas.
    private void DrawCockpitFrame()
    {
        // The frame texture is stretched to the canvas size whatever its own aspect ratio.
        _spriteBatch.Draw(_cockpitFrame, new Rectangle(0, 0, VirtualWidth, VirtualHeight), Color.White);
    }

    // Helper: content slot rect inside the cockpit frame area.
    // Fractions (0..1) refer to the virtual canvas.
    private Rectangle FrameSlot(float xFrac, float yFrac, float wFrac, float hFrac)
    {
        // Each product is truncated to an integer; e.g. on a canvas 1000 wide, xFrac 0.25 gives X
        // 250 and wFrac 0.333 gives width 333.
        return new Rectangle(
            (int)(xFrac * VirtualWidth), (int)(yFrac * VirtualHeight),
            (int)(wFrac * VirtualWidth), (int)(hFrac * VirtualHeight));
    }

    // Helper: shrink a rect by px on every side, keeping at least 1px of size.
    private static Rectangle InsetRect(Rectangle r, int px)
        => new Rectangle(r.X + px, r.Y + px, Math.Max(1, r.Width - px * 2), Math.Max(1, r.Height - px * 2));
}
