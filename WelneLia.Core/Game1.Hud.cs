/*
 * Draws the screen-space heading row and the player rankings panel. DrawHeader places three slots,
 * given as FrameSlot fractions, across the top: the board title, the centred XP total, and a
 * Menu/View button pair. Below that pair it adds speed buttons, but only in a single-player game
 * that is not over. The button objects and the XP hitbox are rebuilt on every draw, so these
 * fields always hold the bounds from the latest frame. DrawRankingsPanel reuses the title slot's
 * position to hang a ranked player list under it, sized to fit the longest name.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Rendering;

namespace WelneLia.Core;

public partial class Game1
{
    private void DrawHeader()
    {
        var titleSlot = FrameSlot(0.0377f, 0.0064f, 0.2934f, 0.0871f);
        DrawShadowedString(_displayFont, _board.Title, new Vector2(titleSlot.X + 14, titleSlot.Y + 6), AccentCyan, 0.85f);
        DrawLabel(_font, _board.Subtitle, new Vector2(titleSlot.X + 14, titleSlot.Y + 38), new Color(180, 195, 235), 1.5f);

        var xpSlot = FrameSlot(0.38f, 0.0064f, 0.2400f, 0.0871f);
        var xpText = $"XP  {ProgressManager.TotalXp}";
        float xpScale = 1.50f;
        var xpSize = _displayFont.MeasureString(xpText) * xpScale;
        DrawShadowedString(_displayFont, xpText, new Vector2(
            xpSlot.X + (xpSlot.Width - xpSize.X) / 2f,
            xpSlot.Y + (xpSlot.Height - xpSize.Y) / 2f - 15f), new Color(120, 200, 255), xpScale);
        // The hitbox is the whole slot, not just the measured text.
        _xpHitbox = xpSlot;

        var buttonsSlot = FrameSlot(0.6707f, 0.0064f, 0.2904f, 0.0871f);
        // Splits the slot into two equal halves with a 10px gap; a 300px slot gives halfW 145, so
        // the view button starts at X+155, and integer division drops any odd pixel.
        int halfW = (buttonsSlot.Width - 10) / 2;
        var menuRect = new Rectangle(buttonsSlot.X, buttonsSlot.Y, halfW, buttonsSlot.Height);
        var viewRect = new Rectangle(buttonsSlot.X + halfW + 10, buttonsSlot.Y, halfW, buttonsSlot.Height);
        _menuButton = new UiButton { Bounds = InsetRect(menuRect, 16), Label = "Menu" };
        DrawButton(_menuButton);
        string toggleLabel = _viewMode == ViewMode.Cinematic ? "View: System" : "View: Ship";
        _viewToggleButton = new UiButton { Bounds = InsetRect(viewRect, 16), Label = toggleLabel };
        DrawButton(_viewToggleButton);

        // Cleared first so that in multiplayer or after game over these fields are null instead of
        // keeping buttons from an earlier frame.
        _speedPauseButton = _speedNormalButton = _speedFastButton = null;
        if (!_isMultiplayer && _turns.State != TurnState.GameOver)
        {
            // Three 84px buttons plus two 6px gaps come to 264px, right-aligned 8px under the
            // button slot.
            int controlW = 84 * 3 + 12;
            int controlX = buttonsSlot.Right - controlW;
            int controlY = buttonsSlot.Bottom + 8;

            _speedPauseButton = new UiButton
            {
                Bounds = new Rectangle(controlX, controlY, 84, 34),
                Label = _gameSpeed == 0 ? "> Paused" : "Pause",
            };
            _speedNormalButton = new UiButton
            {
                Bounds = new Rectangle(controlX + 84 + 6, controlY, 84, 34),
                Label = _gameSpeed == 1 ? "[1x]" : "1x",
            };
            _speedFastButton = new UiButton
            {
                Bounds = new Rectangle(controlX + (84 + 6) * 2, controlY, 84, 34),
                Label = _gameSpeed == 3 ? "[3x]" : "3x",
            };

            DrawButton(_speedPauseButton);
            DrawButton(_speedNormalButton);
            DrawButton(_speedFastButton);
        }
    }

    /// <summary>
    /// Ranks 1 to 4 get fixed accents; every other value, including 0 or negatives, shares the last
    /// colour.
    /// </summary>
    private static Color RankAccentColor(int rank1Based) => rank1Based switch
    {
        1 => new Color(255, 215, 0),
        2 => new Color(192, 197, 204),
        3 => new Color(205, 127, 50),
        4 => new Color(90, 130, 190),
        _ => new Color(120, 100, 150),
    };

    private void DrawRankingsPanel()
    {
        // With no players there is nothing to rank, and the row-height division below never sees a
        // zero count.
        if (_turns.Players.Count == 0)
        {
            return;
        }
        var ranked = GetRankedPlayers();
        var titleSlot = FrameSlot(0.0377f, 0.0064f, 0.2934f, 0.0871f);

        // Shrink the rows (and, below 24px rows, the text) so the panel never exceeds 220px.
        int rowHeight = 30;
        float textScale = 0.75f;
        // 8px padding above and below, and 2px between rows, so the last gap is subtracted.
        int panelH = 8 + ranked.Count * (rowHeight + 2) - 2 + 8;
        if (panelH > 220)
        {
            // Seven players give 238px, so the row height becomes max(18, 204/7 - 2) = 27 and the
            // text stays at 0.75. Ten players give 204/10 - 2 = 18, which drops the text to 0.5.
            rowHeight = Math.Max(18, (220 - 16) / ranked.Count - 2);
            if (rowHeight < 24)
            {
                textScale = 0.5f;
            }
            panelH = 220;
        }
        float avatarRadius = rowHeight * 0.4f;
        const float textColumnGap = 10f;
        const float textColumnTrailingPad = 4f;
        // The name column starts after the 46px rank-label area, the avatar diameter and the gap.
        float nameColumnPad = 46f + avatarRadius * 2f + textColumnGap;
        float maxNameWidth = 0f;
        foreach (var rankPlayer in ranked)
        {
            maxNameWidth = Math.Max(maxNameWidth, _font.MeasureString(rankPlayer.Name).X * textScale);
        }
        // The panel width fits the widest scaled name but stays between 180 and 375px.
        float textColumnW = Math.Clamp(nameColumnPad + maxNameWidth + 14f + textColumnTrailingPad, 180f, 375f);
        var rect = new Rectangle(titleSlot.X + 24, titleSlot.Bottom + 10, (int)textColumnW, panelH);
        NineSlice.Draw(_spriteBatch, _panelLandscape, rect, PanelLandscapeCornerInset,
            new Color(15, 18, 32, 220));

        int rowTop = rect.Y + 8;
        for (int i = 0; i < ranked.Count; i++)
        {
            var rankPlayer = ranked[i];
            // Reference equality highlights only the object that is the active player, even when
            // two players share a name.
            bool isCurrent = ReferenceEquals(rankPlayer, _turns.ActivePlayer);
            var rowRect = new Rectangle(rect.X + 4, rowTop, rect.Width - 8, rowHeight);
            if (isCurrent)
            {
                FillRect(rowRect, AccentCyan * 0.22f);
            }
            FillRect(new Rectangle(rowRect.X, rowRect.Y, 4, rowRect.Height),
                RankAccentColor(i + 1));

            // Rank label, then the player's avatar, then the name.
            string rankLabel = OrdinalLabel(i + 1);
            var rankPos = new Vector2(rowRect.X + 12, rowRect.Y + rowRect.Height / 2f - 8f);
            DrawShadowedString(_font, rankLabel, rankPos, isCurrent ? AccentCyan : new Color(160, 180, 220), textScale);

            float avatarCx = rowRect.X + 42 + avatarRadius;
            var avatarCentre = new Vector2(avatarCx, rowRect.Center.Y);
            DrawAvatar(avatarCentre, avatarRadius, rankPlayer);

            float textColumnStartX = avatarCx + avatarRadius + textColumnGap;
            var textPos = new Vector2(textColumnStartX, rowRect.Y + rowRect.Height / 2f - 8f);
            // The name gets whatever row width remains after the avatar, less a 6px right margin,
            // and is truncated to fit.
            float nameMaxWidth = rowRect.Right - textPos.X - 6f;
            string nameText = TruncateToWidth(_font, rankPlayer.Name, nameMaxWidth, textScale);
            if (isCurrent)
            {
                DrawShadowedString(_font, nameText, textPos, AccentCyan, textScale);
            }
            else
            {
                _spriteBatch.DrawString(_font, nameText, textPos, new Color(210, 215, 235),
                    0f, Vector2.Zero, textScale, SpriteEffects.None, 0f);
            }
            // Advances by the same row-plus-2px step that the panel height formula assumed.
            rowTop += rowHeight + 2;
        }
    }
}
