/*
 * Holds a multiplication question; Generate multiplies the two factors, so 7 and 8 give
 * CorrectAnswer 56.
 */
namespace WelneLia.Core.Gameplay;

public class Question
{
    public required int FactorA { get; init; }
    public required int FactorB { get; init; }
    public required int CorrectAnswer { get; init; }

    public static Question Generate(int factorA, int factorB) =>
        new() { FactorA = factorA, FactorB = factorB, CorrectAnswer = factorA * factorB };
}
