/*
 * Rolls a six-sided die: Next(1, 7) yields 1 to 6, and LastRoll reads 1 before any roll.
 */
namespace WelneLia.Core.Gameplay;

public class Dice
{
    private readonly Random _random;

    public int LastRoll { get; private set; } = 1;

    public Dice(Random? random = null)
    {
        _random = random ?? new Random();
    }

    public int Roll()
    {
        LastRoll = _random.Next(1, 7);
        return LastRoll;
    }
}
