/*
 * One tutorial step; its target, caption and auto-advance check are evaluated again on each call.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Tutorial;

public sealed record TutorialStep(
    TutorialStepId Id,
    GameStage Stage,
    Func<Rectangle?> Target,
    Func<string> Caption,
    Func<bool>? AutoAdvance = null,
    bool TapAnywhere = false,
    bool AdvanceOnTap = true);
