/*
 * Routes taps and typed characters for the settings overlay, name entry, login and registration,
 * the subscription screen and two ship-customisation screens. Each tap handler checks its buttons
 * in a fixed order and returns true once the tap is consumed. Popups and the settings overlay are
 * checked before the screen's own buttons, so they capture taps meant for the screen beneath.
 * Typed characters reach ProcessTextInput through OnTextInput and go to whichever input is active,
 * in a similar priority. Network calls run on Task.Run and report back only by writing busy flags,
 * status strings and _stage, which later frames read.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Rendering;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Auth;
using WelneLia.Core.Audio;

namespace WelneLia.Core;

public partial class Game1 : Game
{
    /// <summary>
    /// Handles a tap while the settings overlay is open. Every path returns true, so nothing under
    /// the overlay ever receives the tap. A tap that hits no control closes the overlay.
    /// </summary>
    private bool HandleSettingsOverlayTap(Point pt)
    {
        // While the family codes popup is showing, it is modal. Only its close button reacts, and
        // every other tap is swallowed without reaching the settings controls behind it.
        if (_showFamilyCodesPopup)
        {
            if (_familyCodesCloseButton?.Contains(pt) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                _showFamilyCodesPopup = false;
            }
            return true;
        }

        if (_settingsCloseButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _settingsOpen = false;
            return true;
        }
        if (_musicVolDownButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // Each tap moves the volume by 0.05. The clamp keeps volume within 0 to 1, and every
            // change is saved at once.
            AudioManager.MusicVolume = Math.Clamp(AudioManager.MusicVolume - 0.05f, 0f, 1f);
            ProgressManager.SaveAudioSettings();
            return true;
        }
        if (_musicVolUpButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            AudioManager.MusicVolume = Math.Clamp(AudioManager.MusicVolume + 0.05f, 0f, 1f);
            ProgressManager.SaveAudioSettings();
            return true;
        }
        if (_sfxVolDownButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            AudioManager.SfxVolume = Math.Clamp(AudioManager.SfxVolume - 0.05f, 0f, 1f);
            ProgressManager.SaveAudioSettings();
            return true;
        }
        if (_sfxVolUpButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            AudioManager.SfxVolume = Math.Clamp(AudioManager.SfxVolume + 0.05f, 0f, 1f);
            ProgressManager.SaveAudioSettings();
            return true;
        }

        // Before switching to NameEntry, this seeds the name buffer with the current player name,
        // so editing starts from the existing name instead of an empty box.
        if (_changeNameButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _settingsOpen = false;
            _nameBuffer = ProgressManager.PlayerName;
            _stage = GameStage.NameEntry;
            return true;
        }
        if (_settingsManageSubButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _settingsOpen = false;
            // This flag records that the Subscribe screen was opened from settings; the back and
            // log-out paths on that screen clear it again.
            _subscribeFromSettings = true;
            _authStatusText = "";
            _stage = GameStage.Subscribe;
            return true;
        }
        if (_settingsFamilyCodesButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _showFamilyCodesPopup = true;
            // The busy flag stays set until the background fetch stores its result. The status is
            // cleared so a message from an earlier attempt is not shown with the new request.
            _familyCodesBusy = true;
            _familyCodesStatus = "";
            // The fetch is not awaited, so the tap returns at once. The popup reads _familyCodes
            // and _familyCodesBusy on later frames and sees the result once the task writes it.
            Task.Run(async () =>
            {
                _familyCodes = await SupabaseAuth.GetFamilyCodesAsync();
                _familyCodesBusy = false;
            });
            return true;
        }
        if (_settingsLogOutButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _settingsOpen = false;
            SupabaseAuth.SignOut();
            // All four input fields are cleared on sign-out, so no email or password from the
            // signed-out account is left filled in on the login screen.
            _inputFields[0] = _inputFields[1] = _inputFields[2] = _inputFields[3] = "";
            _activeField = 0;
            _authStatusText = "";
            _stage = GameStage.Login;
            return true;
        }
        if (_settingsReplayTutorialButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _settingsOpen = false;
            _infoPopup = InfoPopupKind.None;
            _stage = GameStage.BoardSelect;
            _tutorial.Start(1);
            return true;
        }
        if (_settingsUnlockAllButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            ProgressManager.ToggleUnlockAll();
            return true;
        }
        if (_settingsAddCreditsButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            ApplyCheat(1);
            return true;
        }
        if (_settingsAddXpButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            ApplyCheat(2);
            return true;
        }
        // The two numeric entry boxes are not buttons, so their rectangles are rebuilt here from
        // the button positions. Each box is 120 wide and 38 tall and starts 3 px above its button,
        // with a 3 px gap to the button's left edge. For a button at X=500, Y=200 the box covers X
        // 377 to 496 and Y 197 to 234.
        if (_settingsAddCreditsButton != null)
        {
            var creditsField = new Rectangle(_settingsAddCreditsButton.Bounds.X - 120 - 3,
                _settingsAddCreditsButton.Bounds.Y - 3, 120, 38);
            // Tapping a box only gives it focus; ProcessTextInput then sends digits, backspace and
            // Enter to the focused box.
            if (creditsField.Contains(pt)) { _cheatActiveField = 1; return true; }
            // The XP box is built only inside the credits-button check, and the code expects the
            // XP button to exist whenever the credits button does.
            var xpField = new Rectangle(_settingsAddXpButton!.Bounds.X - 120 - 3,
                _settingsAddXpButton.Bounds.Y - 3, 120, 38);
            if (xpField.Contains(pt)) { _cheatActiveField = 2; return true; }
        }
        // A tap on none of the controls closes the overlay and removes focus from both numeric
        // boxes, so later keystrokes no longer go to them.
        _settingsOpen = false;
        _cheatActiveField = 0;
        return true;
    }

    /// <summary>
    /// Confirms the name only when the trimmed buffer is not blank, and stores the trimmed value.
    /// Any other tap, including one on the confirm button with a blank name, reopens the on-screen
    /// keyboard and returns false, leaving the tap unconsumed.
    /// </summary>
    private bool HandleNameEntryTap(Point pt)
    {
        if (_nameEntryConfirmButton?.Contains(pt) == true && _nameBuffer.Trim().Length > 0)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            ProgressManager.SetPlayerName(_nameBuffer.Trim());
            EnterBoardSelectFromOnboarding();
            return true;
        }

        PlatformBridge.ShowKeyboard?.Invoke();
        return false;
    }

    /// <summary>
    /// The login form has two fields: index 0 is the email and index 1 the password, as
    /// SubmitAuthForm reads them. While a request is in flight every tap returns false and changes
    /// nothing.
    /// </summary>
    private bool HandleLoginTap(Point pt)
    {
        if (_authBusy) return false;
        if (_authPrimaryButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            SubmitAuthForm();
            return true;
        }
        if (_authSecondaryButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // The fields are cleared when switching forms because each index means something
            // different on each form: index 0 is the email on Login but the name on Register.
            _inputFields[0] = _inputFields[1] = _inputFields[2] = _inputFields[3] = "";
            _activeField = 0;
            _authStatusText = "";
            _stage = GameStage.Register;
            return true;
        }
        for (int i = 0; i < 2; i++)
        {
            if (LoginFieldBounds(i).Contains(pt))
            {
                _activeField = i;
                PlatformBridge.ShowKeyboard?.Invoke();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The register form uses four fields: name, email, password and an optional agent code. The
    /// busy rule and the field clearing match the login handler.
    /// </summary>
    private bool HandleRegisterTap(Point pt)
    {
        if (_authBusy) return false;
        if (_authPrimaryButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            SubmitAuthForm();
            return true;
        }
        if (_authSecondaryButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _inputFields[0] = _inputFields[1] = _inputFields[2] = _inputFields[3] = "";
            _activeField = 0;
            _authStatusText = "";
            _stage = GameStage.Login;
            return true;
        }
        for (int i = 0; i < 4; i++)
        {
            if (RegisterFieldBounds(i).Contains(pt))
            {
                _activeField = i;
                PlatformBridge.ShowKeyboard?.Invoke();
                return true;
            }
        }
        return false;
    }

    private bool HandleSubscribeTap(Point pt)
    {
        // While the redeem popup is open it is modal. Only submit and cancel react, and every tap
        // is consumed.
        if (_showRedeemCodePopup)
        {
            if (_redeemCodeSubmitButton?.Contains(pt) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                SubmitRedeemCode();
            }
            else if (_redeemCodeCancelButton?.Contains(pt) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                _showRedeemCodePopup = false;
                _redeemCodeInput = "";
                _redeemCodeStatus = "";
            }
            return true;
        }

        if (_subscribeBackButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _subscribeFromSettings = false;
            _authStatusText = "";
            _stage = GameStage.BoardSelect;
            return true;
        }
        if (_subscribeMonthButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // The checkout URL is fetched in the background. If it comes back null, no browser
            // opens and no status message is set.
            _ = Task.Run(async () =>
            {
                string? url = await SupabaseAuth.GetCheckoutUrlAsync("month");
                if (url != null) SupabaseAuth.OpenInBrowser(url);
            });
            return true;
        }
        if (_subscribeYearButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _ = Task.Run(async () =>
            {
                string? url = await SupabaseAuth.GetCheckoutUrlAsync("year");
                if (url != null) SupabaseAuth.OpenInBrowser(url);
            });
            return true;
        }
        if (_familyPlanIntervalButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _familyPlanYearly = !_familyPlanYearly;
            return true;
        }
        if (_familyPlanMinusButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // The kid count is clamped to 2 through 5. For example, minus at 2 stays 2 and plus at
            // 5 stays 5.
            _familyPlanKids = Math.Max(2, _familyPlanKids - 1);
            return true;
        }
        if (_familyPlanPlusButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _familyPlanKids = Math.Min(5, _familyPlanKids + 1);
            return true;
        }
        if (_familyPlanBuyButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // The kid count and interval are copied before Task.Run, so the request uses the
            // values at the moment of the tap even if the player changes them while it runs.
            int selectedKids = _familyPlanKids;
            string interval = _familyPlanYearly ? "year" : "month";
            _ = Task.Run(async () =>
            {
                string? url = await SupabaseAuth.GetFamilyCheckoutUrlAsync(selectedKids, interval);
                if (url != null) SupabaseAuth.OpenInBrowser(url);
            });
            return true;
        }
        if (_redeemCodeOpenButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _showRedeemCodePopup = true;
            _redeemCodeInput = "";
            _redeemCodeStatus = "";
            return true;
        }
        if (_subscribeManageButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _ = Task.Run(async () =>
            {
                string? url = await SupabaseAuth.GetPortalUrlAsync();
                if (url != null) SupabaseAuth.OpenInBrowser(url);
            });
            return true;
        }
        if (_subscribeCheckButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // This sets _authBusy and a status line, which the background check overwrites when it
            // finishes.
            _authBusy = true;
            _authStatusText = "Checking...";
            _ = Task.Run(async () =>
            {
                AccessLevel level = await SupabaseAuth.GetAccessLevelAsync();
                // Any access level other than None counts as access. Server progress, if present,
                // is merged into local progress, saved and applied. The player is then sent to
                // name entry or the board screen.
                if (level != AccessLevel.None)
                {
                    var snap = await SupabaseAuth.LoadProgressAsync();
                    if (snap != null)
                    {
                        ProgressManager.ApplySnapshotReconciling(snap);
                        ProgressManager.Save();
                        ApplyProgressSelections();
                    }
                    if (string.IsNullOrEmpty(ProgressManager.PlayerName))
                        _stage = GameStage.NameEntry;
                    else
                        EnterBoardSelectFromOnboarding();
                }
                // The status is set after routing. It is cleared on success and explains the next
                // step when there is still no access.
                _authStatusText = level == AccessLevel.None ? "Not subscribed yet - complete checkout in your browser." : "";
                _authBusy = false;
            });
            return true;
        }
        if (_subscribeLogOutButton?.Contains(pt) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            SupabaseAuth.SignOut();
            _inputFields[0] = _inputFields[1] = _inputFields[2] = _inputFields[3] = "";
            _activeField = 0;
            _authStatusText = "";
            _subscribeFromSettings = false;
            _stage = GameStage.Login;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Validates and submits the form chosen by _stage. The busy guard stops a second submission
    /// from Enter and the button while one is still running.
    /// </summary>
    private void SubmitAuthForm()
    {
        if (_authBusy) return;
        if (_stage == GameStage.Login)
        {
            string email = _inputFields[0].Trim();
            // The password is not trimmed, so leading and trailing spaces count as part of it,
            // while the email is trimmed.
            string password = _inputFields[1];
            if (email.Length == 0 || password.Length == 0)
            {
                _authStatusText = "Please enter email and password.";
                return;
            }
            _authBusy = true;
            _authStatusText = "Signing in...";
            _ = Task.Run(async () =>
            {
                AuthResult result = await SupabaseAuth.SignInAsync(email, password);
                if (!result.Success)
                {
                    // On failure the service's error text is shown if it gave one, otherwise a
                    // fixed message. Clearing busy lets the player edit and retry.
                    _authStatusText = result.Error ?? "Sign-in failed.";
                    _authBusy = false;
                    return;
                }
                // On success _authBusy stays set until FinishAuthAsync clears it at the very end.
                await FinishAuthAsync();
            });
        }
        else if (_stage == GameStage.Register)
        {
            string name = _inputFields[0].Trim();
            string email = _inputFields[1].Trim();
            string password = _inputFields[2];
            // The agent code is trimmed and may be empty, since it is left out of the
            // required-field check below.
            string agentCode = _inputFields[3].Trim();
            if (name.Length == 0 || email.Length == 0 || password.Length == 0)
            {
                _authStatusText = "Please fill in all fields.";
                return;
            }
            // The length check runs after the empty check, so an empty password gets the fill-in
            // message. A 5-character password such as "abc12" is rejected here.
            if (password.Length < 6)
            {
                _authStatusText = "Password must be at least 6 characters.";
                return;
            }
            _authBusy = true;
            _authStatusText = "Creating account...";
            _ = Task.Run(async () =>
            {
                AuthResult result = await SupabaseAuth.RegisterAsync(name, email, password, agentCode);
                if (!result.Success)
                {
                    _authStatusText = result.Error ?? "Registration failed.";
                    _authBusy = false;
                    return;
                }
                await FinishAuthAsync();
            });
        }
    }

    /// <summary>
    /// Runs after a successful sign-in or registration. If the server has a progress snapshot, it
    /// is reconciled into local progress and saved locally. Otherwise the local snapshot is
    /// uploaded so the account starts with a copy. The player then goes to name entry if no name is
    /// set, or to the board screen, and busy is cleared last.
    /// </summary>
    private async Task FinishAuthAsync()
    {
        await SupabaseAuth.GetAccessLevelAsync();
        ProgressSnapshot? snap = await SupabaseAuth.LoadProgressAsync();
        if (snap != null)
        {
            ProgressManager.ApplySnapshotReconciling(snap);
            ProgressManager.Save();
        }
        else await SupabaseAuth.SaveProgressAsync(ProgressManager.ToSnapshot());
        ApplyProgressSelections();
        if (string.IsNullOrEmpty(ProgressManager.PlayerName))
            _stage = GameStage.NameEntry;
        else
            EnterBoardSelectFromOnboarding();
        _authStatusText = "";
        _authBusy = false;
    }

    /// <summary>
    /// The busy guard keeps Enter and the submit button from sending the same code twice while a
    /// request runs.
    /// </summary>
    private void SubmitRedeemCode()
    {
        if (_redeemCodeBusy) return;
        string code = _redeemCodeInput.Trim();
        // A blank code is rejected locally with a message and never reaches the service.
        if (code.Length == 0) { _redeemCodeStatus = "Enter a code first."; return; }

        _redeemCodeBusy = true;
        _redeemCodeStatus = "Redeeming...";
        _ = Task.Run(async () =>
        {
            (bool success, string? error) = await SupabaseAuth.RedeemFamilyCodeAsync(code);
            if (success)
            {
                // After a successful redeem, the access level is fetched again before the popup
                // closes and the success text is shown.
                await SupabaseAuth.GetAccessLevelAsync();
                _showRedeemCodePopup = false;
                _redeemCodeInput = "";
                _redeemCodeStatus = "";
                _authStatusText = "Code redeemed - Math Game unlocked!";
            }
            else
            {
                // On failure the popup stays open with the entered code, so the player can correct
                // it.
                _redeemCodeStatus = error ?? "That code didn't work.";
            }
            _redeemCodeBusy = false;
        });
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        ProcessTextInput(e.Character);
    }

    /// <summary>
    /// Sends one character to the active input, in priority order: redeem popup, focused numeric
    /// boxes in settings, name entry, multiplayer join code, friend code, then the login or
    /// register fields. Each branch returns, so a character reaches only one input.
    /// </summary>
    private void ProcessTextInput(char c)
    {
        if (_showRedeemCodePopup)
        {
            if (c == '\b')
            {
                // [..^1] drops the last character. The length check keeps backspace on an empty
                // input from throwing.
                if (_redeemCodeInput.Length > 0) _redeemCodeInput = _redeemCodeInput[..^1];
            }
            else if (c == '\r' || c == '\n')
            {
                SubmitRedeemCode();
            }
            else if (!char.IsControl(c) && _redeemCodeInput.Length < 12)
            {
                // Redeem codes are stored in upper case and limited to 12 characters. Control
                // characters other than backspace and Enter are dropped.
                _redeemCodeInput += char.ToUpperInvariant(c);
            }
            return;
        }

        // The numeric boxes accept only digits, at most 8 per box. Backspace and Enter act only on
        // whichever box has focus.
        if (_settingsOpen && _cheatActiveField != 0)
        {
            if (c == '\b')
            {
                if (_cheatActiveField == 1 && _cheatCreditsInput.Length > 0) _cheatCreditsInput = _cheatCreditsInput[..^1];
                else if (_cheatActiveField == 2 && _cheatXpInput.Length > 0) _cheatXpInput = _cheatXpInput[..^1];
            }
            else if (c == '\r' || c == '\n') ApplyCheat(_cheatActiveField);
            else if (char.IsDigit(c))
            {
                if (_cheatActiveField == 1 && _cheatCreditsInput.Length < 8) _cheatCreditsInput += c;
                else if (_cheatActiveField == 2 && _cheatXpInput.Length < 8) _cheatXpInput += c;
            }
            return;
        }

        if (_stage == GameStage.NameEntry)
        {
            if (c == '\r' || c == '\n')
            {
                // Enter with a blank or all-space name does nothing. Otherwise it saves the
                // trimmed name and continues, just like the confirm button.
                if (_nameBuffer.Trim().Length > 0)
                {
                    ProgressManager.SetPlayerName(_nameBuffer.Trim());
                    EnterBoardSelectFromOnboarding();
                }
                return;
            }

            if (c == '\b')
            {
                if (_nameBuffer.Length > 0) _nameBuffer = _nameBuffer[..^1];
                return;
            }

            // Names are capped at 20 characters, and control characters are ignored.
            if (!char.IsControl(c) && _nameBuffer.Length < 20)
            {
                _nameBuffer += c;
            }
            return;
        }

        if (_stage == GameStage.MultiplayerMenu && _mpJoinMode)
        {
            if (c == '\b')
            {
                if (_multiplayerJoinInput.Length > 0) _multiplayerJoinInput = _multiplayerJoinInput[..^1];
            }
            else if (c == '\r' || c == '\n')
            {
                // Enter with at least 4 characters acts as a tap on the centre of the join confirm
                // button. If that button has not been built, Point.Zero is passed instead.
                if (_multiplayerJoinInput.Length >= 4)
                    HandleMultiplayerMenuTap(_mpJoinConfirmButton?.Bounds.Center ?? Point.Zero);
            }
            else if (!char.IsControl(c) && _multiplayerJoinInput.Length < 6)
            {
                _multiplayerJoinInput += char.ToUpperInvariant(c);
            }
            return;
        }

        if (_stage == GameStage.FriendsList)
        {
            if (c == '\b')
            {
                if (_friendCodeInput.Length > 0) _friendCodeInput = _friendCodeInput[..^1];
            }
            else if (c == '\r' || c == '\n')
            {
                // Friend codes need at least 4 characters after trimming before Enter acts. Input
                // is upper-cased and capped at 10 characters.
                if (_friendCodeInput.Trim().Length >= 4)
                    HandleFriendsListTap(_friendsAddConfirmButton?.Bounds.Center ?? Point.Zero);
            }
            else if (!char.IsControl(c) && _friendCodeInput.Length < 10)
            {
                _friendCodeInput += char.ToUpperInvariant(c);
            }
            return;
        }

        bool isAuthStage = _stage == GameStage.Login || _stage == GameStage.Register;
        // On any other stage, typed characters are discarded, as they are while an auth request is
        // running.
        if (!isAuthStage) return;
        if (_authBusy) return;

        int fieldCount = _stage == GameStage.Login ? 2 : 4;

        if (c == '\t')
        {
            // Tab cycles through the fields and wraps around: on Login 0→1→0, on Register 3→0.
            _activeField = (_activeField + 1) % fieldCount;
            return;
        }

        if (c == '\r' || c == '\n')
        {
            // Enter moves to the next field and submits only from the last one, which is field 1
            // on Login and field 3 on Register.
            if (_activeField < fieldCount - 1)
            {
                _activeField++;
                return;
            }
            SubmitAuthForm();
            return;
        }

        if (c == '\b')
        {
            if (_inputFields[_activeField].Length > 0)
                _inputFields[_activeField] = _inputFields[_activeField][..^1];
            return;
        }

        // Each auth field holds at most 80 characters.
        if (!char.IsControl(c) && _inputFields[_activeField].Length < 80)
        {
            _inputFields[_activeField] += c;
        }
    }

    /// <summary>
    /// The info popup gets the first chance at the tap, then the settings overlay, which swallows
    /// every tap while open, then the dock's own buttons.
    /// </summary>
    private bool HandleSpaceDockTap(Point virtualPoint)
    {
        if (HandleInfoPopupTap(virtualPoint)) return true;

        if (_settingsOpen)
        {
            return HandleSettingsOverlayTap(virtualPoint);
        }
        if (_settingsButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _settingsOpen = true;
            return true;
        }
        if (_spaceDockBackButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.BoardSelect;
            return true;
        }
        if (_spaceDockSelectShipButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.ShipSelect;
            return true;
        }
        if (_spaceDockFlameButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.FlameSelect;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same order as the space dock, except that no info popup is checked here.
    /// </summary>
    private bool HandleFlameSelectTap(Point virtualPoint)
    {
        if (_settingsOpen)
        {
            return HandleSettingsOverlayTap(virtualPoint);
        }
        if (_settingsButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _settingsOpen = true;
            return true;
        }
        if (_flameSelectBackButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.SpaceDock;
            return true;
        }

        // Each entry pairs a button with an index that is used for both FlameCatalog.Flames and
        // _flameTextures, so the two must line up.
        foreach (var (btn, idx) in _flameSelectButtons)
        {
            if (!btn.Contains(virtualPoint)) continue;
            AudioManager.PlaySfx(Sfx.ButtonClick);
            FlameSpec spec = FlameCatalog.Flames[idx];
            // An owned flame is selected for free. Otherwise a purchase at spec.Price is tried,
            // and on success the flame is selected the same way.
            if (ProgressManager.IsFlameUnlocked(spec.ContentPath))
            {
                _selectedFlameIndex = idx;
                _playerEngineFlame = _flameTextures[idx];
                ProgressManager.SetSelectedFlame(spec.ContentPath);
            }
            else if (ProgressManager.TryPurchaseFlame(spec.ContentPath, spec.Price))
            {
                _selectedFlameIndex = idx;
                _playerEngineFlame = _flameTextures[idx];
                ProgressManager.SetSelectedFlame(spec.ContentPath);
            }
            else
            {
                // A failed purchase starts a 1.5 flash timer on that flame's button instead of
                // selecting it. The tap is still consumed.
                _flameBuyFlashTimers[idx] = 1.5f;
            }
            return true;
        }
        return false;
    }
}
