/*
 * Draws the multiplayer lobby, the friends list, the friend-invite picker and the incoming-invite
 * popup for Game1, and handles taps on the friends list. Each draw method rebuilds its UiButton
 * fields every frame, so tap handlers test against the bounds from the latest draw. Friend data
 * comes from FriendsManager on background tasks that write _friendsList, _friendsStatusText and
 * _friendsListBusy directly; the draw methods read those fields each frame. OpenFriendsList must
 * run before the friends screen so the input is reset and the first load starts, and
 * HandleFriendsListTap relies on _friendActionButtons being built in the same order as
 * _friendsList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Audio;
using WelneLia.Core.Auth;
using WelneLia.Core.Board;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;

namespace WelneLia.Core;

public partial class Game1
{
    // ── Multiplayer: waiting room / lobby screen ──────────────────────────────
    private void DrawMultiplayerLobbyScreen()
    {
        // The session can be null; every read below uses ?. or a fallback, so the screen still
        // draws as a non-host with two empty slots.
        var session = MultiplayerManager.ActiveSession;

        // Rebuilt each frame so its bounds always match what is on screen when a tap is tested.
        _mpBackButton = new UiButton
        {
            Bounds = new Rectangle(30, 26, 130, 42),
            Label  = "Back"
        };
        DrawButton(_mpBackButton);

        // The measured width is multiplied by the same 0.8 scale passed to DrawShadowedString, so
        // subtracting half of it centres the scaled text.
        float titleW = _displayFont.MeasureString("Game Lobby").X * 0.8f;
        DrawShadowedString(_displayFont, "Game Lobby",
            new Vector2(VirtualWidth / 2f - titleW / 2f, 36f), AccentCyan, 0.8f);

        // Slot 0 is treated as the host. With no session, null is compared to 0, which is false.
        bool isHost = session?.MySlot == 0;
        // Friend-invite sessions show a status line, sessions with a join code show the code to
        // share, and any other session, or no session, shows "Matched!".
        if (session?.Mode == "friend_invite")
        {
            string joinInfo = isHost
                ? "Invites sent - waiting for friends to join"
                : "Waiting for the host to start";
            float jiW = _font.MeasureString(joinInfo).X;
            _spriteBatch.DrawString(_font, joinInfo,
                new Vector2(VirtualWidth / 2f - jiW / 2f, 150f), new Color(160, 200, 240));
        }
        else if (session?.JoinCode is not null)
        {
            string labelStr = "Room Code:";
            float labelW = _font.MeasureString(labelStr).X;
            _spriteBatch.DrawString(_font, labelStr,
                new Vector2(VirtualWidth / 2f - labelW / 2f, 130f), new Color(160, 175, 210));

            // The session is non-null here because this branch is only reached when
            // session?.JoinCode is not null.
            string codeStr = session.JoinCode;
            float codeW = _displayFont.MeasureString(codeStr).X * 1.1f;
            DrawShadowedString(_displayFont, codeStr,
                new Vector2(VirtualWidth / 2f - codeW / 2f, 156f), new Color(255, 235, 100), 1.1f);

            string hint = "Share this code with your friend";
            float hintW = _font.MeasureString(hint).X * 0.8f;
            _spriteBatch.DrawString(_font, hint, new Vector2(VirtualWidth / 2f - hintW / 2f, 218f),
                new Color(130, 145, 175), 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);
        }
        else
        {
            string matchedStr = "Matched!";
            float matchedW = _displayFont.MeasureString(matchedStr).X * 0.85f;
            DrawShadowedString(_displayFont, matchedStr,
                new Vector2(VirtualWidth / 2f - matchedW / 2f, 130f), new Color(100, 220, 140), 0.85f);
        }

        // Without a session, two slots are assumed and an all-null name array makes every slot
        // render as "Waiting...".
        int totalSlots = session?.TotalSlots ?? 2;
        var playerNames = session?.PlayerNames ?? new string[totalSlots];

        // Slot width shrinks as slots are added: 300 for up to 2, 240 for 3, 190 for 4 or more.
        // For 3 slots the row is 240*3 + 20*2 = 760 wide and starts 380 left of centre.
        int slotW = totalSlots <= 2 ? 300 : totalSlots == 3 ? 240 : 190;
        int slotSpacing = 20;
        int totalSlotW = slotW * totalSlots + slotSpacing * (totalSlots - 1);
        int slotStartX = VirtualWidth / 2 - totalSlotW / 2;

        for (int slotIdx = 0; slotIdx < totalSlots; slotIdx++)
        {
            var rect = new Rectangle(slotStartX + slotIdx * (slotW + slotSpacing), 260, slotW, 80);
            // The length check covers a PlayerNames array shorter than TotalSlots, so missing
            // entries show as empty slots.
            var occupied = slotIdx < playerNames.Length && !string.IsNullOrEmpty(playerNames[slotIdx]);
            var panelColor = occupied ? new Color(35, 50, 70) : new Color(25, 30, 45);
            NineSlice.Draw(_spriteBatch, _panelLandscape, rect, PanelLandscapeCornerInset, panelColor);

            string playerName = occupied ? playerNames[slotIdx] : "Waiting...";
            var nameColor = occupied ? new Color(200, 220, 255) : new Color(90, 100, 130);
            float nameW = _font.MeasureString(playerName).X;
            _spriteBatch.DrawString(_font, playerName,
                new Vector2(rect.Center.X - nameW / 2f, rect.Center.Y - 10), nameColor);

            string slotLbl = $"Player {slotIdx + 1}";
            // MySlot is an int?, so with no session this never matches and no slot is marked as
            // yours.
            if (slotIdx == session?.MySlot) slotLbl += " (You)";
            float slotLabelW = _font.MeasureString(slotLbl).X * 0.75f;
            _spriteBatch.DrawString(_font, slotLbl,
                new Vector2(rect.Center.X - slotLabelW / 2f, rect.Center.Y + 14), new Color(110, 125, 160),
                0, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);
        }

        // Counts the non-empty names in playerNames. This count drives both the start button and
        // the waiting text.
        int connected = playerNames.Count(n => !string.IsNullOrEmpty(n));

        // Cleared every frame, so a start button from an earlier frame cannot be hit once the host
        // or player-count condition stops holding.
        _mpStartButton = null;
        if (isHost && connected >= 2)
        {
            // When some slots are still empty, the label shows the count, for example "Start Now
            // (2/4)". It reads "Start Game" only when every slot is filled.
            string sLabel = connected < totalSlots ? $"Start Now ({connected}/{totalSlots})" : "Start Game";
            _mpStartButton = new UiButton
            {
                Bounds = new Rectangle(VirtualWidth / 2 - 140, 380, 280, 50),
                Label  = sLabel
            };
            DrawButton(_mpStartButton);
        }
        else
        {
            // A non-host with two or more players waits for the host. Everyone else reaching this
            // branch, meaning the host below two players or a non-host below two, sees the player
            // count.
            string waitStr = !isHost
                ? (connected >= 2 ? "Waiting for host to start..." : $"Waiting for players... ({connected}/{totalSlots})")
                : $"Waiting for players... ({connected}/{totalSlots})";
            float waitW = _font.MeasureString(waitStr).X * 0.85f;
            _spriteBatch.DrawString(_font, waitStr,
                new Vector2(VirtualWidth / 2f - waitW / 2f, 395f), new Color(160, 175, 210),
                0, Vector2.Zero, 0.85f, SpriteEffects.None, 0f);
        }
    }

    // ── Friends screen ────────────────────────────────────────────────────────
    private void DrawFriendsListScreen()
    {
        // Recreated per frame like the other screen buttons, so HandleFriendsListTap tests current
        // bounds.
        _friendsBackButton = new UiButton { Bounds = new Rectangle(30, 26, 130, 42), Label = "Back" };
        DrawButton(_friendsBackButton);

        float titleW = _displayFont.MeasureString("Friends").X * 0.85f;
        DrawShadowedString(_displayFont, "Friends",
            new Vector2(VirtualWidth / 2f - titleW / 2f, 36f), AccentCyan, 0.85f);

        // Your own code
        if (SupabaseAuth.FriendCode is not null)
        {
            // Shown only once SupabaseAuth.FriendCode has a value.
            var mine = "Your Code:  " + SupabaseAuth.FriendCode;
            float mineW = _font.MeasureString(mine).X;
            _spriteBatch.DrawString(_font, mine,
                new Vector2(VirtualWidth / 2f - mineW / 2f, 95f), new Color(200, 220, 255));
        }

        // Add friend input row
        var fieldRect = new Rectangle(VirtualWidth / 2 - 100, 132, 200, 38);
        // The label is right-aligned to end 16 pixels left of the input field, using its width at
        // the 0.85 draw scale.
        string addLabelStr = "Add friend by code:";
        float addLabelW = _font.MeasureString(addLabelStr).X * 0.85f;
        _spriteBatch.DrawString(_font, addLabelStr,
            new Vector2(fieldRect.X - addLabelW - 16f, fieldRect.Y + 9), new Color(160, 180, 220),
            0, Vector2.Zero, 0.85f, SpriteEffects.None, 0f);

        // The input is displayed uppercased. The add handler also trims and uppercases it before
        // the lookup, so what is shown matches what is searched.
        DrawAuthField(fieldRect, "", _friendCodeInput.ToUpperInvariant(), false, true);

        _friendsAddConfirmButton = new UiButton
        {
            Bounds = new Rectangle(fieldRect.Right + 12, 134, 90, 34),
            Label  = "Add"
        };
        DrawButton(_friendsAddConfirmButton);

        if (!string.IsNullOrEmpty(_friendsStatusText))
        {
            float sw = _font.MeasureString(_friendsStatusText).X * 0.85f;
            // Colour is picked by message prefix: "Error", "Not found" and "Already" are red, and
            // every other message, including "Searching..." and "That's your own code!", is green.
            var sc = _friendsStatusText.StartsWith("Error") || _friendsStatusText.StartsWith("Not found") ||
                     _friendsStatusText.StartsWith("Already")
                ? new Color(220, 100, 80)
                : new Color(100, 220, 140);
            _spriteBatch.DrawString(_font, _friendsStatusText,
                new Vector2(VirtualWidth / 2f - sw / 2f, 180f), sc,
                0, Vector2.Zero, 0.85f, SpriteEffects.None, 0f);
        }

        // Returning here skips the row loop, so _friendActionButtons is not cleared or rebuilt
        // while a load is in progress.
        if (_friendsListBusy)
        {
            string loading = "Loading...";
            float lw = _font.MeasureString(loading).X;
            _spriteBatch.DrawString(_font, loading,
                new Vector2(VirtualWidth / 2f - lw / 2f, 230f), new Color(130, 145, 180));
            return;
        }

        // This also returns before _friendActionButtons is cleared.
        if (_friendsList.Count == 0)
        {
            string empty = "No friends yet. Add someone using their code!";
            float ew = _font.MeasureString(empty).X * 0.8f;
            _spriteBatch.DrawString(_font, empty, new Vector2(VirtualWidth / 2f - ew / 2f, 240f),
                new Color(110, 125, 160), 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);
            return;
        }

        // Rebuilt in row order each frame, so button index fi matches _friendsList index fi when
        // HandleFriendsListTap looks up the tapped entry.
        _friendActionButtons.Clear();
        int rowX = VirtualWidth / 2 - 320;
        int rowY = 215;
        const int rowHeight = 64;
        for (int fi = 0; fi < _friendsList.Count; fi++)
        {
            var entry   = _friendsList[fi];
            // Rows are 64 tall with an 8-pixel gap. For example, fi = 2 starts at 215 + 2*72 =
            // 359.
            var rowRect = new Rectangle(rowX, rowY + fi * (rowHeight + 8), 640, rowHeight);
            NineSlice.Draw(_spriteBatch, _panelLandscape, rowRect, PanelLandscapeCornerInset, new Color(25, 35, 58));

            _spriteBatch.DrawString(_font, entry.Name,
                new Vector2(rowRect.X + 16, rowRect.Y + 10), new Color(200, 220, 255));

            // Accepted rows read "Friends" with a Remove action. Pending incoming rows offer
            // Accept, and pending outgoing rows offer Cancel.
            bool accepted = entry.Status == "accepted";
            string statusLabel = accepted ? "Friends" : (entry.Incoming ? "Wants to be friends" : "Request sent");
            Color statusColor = accepted
                ? new Color(100, 210, 130)
                : (entry.Incoming ? new Color(120, 200, 255) : new Color(200, 180, 80));
            _spriteBatch.DrawString(_font, statusLabel,
                new Vector2(rowRect.X + 16, rowRect.Y + 34), statusColor, 0, Vector2.Zero, 0.75f,
                SpriteEffects.None, 0f);

            string actionLabel = accepted ? "Remove" : (entry.Incoming ? "Accept" : "Cancel");
            var actionBtn = new UiButton
            {
                Bounds = new Rectangle(rowRect.Right - 110, rowRect.Y + 16, 96, 32),
                Label  = actionLabel
            };
            DrawButton(actionBtn);
            _friendActionButtons.Add(actionBtn);
        }
    }

    // ── Invite picker (multi-select up to board max - 1) ─────────────────────
    private void DrawFriendsInvitePickerScreen()
    {
        _invitePickerBack = new UiButton { Bounds = new Rectangle(30, 26, 130, 42), Label = "Back" };
        DrawButton(_invitePickerBack);

        float titleW = _displayFont.MeasureString("Invite Friends").X * 0.85f;
        DrawShadowedString(_displayFont, "Invite Friends",
            new Vector2(VirtualWidth / 2f - titleW / 2f, 36f), AccentCyan, 0.85f);

        // Falls back to a placeholder title when no board spec is pending.
        string boardName = _pendingBoardSpec?.Title ?? "Unknown Board";
        float bnW = _font.MeasureString(boardName).X * 0.85f;
        _spriteBatch.DrawString(_font, boardName, new Vector2(VirtualWidth / 2f - bnW / 2f, 92f),
            new Color(160, 180, 220), 0, Vector2.Zero, 0.85f, SpriteEffects.None, 0f);

        // Max-players stepper
        string maxLabelStr = "Players:";
        _spriteBatch.DrawString(_font, maxLabelStr,
            new Vector2(VirtualWidth / 2f - 100f, 132f), new Color(180, 200, 240));
        // The count is drawn centred at +28 between the "<" and ">" buttons. This method does not
        // change _inviteMaxPlayers.
        _inviteMaxDecBtn = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 20, 128, 36, 34), Label = "<" };
        DrawButton(_inviteMaxDecBtn);
        string maxStr = _inviteMaxPlayers.ToString();
        float maxW = _font.MeasureString(maxStr).X;
        _spriteBatch.DrawString(_font, maxStr, new Vector2(VirtualWidth / 2f + 28f - maxW / 2f, 136f), Color.White);
        _inviteMaxIncBtn = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 + 46, 128, 36, 34), Label = ">" };
        DrawButton(_inviteMaxIncBtn);

        // The inviter fills one seat, so up to max minus one friends can be picked. For example, 4
        // players allows 3 friends.
        string hintStr = $"Select up to {_inviteMaxPlayers - 1} friend(s) to invite";
        float hintW = _font.MeasureString(hintStr).X * 0.75f;
        _spriteBatch.DrawString(_font, hintStr, new Vector2(VirtualWidth / 2f - hintW / 2f, 172f),
            new Color(130, 145, 180), 0, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);

        // Only accepted friends are listed. Each _invitePickerList entry pairs a friend with its
        // selected flag.
        var accepted = _invitePickerList.Where(t => t.Friend.Status == "accepted").ToList();

        if (_friendsListBusy)
        {
            string loading = "Loading friends...";
            float lw = _font.MeasureString(loading).X;
            _spriteBatch.DrawString(_font, loading,
                new Vector2(VirtualWidth / 2f - lw / 2f, 220f), new Color(130, 145, 180));
        }
        else if (accepted.Count == 0)
        {
            string empty = "No accepted friends yet. Add friends from the Friends screen.";
            float ew = _font.MeasureString(empty).X * 0.8f;
            _spriteBatch.DrawString(_font, empty, new Vector2(VirtualWidth / 2f - ew / 2f, 220f),
                new Color(120, 135, 165), 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);
        }
        else
        {
            int rowX = VirtualWidth / 2 - 260;
            int rowY = 200;
            // Counts selections among accepted rows only. It is used to dim rows once the limit is
            // reached.
            int checkedCount = accepted.Count(t => t.Selected);
            for (int fi = 0; fi < accepted.Count; fi++)
            {
                var (entry, check) = accepted[fi];
                // Rows are 56 tall and spaced 64 apart, which leaves an 8-pixel gap.
                var rowRect        = new Rectangle(rowX, rowY + fi * 64, 520, 56);
                var rowColor       = check ? new Color(40, 65, 100) : new Color(22, 32, 52);
                NineSlice.Draw(_spriteBatch, _panelLandscape, rowRect, PanelLandscapeCornerInset, rowColor);

                // Centres the 28-pixel box vertically: 56/2 - 14 puts it 14 pixels below the row
                // top.
                var checkBox = new Rectangle(rowRect.X + 12, rowRect.Y + rowRect.Height / 2 - 14, 28, 28);
                FillRect(checkBox, check ? new Color(80, 180, 255) : new Color(40, 55, 80));
                if (check) FillRect(new Rectangle(checkBox.X + 7, checkBox.Y + 7, 14, 14), Color.White);

                // A row stays bright if it is checked or the limit is not yet reached. With 3
                // players the limit is 2, so once two rows are checked every unchecked row is
                // dimmed.
                bool rowAvailable = check || checkedCount < _inviteMaxPlayers - 1;
                var nameColor     = rowAvailable ? new Color(200, 220, 255) : new Color(100, 115, 150);
                _spriteBatch.DrawString(_font, entry.Name,
                    new Vector2(rowRect.X + 16 + 36, rowRect.Y + 16), nameColor);
            }
        }

        // Counts selected entries across the whole _invitePickerList, not only the accepted rows
        // drawn above.
        int selectedCount = _invitePickerList.Count(t => t.Selected);
        _invitePickerConfirm = new UiButton
        {
            Bounds = new Rectangle(VirtualWidth / 2 - 150, 620, 300, 50),
            Label  = selectedCount > 0 ? $"Send {selectedCount} Invite(s)" : "Send Invites"
        };
        DrawButton(_invitePickerConfirm);
    }

    // ── Invite popup ──────────────────────────────────────────────────────────
    private void DrawInvitePopup()
    {
        // Nothing is drawn unless an invite is pending.
        if (_pendingInvite is null) return;

        // A half-transparent black fill (alpha 160) dims the screen behind the panel.
        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 160));
        int panelX = VirtualWidth / 2 - 240;
        int panelY = 250;
        DrawRoundedPanel(new Rectangle(panelX, panelY, 480, 220), new Color(10, 18, 38),
            new Color(80, 160, 240), 12, 2);

        // Text is centred on the panel's midpoint, panelX + 240, because the panel is 480 wide.
        string headline = _pendingInvite.FromPlayerName + " wants to race!";
        float headlineW = _font.MeasureString(headline).X;
        _spriteBatch.DrawString(_font, headline,
            new Vector2(panelX + 240 - headlineW / 2f, panelY + 20), new Color(220, 235, 255));

        string detail = $"Board: {_pendingInvite.BoardId}   Players: {_pendingInvite.MaxPlayers}";
        float detailW = _font.MeasureString(detail).X * 0.8f;
        _spriteBatch.DrawString(_font, detail,
            new Vector2(panelX + 240 - detailW / 2f, panelY + 54),
            new Color(140, 160, 200), 0, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);

        // Places the 46-tall buttons 22 pixels above the panel's bottom edge: 250 + 220 - 46 - 22
        // = 402.
        int btnY         = panelY + 220 - 46 - 22;
        // Accept sits left of the panel centre and Decline right of it, with 16 pixels on each
        // side for a 32-pixel gap.
        _inviteAcceptButton  = new UiButton { Bounds = new Rectangle(panelX + 240 - 160 - 16, btnY, 160, 46), Label = "Accept" };
        _inviteDeclineButton = new UiButton { Bounds = new Rectangle(panelX + 240 + 16, btnY, 160, 46), Label = "Decline" };
        DrawButton(_inviteAcceptButton);
        DrawButton(_inviteDeclineButton);
    }

    private void OpenFriendsList()
    {
        _friendCodeInput  = "";
        _friendsStatusText = "";
        // Busy is set before the task starts, so the first frame of the screen shows "Loading..."
        // instead of the previous list.
        _friendsListBusy  = true;
        // The load is started without awaiting. When it finishes, it replaces _friendsList with a
        // new list and clears the busy flag.
        _ = Task.Run(async () =>
        {
            var list = await FriendsManager.GetFriendsAsync();
            _friendsList     = new List<FriendEntry>(list);
            _friendsListBusy = false;
        });
        // The stage switches at once, so the screen appears while the load runs.
        _stage = GameStage.FriendsList;
    }

    /// <summary>Handles taps on the friends list — back button, action buttons, add-friend button.</summary>
    private bool HandleFriendsListTap(Point pt)
    {
        // Checks run in this order: back, add, then row actions. Returning true marks the tap as
        // consumed.
        if (_friendsBackButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.BoardSelect;
            return true;
        }

        if (_friendsAddConfirmButton?.Contains(pt) == true)
        {
            // Codes shorter than 4 characters after trimming start no search, but the tap still
            // counts as handled.
            string code = _friendCodeInput.Trim().ToUpperInvariant();
            if (code.Length >= 4)
            {
                // The status shows "Searching..." until the task replaces it with the result.
                _friendsListBusy   = true;
                _friendsStatusText = "Searching...";
                _ = Task.Run(async () =>
                {
                    var (userId, name) = await FriendsManager.FindUserByCodeAsync(code);
                    // Each early exit sets a status message and clears the busy flag, so the list
                    // is shown again.
                    if (userId is null)
                    { _friendsStatusText = "Not found. Check the code and try again."; _friendsListBusy = false; return; }
                    if (userId == SupabaseAuth.UserId)
                    { _friendsStatusText = "That's your own code!"; _friendsListBusy = false; return; }
                    // Any existing entry blocks a new request, whether it is an accepted friend or
                    // a pending request in either direction.
                    if (_friendsList.Any(f => f.FriendId == userId))
                    { _friendsStatusText = "Already friends (or request pending)."; _friendsListBusy = false; return; }

                    var (ok, err) = await FriendsManager.SendFriendRequestAsync(userId);
                    // On failure, the manager's error text is shown, or a generic message when it
                    // is null.
                    _friendsStatusText = ok ? $"Friend request sent to {name}!" : err ?? "Error sending request.";
                    // Only on success is the input cleared and the list reloaded, so the new
                    // outgoing request appears.
                    if (ok)
                    {
                        _friendCodeInput = "";
                        var updated = await FriendsManager.GetFriendsAsync();
                        _friendsList = new List<FriendEntry>(updated);
                    }
                    _friendsListBusy = false;
                });
            }
            return true;
        }

        // Bounded by both counts, so a button list longer than the current friends list never
        // indexes past _friendsList.
        for (int fi = 0; fi < _friendActionButtons.Count && fi < _friendsList.Count; fi++)
        {
            if (_friendActionButtons[fi].Contains(pt))
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                // The entry is read before the task starts, so the task works on the tapped friend
                // even if _friendsList is replaced meanwhile.
                var f = _friendsList[fi];
                _friendsListBusy = true;
                _ = Task.Run(async () =>
                {
                    // Only a pending incoming request is accepted. Accepted friends and outgoing
                    // requests both go to RemoveFriendAsync.
                    if (f.Status == "pending" && f.Incoming)
                        await FriendsManager.AcceptFriendRequestAsync(f.RowId, f.FriendId);
                    else
                        await FriendsManager.RemoveFriendAsync(f.FriendId); // handles both cancel and remove

                    // The list is reloaded after either action so rows and buttons reflect the new
                    // status.
                    var updated = await FriendsManager.GetFriendsAsync();
                    _friendsList     = new List<FriendEntry>(updated);
                    _friendsListBusy = false;
                });
                return true;
            }
        }

        // No button matched, so the caller may handle the tap elsewhere.
        return false;
    }
}
