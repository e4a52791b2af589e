/*
 * Handles taps on the friend-invite picker and the incoming-invite popup, and draws the
 * matchmaking, opponent-count, board-select and tutorial screens. Each draw method rebuilds its
 * UiButton fields and button lists every frame, so their bounds always match what is on screen.
 * The tap handlers check buttons with null-conditional calls, so a button not yet built simply
 * misses. Network calls run on Task.Run, and the background task itself writes _stage and
 * _multiplayerStatusText; the next frame picks up the change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WelneLia.Core.Audio;
using WelneLia.Core.Auth;
using WelneLia.Core.Board;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;
using WelneLia.Core.Tutorial;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core;

public partial class Game1 : Game
{
    // ---------------------------------------------------------------
    // Friends invite picker — toggle accepted friends, set the player
    // cap, then create a session and send each chosen friend an invite.
    // ---------------------------------------------------------------
    private bool HandleFriendsInvitePickerTap(Point pt)
    {
        // A null button means it was never built, and the `?? false` turns that into a miss
        // instead of an exception.
        if (_invitePickerBack?.Contains(pt) ?? false)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.MultiplayerMenu;
            return true;
        }

        if (_inviteMaxDecBtn?.Contains(pt) ?? false)
        {
            // The player cap stays within 2 to 4 whichever button is pressed; friends already
            // picked are left selected when the cap drops.
            if (_inviteMaxPlayers > 2)
                _inviteMaxPlayers--;
            return true;
        }

        if (_inviteMaxIncBtn?.Contains(pt) ?? false)
        {
            if (_inviteMaxPlayers < 4)
                _inviteMaxPlayers++;
            return true;
        }

        // Each accepted friend is paired with its index in the full list, which can also hold
        // entries of other statuses, so a toggle writes back to the right slot.
        var accepted = _invitePickerList
            .Select((entry, index) => (entry, index))
            .Where(x => x.entry.Friend.Status == "accepted")
            .ToList();

        // Rows are 520 px wide and centred, with a 64 px pitch and 56 px height, so the third row
        // (row 2) covers y 328 to 384.
        int rowX = VirtualWidth / 2 - 260;
        int rowY = 200;
        for (int row = 0; row < accepted.Count; row++)
        {
            var rowRect = new Rectangle(rowX, rowY + row * 64, 520, 56);
            if (rowRect.Contains(pt))
            {
                var (entry, index) = accepted[row];
                // Selections are counted over the whole list, not just the accepted rows.
                int selectedCount = _invitePickerList.Count(t => t.Selected);
                // The host takes one seat, so at most max-1 friends can be picked.
                if (entry.Selected || selectedCount < _inviteMaxPlayers - 1)
                    _invitePickerList[index] = (entry.Friend, !entry.Selected);
                return true;
            }
        }

        if (_invitePickerConfirm?.Contains(pt) ?? false)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            var toInvite = _invitePickerList
                .Where(t => t.Selected)
                .Select(t => t.Friend)
                .ToList();
            // Confirming with no one picked, or with no board chosen, uses up the tap and leaves
            // the screen as it is.
            if (toInvite.Count == 0)
                return true;
            if (_pendingBoardSpec == null)
                return true;

            _multiplayerStatusText = "Creating game...";
            // The session is created off the game thread. The status text shows progress until the
            // task clears it or replaces it with an error.
            Task.Run(async () =>
            {
                var (ok, _, error) = await MultiplayerManager.CreateSessionAsync(
                    _pendingBoardSpec.Id, _inviteMaxPlayers, "friend_invite");
                // On failure the stage stays on the picker and the error (or a default message) is
                // shown.
                if (!ok)
                {
                    _multiplayerStatusText = error ?? "Failed to create game";
                    return;
                }

                // If no active session exists after a successful create, the task returns without
                // changing the stage or the status text.
                var session = MultiplayerManager.ActiveSession;
                if (session == null)
                    return;

                string myName = ProgressManager.PlayerName;
                // Invites go out one after another, each awaited, using the session's id and the
                // same board and player cap. Their results are not checked, and the lobby opens
                // only after the last send.
                foreach (var friend in toInvite)
                {
                    await FriendsManager.SendInviteAsync(session.SessionId, friend.FriendId,
                        myName, _pendingBoardSpec.Id, _inviteMaxPlayers);
                }

                _multiplayerStatusText = "";
                _stage = GameStage.MultiplayerLobby;
            });
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handles the Accept and Decline buttons, which act only while an invite is pending.
    /// </summary>
    private void HandleInvitePopupTap(Point pt)
    {
        if ((_inviteAcceptButton?.Contains(pt) ?? false) && _pendingInvite != null)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // The invite is copied to a local before the field is cleared, so the background task
            // still has it. The popup is hidden at once, so a second tap cannot respond twice.
            var invite = _pendingInvite;
            _invitePopupVisible = false;
            _pendingInvite = null;
            Task.Run(async () =>
            {
                // The invite is marked accepted before the join is tried. A failed join leaves the
                // stage unchanged and shows the error.
                await FriendsManager.RespondToInviteAsync(invite.InviteId, "accepted");
                var (ok, error) = await MultiplayerManager.JoinByInviteAsync(invite.SessionId);
                if (ok)
                    _stage = GameStage.MultiplayerLobby;
                else
                    _multiplayerStatusText = error ?? "Failed to join";
            });
            return;
        }

        if ((_inviteDeclineButton?.Contains(pt) ?? false) && _pendingInvite != null)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            var invite = _pendingInvite;
            _invitePopupVisible = false;
            _pendingInvite = null;
            // The decline is fire-and-forget; nothing waits on it or checks its result.
            Task.Run(() => FriendsManager.RespondToInviteAsync(invite.InviteId, "declined"));
        }
    }

    private void DrawMultiplayerSearchingScreen()
    {
        // The Cancel button is rebuilt each frame at a fixed top-left spot.
        _mpSearchCancelButton = new UiButton
        {
            Bounds = new Rectangle(30, 26, 130, 42),
            Label = "Cancel"
        };
        DrawButton(_mpSearchCancelButton);

        // Text widths are multiplied by the same scale used to draw them, so the centring matches
        // what is drawn.
        float titleWidth = _displayFont.MeasureString("Finding Match").X * 0.85f;
        DrawShadowedString(_displayFont, "Finding Match",
            new Vector2(VirtualWidth / 2f - titleWidth / 2f, 36f), AccentCyan, 0.85f);

        string message = "Searching for an opponent...";
        float messageWidth = _font.MeasureString(message).X;
        _spriteBatch.DrawString(_font, message,
            new Vector2(VirtualWidth / 2f - messageWidth / 2f, 200f), new Color(180, 195, 235));

        // Animated dots: one to three, cycling every three seconds
        int dotCount = (int)(_elapsedSeconds % 3f) + 1;
        // Example: at _elapsedSeconds 4.2, 4.2 % 3 gives 1.2, which truncates to 1, so 2 dots are
        // drawn.
        string dots = new string('.', dotCount);
        float dotsWidth = _font.MeasureString(dots).X;
        _spriteBatch.DrawString(_font, dots,
            new Vector2(VirtualWidth / 2f - dotsWidth / 2f, 240f), AccentCyan);

        if (!string.IsNullOrEmpty(_multiplayerStatusText))
        {
            // The status line is drawn at 0.85 scale, so its measured width is scaled to match
            // before centring.
            float statusWidth = _font.MeasureString(_multiplayerStatusText).X * 0.85f;
            _spriteBatch.DrawString(_font, _multiplayerStatusText,
                new Vector2(VirtualWidth / 2f - statusWidth / 2f, 290f),
                new Color(220, 120, 90), 0f, Vector2.Zero, 0.85f, SpriteEffects.None, 0f);
        }
    }

    private void DrawOpponentSelectMenu()
    {
        // The Back button sits where Cancel sits on the searching screen.
        _opponentSelectBackButton = new UiButton
        {
            Bounds = new Rectangle(30, 26, 130, 42),
            Label = "Back"
        };
        DrawButton(_opponentSelectBackButton);

        float titleWidth = _displayFont.MeasureString("How Many Opponents?").X * 0.75f;
        DrawShadowedString(_displayFont, "How Many Opponents?",
            new Vector2(VirtualWidth / 2f - titleWidth / 2f, 36f), AccentCyan, 0.75f);

        // The list is cleared and refilled each frame with four cards in order, so position i in
        // it stands for i + 1 opponents.
        _opponentCountButtons.Clear();
        string[] opponentNames = { "Nexa", "Ezi", "Clara", "Leo" };
        Color[] opponentColors =
        {
            new Color(160, 170, 190),
            new Color(180, 100, 220),
            new Color(80, 200, 120),
            new Color(220, 140, 80)
        };

        // Four 220 px cards at a 250 px pitch span 3 × 250 + 220 = 970 px, which is centred on the
        // screen.
        int totalWidth = 970;
        int startX = VirtualWidth / 2 - totalWidth / 2;
        for (int i = 0; i < 4; i++)
        {
            var card = new Rectangle(startX + i * 250, 110, 220, 260);
            // A card is tinted when its count matches the pending opponent count.
            bool selected = _pendingOpponentCount == i + 1;
            NineSlice.Draw(_spriteBatch, _panelLandscape, card, PanelLandscapeCornerInset,
                selected ? new Color(200, 240, 255) : Color.White);

            string countText = (i + 1).ToString();
            float countWidth = _displayFont.MeasureString(countText).X * 1.4f;
            DrawShadowedString(_displayFont, countText,
                new Vector2(card.Center.X - countWidth / 2f, card.Y + 20), AccentCyan, 1.4f);

            // One avatar per opponent, centred in a row
            int avatarY = card.Y + 110;
            int radius = 22;
            for (int j = 0; j <= i; j++)
            {
                // Example for three opponents (i = 2): rowWidth = 3 × 44 + 2 × 10 = 152, so the
                // first avatar's centre is card centre − 76 + 22 = centre − 54.
                int rowWidth = (i + 1) * (radius * 2) + i * 10;
                int avatarX = card.Center.X - rowWidth / 2 + j * (radius * 2 + 10) + radius;
                FillCircle(new Vector2(avatarX, avatarY), radius, opponentColors[j]);
                float nameWidth = _font.MeasureString(opponentNames[j]).X * 0.75f;
                DrawShadowedString(_font, opponentNames[j],
                    new Vector2(avatarX - nameWidth / 2f, avatarY + radius + 6),
                    opponentColors[j], 0.75f);
            }

            // The label is singular only on the first card.
            string label = i == 0 ? "1 Opponent" : $"{i + 1} Opponents";
            float labelWidth = MeasureLabelWidth(_font, label, 2f);
            DrawLabel(_font, label, new Vector2(card.Center.X - labelWidth / 2f, card.Bottom - 28),
                new Color(200, 210, 235), 2f);

            // The whole card is the hit area, and the button has no label of its own.
            _opponentCountButtons.Add(new UiButton { Bounds = card, Label = "" });
        }
    }

    private void DrawBoardSelectMenu()
    {
        // The title and subtitle are centred using widths measured at their draw scales.
        string title = "ORBIT MATHS GAME";
        Vector2 titleSize = _displayFont.MeasureString(title);
        DrawShadowedString(_displayFont, title,
            new Vector2(VirtualWidth / 2f - titleSize.X / 2f, 36f), AccentCyan, 1f);

        float subtitleWidth = MeasureLabelWidth(_font, "Select A System", 2f);
        DrawLabel(_font, "Select A System", new Vector2(VirtualWidth / 2f - subtitleWidth / 2f, 84f),
            new Color(180, 195, 235), 2f);

        DrawCreditsXpStrip(130);

        _settingsButton = new UiButton { Bounds = new Rectangle(20, 22, 48, 48), Label = "" };
        DrawButton(_settingsButton);
        DrawIconCentered(_settingsIcon, _settingsButton.Bounds, 28);

        // Button widths come from the measured label text plus 40 px of padding.
        int appButtonWidth = (int)_font.MeasureString("Get The App").X + 40;
        _downloadAppMenuButton = new UiButton
        {
            Bounds = new Rectangle(_settingsButton.Bounds.Right + 12, 22, appButtonWidth, 48),
            Label = "Get The App"
        };
        DrawButton(_downloadAppMenuButton);

        int financeButtonWidth = (int)_font.MeasureString("ORBIT Finance Game").X + 40;
        // The finance button sits 8 px below the app button and shares its left edge.
        _financeGameMenuButton = new UiButton
        {
            Bounds = new Rectangle(_downloadAppMenuButton.Bounds.X,
                _downloadAppMenuButton.Bounds.Bottom + 8, financeButtonWidth, 42),
            Label = "ORBIT Finance Game"
        };
        DrawButton(_financeGameMenuButton);

        int dockButtonWidth = (int)_font.MeasureString("Space Dock").X + 40;
        _changeShipButton = new UiButton
        {
            Bounds = new Rectangle(VirtualWidth - 30 - dockButtonWidth, 26, dockButtonWidth, 42),
            Label = "Space Dock"
        };
        DrawButton(_changeShipButton);

        // Friends sits under Space Dock with the same width.
        _friendsButton = new UiButton
        {
            Bounds = new Rectangle(_changeShipButton.Bounds.X, _changeShipButton.Bounds.Bottom + 8,
                dockButtonWidth, 42),
            Label = "Friends"
        };
        DrawButton(_friendsButton);

        // Both lists are cleared each frame and hold (button, catalog index) pairs for playable
        // and locked boards.
        _boardSelectButtons.Clear();
        _lockedBoardButtons.Clear();

        int gridWidth = 956;
        int gridX = VirtualWidth / 2 - gridWidth / 2;
        // Boards fill a three-column grid: 300 px cells at a 328 px pitch span 2 × 328 + 300 = 956
        // px. Rows are 192 px apart from y 162, so board 4 sits in column 1, row 1.
        for (int index = 0; index < BoardCatalog.Boards.Count; index++)
        {
            BoardSpec board = BoardCatalog.Boards[index];
            // The first board is always open; the rest need an account level and an unlock.
            bool unlocked = index == 0 ||
                SupabaseAuth.CachedAccessLevel != AccessLevel.None &&
                ProgressManager.IsBoardUnlocked(board.Id);
            // A board is playable only if it is both available and unlocked.
            bool available = board.IsAvailable;
            bool playable = available & unlocked;

            int column = index % 3;
            int row = index / 3;
            var cell = new Rectangle(gridX + column * 328, 162 + row * 192, 300, 170);
            // The thumbnail array is read by catalog index, so it needs at least as many entries
            // as there are boards.
            Texture2D thumbnail = _boardThumbnails[index];
            Color tint = playable ? Color.White : new Color(90, 90, 100);

            // With a thumbnail, the board gets a 3 px border on each edge and a dark caption
            // strip. Without one, a plain panel is drawn in the same tint.
            if (thumbnail != null)
            {
                _spriteBatch.Draw(thumbnail, cell, tint);
                Color border = playable ? new Color(110, 210, 255) : new Color(70, 74, 86);
                FillRect(new Rectangle(cell.X, cell.Y, cell.Width, 3), border);
                FillRect(new Rectangle(cell.X, cell.Bottom - 3, cell.Width, 3), border);
                FillRect(new Rectangle(cell.X, cell.Y, 3, cell.Height), border);
                FillRect(new Rectangle(cell.Right - 3, cell.Y, 3, cell.Height), border);
                // Dark strip behind the title and subtitle
                var captionStrip = new Rectangle(cell.X + 3, cell.Bottom - 54, cell.Width - 6, 51);
                FillRect(captionStrip, new Color(4, 8, 20, 205));
            }
            else
            {
                NineSlice.Draw(_spriteBatch, _panelLandscape, cell, PanelLandscapeCornerInset, tint);
            }

            Color titleColor = playable ? AccentCyan : new Color(95, 100, 122);
            DrawShadowedString(_displayFont, board.Title,
                new Vector2(cell.X + 14, cell.Bottom - 50), titleColor, 0.55f);
            Color subtitleColor = playable ? new Color(200, 210, 235) : new Color(105, 110, 132);
            DrawLabel(_font, board.Subtitle, new Vector2(cell.X + 14, cell.Bottom - 24),
                subtitleColor, 1.2f);

            // Playable boards become buttons. Available but locked boards get a LOCKED badge and
            // go in the locked list. Unavailable boards get a COMING SOON badge and no button at
            // all.
            if (playable)
            {
                _boardSelectButtons.Add((new UiButton { Bounds = cell, Label = "" }, index));
            }
            else if (available)
            {
                Vector2 lockedSize = _font.MeasureString("LOCKED");
                var badge = new Rectangle(cell.Center.X - (int)lockedSize.X / 2 - 10, cell.Y + 14,
                    (int)lockedSize.X + 20, 26);
                DrawRoundedPanel(badge, new Color(20, 18, 40), new Color(120, 90, 200), 6, 1);
                _spriteBatch.DrawString(_font, "LOCKED", new Vector2(badge.X + 10, badge.Y + 5),
                    new Color(180, 150, 255));
                _lockedBoardButtons.Add((new UiButton { Bounds = cell, Label = "" }, index));
            }
            else
            {
                Vector2 soonSize = _font.MeasureString("COMING SOON");
                var badge = new Rectangle(cell.Center.X - (int)soonSize.X / 2 - 10, cell.Y + 14,
                    (int)soonSize.X + 20, 26);
                DrawRoundedPanel(badge, new Color(42, 32, 18), new Color(255, 180, 90), 6, 1);
                _spriteBatch.DrawString(_font, "COMING SOON", new Vector2(badge.X + 10, badge.Y + 5),
                    new Color(255, 190, 110));
            }
        }

        // The popup and settings overlay are drawn last so they cover the grid.
        if (_lockedBoardPopupTimer > 0f)
            DrawLockedBoardPopup();

        if (_settingsOpen)
            DrawSettingsOverlay();
    }

    // ---------------------------------------------------------------
    // Tutorial overlay — highlights the step's target with a pulsing
    // ring and shows the step's caption in a speech box beside the
    // guide character.
    // ---------------------------------------------------------------
    private void DrawTutorialOverlay()
    {
        // These sizes place the character and centre it within the panel.
        const int characterWidth = 110;
        const int characterHeight = 150;

        // The outline is drawn just outside the area, as four bars each thickness pixels wide, so
        // the area itself stays uncovered.
        void Outline(Rectangle area, int thickness, Color color)
        {
            FillRect(new Rectangle(area.Left - thickness, area.Top - thickness,
                area.Width + thickness * 2, thickness), color);
            FillRect(new Rectangle(area.Left - thickness, area.Bottom,
                area.Width + thickness * 2, thickness), color);
            FillRect(new Rectangle(area.Left - thickness, area.Top,
                thickness, area.Height), color);
            FillRect(new Rectangle(area.Right, area.Top,
                thickness, area.Height), color);
        }

        var step = _tutorial.Current;

        // A target is highlighted only while the game is on the step's own stage; otherwise there
        // is no ring.
        Rectangle? target =
            _stage != step.Stage ? null : step.Target();

        if (target.HasValue)
        {
            var r = target.Value;
            r.Inflate(10, 10);
            // The pulse swings between 0.1 and 1.0 at 1.5 cycles per tutorial-pulse unit.
            float pulse = 0.55f + 0.45f * MathF.Sin(_tutorial.Pulse * MathF.PI *
                2f * 1.5f);
            // The outer glow ring is drawn at half the inner ring's strength, 4 px further out.
            var glow = new Color(255, 220, 100) * (pulse * 0.5f);
            var ring = new Color(255, 230, 140) * pulse;
            var ringOut = r;
            ringOut.Inflate(4, 4);
            Outline(ringOut, 4, glow);
            Outline(r, 4, ring);
        }

        // The Offer step is laid out centred on screen, with room below the
        // caption for its two answers.
        bool centreBottom =
            step.Id == TutorialStepId.Offer;

        // A target centred at or below y 360 pushes the panel to the top margin; otherwise the
        // panel goes to the bottom.
        bool targetBottom = target.HasValue && target.Value.Center.Y >= 360f;
        // With no target, the cluster goes on the left, as if the target were on the right.
        bool targetRight = !target.HasValue ||
            target.Value.Center.X >= VirtualWidth / 2;

        // The Playing screen keeps wider margins clear of its own panels.
        int topMargin = _stage == GameStage.Playing ? 100 : 16;
        int bottomMargin = _stage == GameStage.Playing ? 110 : 16;

        // Text wraps at 356 px, which with the 22 px inset fits inside the 400 px box.
        var lines = WrapText(_font, step.Caption(), 356f);
        int lineHeight = _font.LineSpacing;
        // Height is lines plus padding, plus 56 px for the Yes/No row on Offer. Example: 3 lines
        // at 20 px spacing gives 60 + 56 = 116, then 172 on Offer; panelH is at least 150.
        int textHeight = lines.Count * lineHeight + 44 + 12 +
                         (centreBottom ? 56 : 0);
        int panelH = Math.Max(textHeight, 150);
        // The Offer panel is centred on y 360. Otherwise it goes to whichever margin is away from
        // the target.
        int panelY = centreBottom ? 360 - panelH / 2 :
                     targetBottom ? topMargin :
                     VirtualHeight - bottomMargin - panelH;
        // Centred pair: the character sits to the left and the speech box to
        // its right, offset together so they read as one cluster. Otherwise
        // character + box sit on the side away from the target.
        int charX, boxX;
        if (centreBottom)
        {
            // The pair is 536 px wide and centred, so the character starts at half the screen
            // width minus 268.
            const int panelW = 280 + 256;
            charX = VirtualWidth / 2 - panelW / 2;
            boxX = charX + characterWidth + 26;
            // Forcing targetRight puts the speech tip on the box's left edge, pointing at the
            // character.
            targetRight = true;
        }
        else
        {
            // The character keeps a 70 px margin from the screen edge. The 400 px box sits on its
            // far side, 26 px away from it.
            charX = targetRight ? 70 : VirtualWidth - 70 - characterWidth;
            boxX = targetRight ? charX + characterWidth + 26
                               : charX - 26 - 400;
        }

        // The box and character are both centred vertically in the panel, so a short box sits
        // mid-height beside the 150 px character.
        int boxY = panelY + (panelH - textHeight) / 2;
        int charY = panelY + (panelH - characterHeight) / 2;

        // Character stands beside the speech box, bobbing a little
        DrawBolt(new Vector2(charX, charY), characterWidth, characterHeight);

        // Speech box, pointed at the character
        var box = new Rectangle(boxX, boxY, 400, textHeight);
        DrawRoundedPanel(box, new Color(8, 14, 34), new Color(70, 210, 170),
            16, 2);
        // The tip is three shrinking bars (widths 14, 10 and 6), each stepped 5 px further from
        // the box and 5 px lower, at the character's height.
        int tipY = charY + 50;
        var tipColor = new Color(70, 210, 170);
        for (int i = 0; i < 3; i++)
        {
            int w = 14 - i * 4;
            // Example: bar 1 is 10 px wide, so on the left side x = box.Left − 11, and on the
            // right side it starts at box.Right + 1.
            int x = targetRight ? box.Left - 6 - i * 5 : box.Right + 6 + i * 5 - w;
            FillRect(new Rectangle(x, tipY + i * 5, w, 14 - i * 4), tipColor);
        }

        // Lines start 28 px below the box top and 22 px in from its left.
        for (int i = 0; i < lines.Count; i++)
        {
            _spriteBatch.DrawString(_font, lines[i],
                new Vector2(box.X + 22, box.Y + 22 + 6 + i * lineHeight),
                new Color(225, 235, 255));
        }

        // Interactive Yes/No on the Offer step (the dialogue has two answers).
        if (centreBottom)
        {
            int btnH = 40;
            // The buttons sit 22 px above the box bottom, in the 56 px reserved for them in
            // textHeight.
            int y = box.Bottom - 22 - btnH;
            _tutorialYesButton = new UiButton
            {
                Bounds = new Rectangle(box.X + 22, y, 150, btnH),
                Label = "Yes please!"
            };
            _tutorialNoButton = new UiButton
            {
                Bounds = new Rectangle(box.Right - 22 - 150, y, 150, btnH),
                Label = "No thanks"
            };
            DrawButton(_tutorialYesButton);
            DrawButton(_tutorialNoButton);
        }
        else
        {
            // Outside Offer the buttons are cleared, so stale Yes/No bounds cannot catch taps on
            // other steps.
            _tutorialYesButton = _tutorialNoButton = null;
        }
    }

    // The tutorial character: a drawn robot (antenna + head with blinking
    // eyes and a smile + torso with a pulsing core + arms) standing beside
    // the dialogue, built from primitives.
    private void DrawBolt(Vector2 origin, int w, int h)
    {
        float t = _elapsedSeconds;
        // The figure bobs 0.8 times a second by up to BoltBobAmplitude pixels. The origin is the
        // top-left corner, and w is used only to find the horizontal centre.
        float bob = MathF.Sin(t * MathF.PI * 2f * 0.8f) * BoltBobAmplitude;
        int cx = (int)origin.X, ty = (int)(origin.Y + bob);
        var white = new Color(205, 220, 245);
        var dark = new Color(40, 60, 110);

        // Antenna stem + glowing tip
        FillRect(new Rectangle(cx + w / 2 - 2, ty, 4, 16), dark);
        // The antenna tip is drawn at the bob-adjusted top, on the stem's centre line.
        FillCircle(new Vector2(cx + w / 2, ty), 6f, AccentCyan);

        // Head (boxy, eyes centred across it)
        var head = new Rectangle(cx + w / 2 - 36, ty + 16, 72, 58);
        DrawRoundedPanel(head, white, AccentCyan, 14, 3);
        // t × 0.5 repeats every 2 seconds, and the eyes close for its last 7 %, about 0.14 s per
        // cycle.
        bool blink = (t * 0.5f) % 1f > 0.93f;
        if (blink)
        {
            FillRect(new Rectangle(head.X + 16, head.Y + 28, 14, 3), dark);
            FillRect(new Rectangle(head.Right - 30, head.Y + 28, 14, 3), dark);
        }
        else
        {
            // The open eyes are dark discs with small white highlights set up and to the right.
            FillCircle(new Vector2(head.X + 23, head.Y + 28), 8f, dark);
            FillCircle(new Vector2(head.Right - 23, head.Y + 28), 8f, dark);
            FillCircle(new Vector2(head.X + 25, head.Y + 26), 3f, Color.White);
            FillCircle(new Vector2(head.Right - 21, head.Y + 26), 3f, Color.White);
        }
        // The smile is a flat bar with raised 3 px squares at each end.
        FillRect(new Rectangle(head.X + 24, head.Y + 44, 24, 3), dark);
        FillRect(new Rectangle(head.X + 21, head.Y + 41, 3, 3), dark);
        FillRect(new Rectangle(head.Right - 24, head.Y + 41, 3, 3), dark);

        // Neck + torso
        FillRect(new Rectangle(cx + w / 2 - 8, head.Bottom, 16, 8), dark);
        var torso = new Rectangle(cx + w / 2 - 40, head.Bottom + 8, 80, 60);
        DrawRoundedPanel(torso, white, AccentCyan, 12, 3);
        // The core's brightness pulses twice a second, between 0.2 and 1.0 of AccentCyan.
        FillCircle(new Vector2(torso.Center.X, torso.Y + 26), 10f,
            AccentCyan * (0.6f + 0.4f * MathF.Sin(t * MathF.PI * 2f * 2f)));

        // Arms
        FillRect(new Rectangle(torso.X - 14, torso.Y + 14, 14, 6), dark);
        FillRect(new Rectangle(torso.Right, torso.Y + 14, 14, 6), dark);
        FillCircle(new Vector2(torso.X - 16, torso.Y + 17), 6f, white);
        FillCircle(new Vector2(torso.Right + 16, torso.Y + 17), 6f, white);
    }
}
