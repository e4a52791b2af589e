/*
 * Keys for the sound effects AudioManager loads. Each value is mapped to one asset path in Load.
 */
namespace WelneLia.Core.Audio;

public enum Sfx
{
    ButtonClick,
    KeypadTap,
    DiceRoll,
    ShipStep,
    QuestionAppears,
    CorrectAnswer,
    WrongAnswer,
    Refueled,
    OutOfFuel,
    JumpTeleport,
    HyperDrive,
    Frozen,
    PlayerWins,
    GameStart,
    AlienTalk1,
    AlienTalk2,
    AlienTalk3,
}
