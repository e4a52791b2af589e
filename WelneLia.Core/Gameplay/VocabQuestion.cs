namespace WelneLia.Core.Gameplay;

/// <summary>
/// Multiple-choice question: four options, one of them right.
/// </summary>
public class VocabQuestion
{
    public required string Prompt { get; init; }
    public required string[] Options { get; init; }
    public required int CorrectIndex { get; init; }
}
