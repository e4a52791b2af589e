/*
 * Walks a list of tutorial steps. Start activates it, Advance moves to the next step and finishes
 * after the last one, and Finish raises Completed only once. Update drives a pulse timer and each
 * step's auto-advance check. OnTap tells the caller whether a tap reaches the game, is swallowed,
 * or reaches the game and also advances the tutorial.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Tutorial;

public sealed class TutorialManager
{
    private readonly IReadOnlyList<TutorialStep> _steps;

    public bool IsActive { get; private set; }
    public int StepIndex { get; private set; }
    public TutorialStep Current => _steps[StepIndex];
    public int Count => _steps.Count;

    public float Pulse { get; private set; }

    public event Action? Completed;
    public event Action? StepChanged;

    public TutorialManager(IReadOnlyList<TutorialStep> steps) => _steps = steps;

    public void Start(int startIndex = 0)
    {
        // With an empty step list the bounds are inverted, and Math.Clamp throws.
        StepIndex = Math.Clamp(startIndex, 0, _steps.Count - 1);
        Pulse = 0f;
        IsActive = true;
        StepChanged?.Invoke();
    }

    public void Advance()
    {
        if (!IsActive) return;
        if (StepIndex >= _steps.Count - 1) { Finish(); return; }
        StepIndex++;
        StepChanged?.Invoke();
    }

    public void Finish()
    {
        if (!IsActive) return;
        IsActive = false;
        Completed?.Invoke();
    }

    public void Skip() => Finish();

    public void Update(float dt, GameStage stage)
    {
        if (!IsActive) return;
        // Pulse counts seconds and wraps back to zero after 1000.
        Pulse = (Pulse + dt) % 1000f;
        var step = Current;
        if (stage == step.Stage && step.AutoAdvance?.Invoke() == true)
            Advance();
    }

    public TapVerdict OnTap(Point virtualPoint, GameStage stage)
    {
        if (!IsActive) return TapVerdict.PassThrough;
        // A tap on any stage other than the current step's is swallowed and not passed on.
        if (stage != Current.Stage) return TapVerdict.Swallow;
        var step = Current;
        if (step.TapAnywhere) { Advance(); return TapVerdict.Swallow; }
        var target = step.Target();
        if (target is Rectangle r && r.Contains(virtualPoint))
            return step.AdvanceOnTap ? TapVerdict.PassThroughAndAdvance : TapVerdict.PassThrough;
        return TapVerdict.Swallow;
    }
}
