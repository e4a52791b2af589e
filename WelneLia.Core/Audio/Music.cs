/*
 * Keys for the songs AudioManager loads: a menu track, six board tracks and victory music.
 */
namespace WelneLia.Core.Audio;

public enum Music
{
    Menu,
    Board1,
    Board2,
    Board3,
    Board4,
    Board5,
    Board6,
    Victory,
}
