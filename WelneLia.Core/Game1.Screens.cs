/*
 * Draws the subscription screen with its Family Plan panel, the redeem-code and family-codes
 * popups, the name entry screen, the credits and XP strip, the board mode picker and the
 * multiplayer menu. Each method rebuilds its UiButton fields with fresh bounds every time it runs,
 * so code reading those fields after a draw sees the rectangles actually painted in that frame.
 * Everything is laid out in virtual coordinates, mostly centred on VirtualWidth / 2 by subtracting
 * half of a measured width. All of it shares _spriteBatch, the two fonts and the _panelLandscape
 * nine-slice, and DrawSubscribeScreen paints the redeem popup last so it overlays the screen.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using WelneLia.Core.Audio;
using WelneLia.Core.Auth;
using WelneLia.Core.Board;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core;

public partial class Game1 : Game
{
    // ---- screen drawer handlers --------------------------------------------

    void DrawSubscribeScreen()
    {
        // The back and check buttons are only created on some frames, so all five fields are reset
        // first; a null field then means the button was not drawn this frame.
        _subscribeMonthButton = null;
        _subscribeYearButton = null;
        _subscribeCheckButton = null;
        _subscribeManageButton = null;
        _subscribeBackButton = null;

        // Both flags test one cached value against different levels, so at most one can be true,
        // and Platinum is checked first in the message branch below.
        bool hasPlatinum = SupabaseAuth.CachedAccessLevel == AccessLevel.Platinum;
        bool hasMathGame = SupabaseAuth.CachedAccessLevel == AccessLevel.MathGameSubscriber;

        if (_subscribeFromSettings)
        {
            _subscribeBackButton = new UiButton { Bounds = new Rectangle(30, 26, 130, 42), Label = "Back" };
            DrawButton(_subscribeBackButton);
        }

        var title = "MATH GAME ACCESS";
        // The null-forgiving operator assumes the display font is already loaded; the title's left
        // edge is screen centre minus half its measured width.
        var titleSize = _displayFont!.MeasureString(title);
        DrawShadowedString(_displayFont, title, new Vector2(VirtualWidth / 2f - titleSize.X / 2f, 90f), AccentCyan);

        if (hasPlatinum)
        {
            var msg = "You have Platinum access - Math Game is included free!";
            // The measured size is scaled by the same 0.9 passed to the draw call, so the centring
            // offset matches the drawn width.
            var msgSize = _font!.MeasureString(msg) * 0.9f;
            DrawShadowedString(_font, msg, new Vector2(VirtualWidth / 2f - msgSize.X / 2f, 148f), new Color(255, 220, 90), 0.9f);
        }
        else if (hasMathGame)
        {
            var msg = "You have an active Math Game subscription.";
            var msgSize = _font!.MeasureString(msg) * 0.9f;
            DrawShadowedString(_font, msg, new Vector2(VirtualWidth / 2f - msgSize.X / 2f, 148f), new Color(140, 255, 190), 0.9f);
        }
        else
        {
            var msg = "Subscribe below to unlock the Math Game.";
            var msgSize = _font!.MeasureString(msg) * 0.9f;
            DrawShadowedString(_font, msg, new Vector2(VirtualWidth / 2f - msgSize.X / 2f, 148f), new Color(160, 180, 220), 0.9f);
        }

        // Worked layout: 260 + 260 + 20 = 540 total, so the monthly button starts at centre minus
        // 270 and the yearly one at that start plus 280.
        int buttonWidthMonth = 260, buttonWidthYear = 260, gap = 20;
        int totalW = buttonWidthMonth + buttonWidthYear + gap;
        int startX = VirtualWidth / 2 - totalW / 2;

        _subscribeMonthButton = new UiButton { Bounds = new Rectangle(startX, 210, buttonWidthMonth, 70), Label = "Monthly\n$1.00 / mo" };
        _subscribeYearButton = new UiButton { Bounds = new Rectangle(startX + buttonWidthMonth + gap, 210, buttonWidthYear, 70), Label = "Yearly  (Save 17%)\n$10.00 / yr" };

        DrawButton(_subscribeMonthButton);
        DrawButton(_subscribeYearButton);

        // "I've subscribed - check again" only matters for someone who is not
        // already subscribed. Not shown to a Platinum member.
        if (!hasMathGame && !hasPlatinum)
        {
            // The button is still created while _authBusy is set, keeping the same bounds; only
            // its label changes to "Checking...".
            _subscribeCheckButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 140, 308, 280, 44), Label = _authBusy ? "Checking..." : "I've subscribed - check again" };
            DrawButton(_subscribeCheckButton);
        }

        // Status text is only drawn when non-empty, at y 362 between the check button (ending at
        // 352) and the Family Plan panel (starting at 396).
        if (!string.IsNullOrEmpty(_authStatusText))
        {
            var statusSize = _font!.MeasureString(_authStatusText) * 0.85f;
            DrawShadowedString(_font, _authStatusText, new Vector2(VirtualWidth / 2f - statusSize.X / 2f, 362f), new Color(255, 180, 80), 0.85f);
        }

        // ---- Family Plan panel -------------------------------------------
        var panelRect = new Rectangle(VirtualWidth / 2 - 220, 396, 440, 118);
        // The panel is 440 wide and centred, spanning y 396 to 514; the tint's alpha of 220 leaves
        // it slightly see-through.
        NineSlice.Draw(_spriteBatch!, _panelLandscape, panelRect, PanelLandscapeCornerInset, new Color(15, 18, 32, 220));

        var fpTitle = "FAMILY PLAN";
        var fpTitleSize = _font!.MeasureString(fpTitle) * 0.85f;
        DrawShadowedString(_font, fpTitle, new Vector2(VirtualWidth / 2f - fpTitleSize.X / 2f, 408f), new Color(180, 150, 255), 0.85f);

        // Billing-interval toggle, top-right of the panel. Width scales with the
        // label text.
        var intervalLabel = _familyPlanYearly ? "Billed yearly" : "Billed monthly";
        // The toggle is at least 100px wide, otherwise the label width plus 24px of padding. It is
        // right-aligned against the panel's inner edge, inset by 16px.
        int intervalW = Math.Max(100, (int)_font.MeasureString(intervalLabel).X + 24);
        // Example: a label measuring 110px gives a width of 134, so the toggle's left edge is
        // panel right minus 150 and its right edge sits 16px inside the panel.
        _familyPlanIntervalButton = new UiButton { Bounds = new Rectangle(panelRect.Right - 16 - intervalW, 404, intervalW, 28), Label = intervalLabel };
        DrawButton(_familyPlanIntervalButton);

        // Minus sits 30px in from the panel's left edge, and plus at Right - 70 with width 40 ends
        // 30px in from the right, so the two mirror each other.
        _familyPlanMinusButton = new UiButton { Bounds = new Rectangle(panelRect.X + 30, 440, 40, 40), Label = "-" };
        _familyPlanPlusButton = new UiButton { Bounds = new Rectangle(panelRect.Right - 70, 440, 40, 40), Label = "+" };
        DrawButton(_familyPlanMinusButton);
        DrawButton(_familyPlanPlusButton);

        // The kid count is shown as stored; this method does not clamp it.
        var kidsLabel = $"{_familyPlanKids} kids";
        var kidsSize = _font.MeasureString(kidsLabel);
        DrawShadowedString(_font, kidsLabel, new Vector2(VirtualWidth / 2f - kidsSize.X / 2f, 436f), Color.White);

        // Invariant culture keeps the decimal separator a dot whatever the system locale is.
        var familyPrice = FamilyPlanPrice(_familyPlanKids, _familyPlanYearly);
        var priceLabel = "$" + familyPrice.ToString("0.00", CultureInfo.InvariantCulture) + " / " + (_familyPlanYearly ? "yr" : "mo");
        var priceSize = _font.MeasureString(priceLabel) * 0.8f;
        DrawShadowedString(_font, priceLabel, new Vector2(VirtualWidth / 2f - priceSize.X / 2f, 462f), new Color(140, 255, 190), 0.8f);

        // Passed the panel's right edge less 20, the same inset the code button below takes from
        // the left edge.
        _familyPlanBuyButton = RightAlignedButton("Get Family Plan", panelRect.Right - 20, 476, 30, 100);
        DrawButton(_familyPlanBuyButton);

        // "Have a code?" sits bottom-left, mirroring "Get Family Plan".
        int redeemW = Math.Max(100, (int)_font.MeasureString("Have a code?").X + 32);
        _redeemCodeOpenButton = new UiButton { Bounds = new Rectangle(panelRect.X + 20, 476, redeemW, 30), Label = "Have a code?" };
        DrawButton(_redeemCodeOpenButton);

        // "Manage / Cancel Subscription" sits just under the Family Plan panel,
        // centred, not tucked inside the panel itself.
        int manageW = Math.Max(100, (int)_font.MeasureString("Manage / Cancel Subscription").X + 32);
        // The manage button is created for every access level, including users with no
        // subscription.
        _subscribeManageButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - manageW / 2, 528, manageW, 34), Label = "Manage / Cancel Subscription" };
        DrawButton(_subscribeManageButton);

        _subscribeLogOutButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 60, 574, 120, 34), Label = "Log Out" };
        DrawButton(_subscribeLogOutButton);

        // Drawn last, so its full-screen dimming and panel paint over every element of this
        // screen.
        if (_showRedeemCodePopup)
            DrawRedeemCodePopup();
    }

    /// <summary>
    /// Base price is 1.00 monthly or 10.00 yearly. Two to five kids use fixed multipliers, e.g. 3
    /// kids yearly gives 10 × 2.61 = 26.10. Every other count falls to the linear default, kids ×
    /// base, so 1 kid costs the base price, 0 gives 0.00, and 6 kids monthly gives 6.00 against
    /// 4.05 for 5.
    /// </summary>
    static float FamilyPlanPrice(int kids, bool yearly)
    {
        var basePrice = yearly ? 10.00f : 1.00f;
        return kids switch
        {
            2 => basePrice * 1.80f,
            3 => basePrice * 2.61f,
            4 => basePrice * 3.36f,
            5 => basePrice * 4.05f,
            _ => kids * basePrice,
        };
    }

    void DrawRedeemCodePopup()
    {
        // A full-screen black fill at alpha 160 dims everything drawn before this popup.
        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 160));

        int panelW = 460, panelH = 220;
        // The panel is fixed at y 250 and 220 tall, so it spans y 250 to 470 regardless of screen
        // height.
        int panelX = VirtualWidth / 2 - panelW / 2, panelY = 250;
        var panelRect = new Rectangle(panelX, panelY, panelW, panelH);
        NineSlice.Draw(_spriteBatch!, _panelLandscape, panelRect, PanelLandscapeCornerInset, Color.White);

        var title = "REDEEM FAMILY CODE";
        var titleSize = _displayFont!.MeasureString(title) * 0.6f;
        DrawShadowedString(_displayFont, title, new Vector2(VirtualWidth / 2f - titleSize.X / 2f, panelY + 18), new Color(180, 150, 255), 0.6f);

        var fieldRect = new Rectangle(panelX + 40, panelY + 68, panelW - 80, 44);
        NineSlice.Draw(_spriteBatch!, _panelLandscape, fieldRect, PanelLandscapeCornerInset, null);
        // Blink cycle: the fractional part of _elapsedSeconds below 0.6 shows the underscore, e.g.
        // 3.4s shows it and 3.75s hides it, so the cursor is visible 60% of each second.
        bool cursorOn = (_elapsedSeconds % 1.0f) < 0.6f;
        string display = _redeemCodeInput + (cursorOn ? "_" : "");
        // The text's top is placed 10px above the field's vertical centre.
        _spriteBatch!.DrawString(_font!, display, new Vector2(fieldRect.X + 14, fieldRect.Center.Y - 10), AccentCyan);

        if (!string.IsNullOrEmpty(_redeemCodeStatus))
        {
            var statusSize = _font!.MeasureString(_redeemCodeStatus) * 0.75f;
            DrawShadowedString(_font, _redeemCodeStatus, new Vector2(VirtualWidth / 2f - statusSize.X / 2f, panelY + 122), new Color(255, 180, 80), 0.75f);
        }

        // The buttons sit 50px above the panel's bottom edge.
        _redeemCodeSubmitButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 130, panelY + panelH - 50, 120, 36), Label = _redeemCodeBusy ? "..." : "Redeem" };
        DrawButton(_redeemCodeSubmitButton);

        _redeemCodeCancelButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 + 10, panelY + panelH - 50, 120, 36), Label = "Cancel" };
        DrawButton(_redeemCodeCancelButton);
    }

    /// <summary>
    /// Content follows a fixed priority: the loading text while busy, otherwise a message when
    /// there are no codes, otherwise one row per code.
    /// </summary>
    void DrawFamilyCodesPopup()
    {
        FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(0, 0, 0, 160));

        int panelW = 480;
        int panelH = 420;
        int panelX = VirtualWidth / 2 - panelW / 2, panelY = 150;
        var panelRect = new Rectangle(panelX, panelY, panelW, panelH);
        NineSlice.Draw(_spriteBatch!, _panelLandscape, panelRect, PanelLandscapeCornerInset, Color.White);

        var title = "YOUR FAMILY CODES";
        var titleSize = _displayFont!.MeasureString(title) * 0.6f;
        DrawShadowedString(_displayFont, title, new Vector2(VirtualWidth / 2f - titleSize.X / 2f, panelY + 18), new Color(180, 150, 255), 0.6f);

        float y = panelY + 60;
        if (_familyCodesBusy)
        {
            DrawShadowedString(_font!, "Loading...", new Vector2(panelX + 40, y), new Color(180, 195, 235), 0.85f);
        }
        else if (_familyCodes.Length == 0)
        {
            // When no status text is set, a default explanation is shown; otherwise the status
            // text itself fills the empty list.
            var msg = string.IsNullOrEmpty(_familyCodesStatus) ? "No Family Plan codes yet - buy a Family Plan on the Subscribe screen to get some." : _familyCodesStatus;
            // Lines wrap to panelW - 80 = 400px and step down 22px each, starting at panelY + 60.
            foreach (var line in WrapText(_font!, msg, panelW - 80))
            {
                DrawShadowedString(_font!, line, new Vector2(panelX + 40, y), new Color(190, 200, 235), 0.85f);
                y += 22;
            }
        }
        else
        {
            foreach (var entry in _familyCodes)
            {
                // Revoked is checked before Redeemed, so a code flagged both ways reads
                // "Cancelled" in grey.
                var status = entry.Revoked ? "Cancelled" : (entry.Redeemed ? "Redeemed" : "Unused");
                var statusColour = entry.Revoked ? new Color(150, 150, 150) : (entry.Redeemed ? new Color(140, 255, 190) : AccentCyan);
                // The code is left-aligned 40px inside the panel and its status right-aligned 40px
                // inside the right edge, on 30px rows; from panelY + 60, about ten rows fit above
                // the Close button's top at panelY + 368.
                _spriteBatch!.DrawString(_font!, entry.Code, new Vector2(panelX + 40, y), Color.White);
                var statusSize = _font!.MeasureString(status);
                _spriteBatch.DrawString(_font!, status, new Vector2(panelX + panelW - 40 - statusSize.X, y), statusColour);
                y += 30;
            }
        }

        _familyCodesCloseButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 80, panelY + panelH - 52, 160, 36), Label = "Close" };
        DrawButton(_familyCodesCloseButton);
    }

    void DrawNameEntryScreen()
    {
        // The title is centred at y 120 using its full-scale measured width.
        var titleSize = _displayFont!.MeasureString("WHAT'S YOUR NAME?");
        DrawShadowedString(_displayFont, "WHAT'S YOUR NAME?", new Vector2(VirtualWidth / 2f - titleSize.X / 2f, 120f), AccentCyan);

        const string subtitle = "Type your name and press Enter or Continue";
        float subtitleWidth = MeasureLabelWidth(_font!, subtitle, 1.5f);
        DrawLabel(_font!, subtitle, new Vector2(VirtualWidth / 2f - subtitleWidth / 2f, 188f),
            new Color(160, 180, 220), 1.5f);

        // Name field box.
        int fieldW = 480, fieldH = 58;
        int fieldX = VirtualWidth / 2 - fieldW / 2;
        const int fieldY = 240;
        DrawRoundedPanel(new Rectangle(fieldX, fieldY, fieldW, fieldH),
            new Color(10, 14, 34), new Color(80, 160, 240), 8, 2);

        // When the cursor flag is off a space is appended instead of the bar, so there is always
        // one trailing character in the text.
        string displayText = _nameBuffer + (_nameCursorVisible ? "|" : " ");
        var fieldTextSize = _displayFont!.MeasureString(displayText) * 0.8f;
        // The text is centred both ways inside the 480×58 field using its 0.8-scaled measured
        // size.
        DrawShadowedString(_displayFont, displayText,
            new Vector2(fieldX + (fieldW - fieldTextSize.X) / 2f, fieldY + (fieldH - fieldTextSize.Y) / 2f),
            Color.White, 0.8f);

        // Trim makes a whitespace-only buffer count as no name.
        bool hasName = _nameBuffer.Trim().Length > 0;
        // The button object and its bounds are created even when no name is typed; only its
        // appearance differs below.
        _nameEntryConfirmButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 110, 330, 220, 52), Label = "Continue" };
        if (hasName)
            DrawButton(_nameEntryConfirmButton);
        else
        {
            // The disabled look is a dark grey panel with dim text painted directly, bypassing
            // DrawButton.
            NineSlice.Draw(_spriteBatch!, _panelLandscape, _nameEntryConfirmButton.Bounds, PanelLandscapeCornerInset, new Color(60, 65, 80));
            var lw = _font!.MeasureString("Continue").X;
            // The label is centred horizontally and placed at a fixed y of 352 inside the 330 to
            // 382 button.
            _spriteBatch.DrawString(_font!, "Continue",
                new Vector2(VirtualWidth / 2f - lw / 2f, 352f), new Color(80, 85, 110));
        }
    }

    // Paints the credit coin and the credits and XP figures centred at
    // `y`, recording each figure's hit box as it goes.
    void DrawCreditsXpStrip(int y)
    {
        var creditsText = ProgressManager.LasCredits.ToString();
        var xpText = $"XP: {ProgressManager.TotalXp}";
        float creditsWidth = _font!.MeasureString(creditsText).X;
        float xpWidth = _font.MeasureString(xpText).X;
        const int gap = 36;
        float coinRight = 50; // 44px coin + 6px gap
        // Worked layout: credits text 60px wide and XP text 100px give 50 + 60 + 36 + 100 = 246,
        // so drawing starts at centre minus 123.
        float totalWidth = coinRight + creditsWidth + gap + xpWidth;
        float startX = VirtualWidth / 2f - totalWidth / 2f;
        const int iconSize = 44;
        // The icon top is y - 22 + 10 = y - 12, so the 44px coin spans y - 12 to y + 32.
        int iconY = y - iconSize / 2 + 10;

        _spriteBatch!.Draw(_lasCoinIcon, new Rectangle((int)startX, iconY, iconSize, iconSize), Color.White);

        const float labelSize = 1.0f;
        float textY = y + 2;
        DrawShadowedString(_font, creditsText, new Vector2(startX + iconSize + 6, textY), new Color(255, 220, 100), labelSize);
        DrawShadowedString(_font, xpText, new Vector2(startX + iconSize + 6 + creditsWidth + gap, textY), new Color(120, 200, 255), labelSize);

        const int hitHeight = 40;
        int hitY = y - 10;
        // The credits box spans the coin and the number; the XP box starts 20px after the credits
        // text, 16px ahead of the XP text, and its width of xpWidth + 16 ends exactly where that
        // text ends. Both cover y - 10 to y + 30.
        _creditsHitbox = new Rectangle((int)startX, hitY, (int)(coinRight + creditsWidth), hitHeight);
        _xpHitbox = new Rectangle((int)(startX + iconSize + 6 + creditsWidth + 20), hitY, (int)(xpWidth + 16), hitHeight);
    }

    void DrawModeSelectMenu()
    {
        // Without a pending board the stage is sent back to board selection and nothing is drawn
        // this frame.
        if (_pendingBoardSpec is null)
        {
            _stage = GameStage.BoardSelect;
            return;
        }

        _modeSelectBackButton = new UiButton { Bounds = new Rectangle(30, 26, 130, 42), Label = "Back" };
        DrawButton(_modeSelectBackButton);

        // The board's thumbnail, found by its catalogue slot.
        int boardIndex = BoardCatalog.Boards.ToList().FindIndex(b => b.Id == _pendingBoardSpec.Id);
        if (boardIndex >= 0 && boardIndex < _boardThumbnails.Length)
        {
            var thumb = _boardThumbnails[boardIndex];
            if (thumb is not null)
            {
                var thumbRect = new Rectangle(VirtualWidth / 2 - 210, 110, 420, 236);
                _spriteBatch!.Draw(thumb, thumbRect, Color.White);
                // Four 3px strips paint a cyan frame just inside the thumbnail's edges.
                FillRect(new Rectangle(thumbRect.X, thumbRect.Y, thumbRect.Width, 3), new Color(110, 210, 255));
                FillRect(new Rectangle(thumbRect.X, thumbRect.Bottom - 3, thumbRect.Width, 3), new Color(110, 210, 255));
                FillRect(new Rectangle(thumbRect.X, thumbRect.Y, 3, thumbRect.Height), new Color(110, 210, 255));
                FillRect(new Rectangle(thumbRect.Right - 3, thumbRect.Y, 3, thumbRect.Height), new Color(110, 210, 255));
            }
        }

        var boardTitleSize = _displayFont!.MeasureString(_pendingBoardSpec.Title) * 0.75f;
        DrawShadowedString(_displayFont, _pendingBoardSpec.Title, new Vector2(VirtualWidth / 2f - boardTitleSize.X / 2f, 360f), AccentCyan, 0.75f);

        float subWidth = MeasureLabelWidth(_font!, _pendingBoardSpec.Subtitle, 1.5f);
        DrawLabel(_font!, _pendingBoardSpec.Subtitle, new Vector2(VirtualWidth / 2f - subWidth / 2f, 400f),
            new Color(180, 195, 235), 1.5f);

        float chooseWidth = MeasureLabelWidth(_font!, "Choose Mode", 2.0f);
        DrawLabel(_font!, "Choose Mode", new Vector2(VirtualWidth / 2f - chooseWidth / 2f, 444f), new Color(160, 180, 220), 2.0f);

        // Two 280px buttons and a 40px gap make 600px, so the row starts at centre minus 300.
        int buttonWidth = 280, buttonHeight = 90, modeSelectGap = 40;
        int totalWidth = buttonWidth * 2 + modeSelectGap;
        int modeStartX = VirtualWidth / 2 - totalWidth / 2;

        _modeSelectSingleButton = new UiButton { Bounds = new Rectangle(modeStartX, 478, buttonWidth, buttonHeight), Label = "Single Player" };
        _modeSelectMultiButton = new UiButton { Bounds = new Rectangle(modeStartX + buttonWidth + modeSelectGap, 478, buttonWidth, buttonHeight), Label = "Multiplayer" };
        DrawButton(_modeSelectSingleButton);
        DrawButton(_modeSelectMultiButton);
    }

    void DrawMultiplayerMenuScreen()
    {
        // The screen has two states: a room-code entry view when _mpJoinMode is set, and the card
        // menu otherwise.
        _mpBackButton = new UiButton { Bounds = new Rectangle(30, 26, 130, 42), Label = "Back" };
        DrawButton(_mpBackButton);

        var titleSize = _displayFont!.MeasureString("Multiplayer") * 0.85f;
        DrawShadowedString(_displayFont, "Multiplayer", new Vector2(VirtualWidth / 2f - titleSize.X / 2f, 36f), AccentCyan, 0.85f);

        if (_mpJoinMode)
        {
            var enterCodeWidth = _font!.MeasureString("Enter Room Code").X;
            _spriteBatch!.DrawString(_font!, "Enter Room Code", new Vector2(VirtualWidth / 2f - enterCodeWidth / 2f, 140), new Color(180, 195, 235));
            var inputRect = new Rectangle(VirtualWidth / 2 - 180, 175, 360, 46);
            // Only the displayed copy is uppercased; _multiplayerJoinInput itself is left
            // unchanged.
            DrawAuthField(inputRect, "", _multiplayerJoinInput.ToUpperInvariant(), isPassword: false, active: true);
            _mpJoinConfirmButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 100, 240, 200, 44), Label = "Join" };
            DrawButton(_mpJoinConfirmButton);

            if (!string.IsNullOrEmpty(_multiplayerStatusText))
            {
                var statusWidth = _font!.MeasureString(_multiplayerStatusText).X;
                _spriteBatch.DrawString(_font!, _multiplayerStatusText, new Vector2(VirtualWidth / 2f - statusWidth / 2f, 296), new Color(220, 120, 90));
            }
        }
        else
        {
            // Card row is 852px wide: three 260px cards with 36px gaps.
            int cardWidth = 260, cardGap = 36;
            int totalWidth = cardWidth * 3 + cardGap * 2;
            // Half of 852 puts the first card at centre minus 426; the third card starts two
            // card-plus-gap steps (592px) later.
            int menuStartX = VirtualWidth / 2 - totalWidth / 2;
            _mpCreateButton = new UiButton { Bounds = new Rectangle(menuStartX, 180, cardWidth, 100), Label = "Create Game" };
            _mpJoinButton = new UiButton { Bounds = new Rectangle(menuStartX + cardWidth + cardGap, 180, cardWidth, 100), Label = "Join Game" };
            _mpRandomButton = new UiButton { Bounds = new Rectangle(menuStartX + (cardWidth + cardGap) * 2, 180, cardWidth, 100), Label = "Random Match" };

            DrawButton(_mpCreateButton);
            DrawButton(_mpJoinButton);
            DrawButton(_mpRandomButton);

            const int friendsW = 556;
            _mpFriendsButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - friendsW / 2, 330, friendsW, 100), Label = "Invite Friends" };
            DrawButton(_mpFriendsButton);

            var friendsSubtitle = "Send invites to your friends list";
            var friendsSubWidth = _font!.MeasureString(friendsSubtitle).X * 0.8f;
            // The offset is the half-width of the 0.8-scaled text.
            _spriteBatch!.DrawString(_font!, friendsSubtitle, new Vector2(VirtualWidth / 2f - friendsSubWidth / 2f, 440), new Color(140, 155, 185), 0f, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);

            // Card subtitles (two lines each), captioned centred under their card.
            var cardSubtitles = new[] { "Share a code\nwith a friend", "Enter a friend's\nroom code", "Match with a\nrandom player" };
            var cardButtons = new[] { _mpCreateButton, _mpJoinButton, _mpRandomButton };
            // The subtitle and button arrays are matched by index. Each card's lines start 10px
            // below its bottom edge, which is y 280, and step 22px, so they sit at y 290 and 312,
            // centred on the card at 0.8 scale.
            for (int i = 0; i < cardButtons.Length; i++)
            {
                var card = cardButtons[i];
                var lines = cardSubtitles[i].Split('\n');
                for (int line = 0; line < lines.Length; line++)
                {
                    var lineWidth = _font!.MeasureString(lines[line]).X * 0.8f;
                    _spriteBatch.DrawString(_font!, lines[line], new Vector2(card.Bounds.Center.X - lineWidth / 2f, card.Bounds.Bottom + 10 + line * 22), new Color(140, 155, 185), 0f, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);
                }
            }

            // This status line at y 350 falls inside the Invite Friends button's 330 to 430 area
            // and is drawn after it, so it paints on top.
            if (!string.IsNullOrEmpty(_multiplayerStatusText))
            {
                var statusWidth = _font!.MeasureString(_multiplayerStatusText).X;
                _spriteBatch.DrawString(_font!, _multiplayerStatusText, new Vector2(VirtualWidth / 2f - statusWidth / 2f, 350), new Color(220, 200, 100));
            }
        }
    }
}
