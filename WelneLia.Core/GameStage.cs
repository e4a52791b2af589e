/*
 * Top-level game stages from Login to Playing. Login is the zero value, so an unset GameStage
 * reads as Login.
 */
namespace WelneLia.Core;

public enum GameStage
{
    Login,
    Register,
    Subscribe,
    NameEntry,
    BoardSelect,
    ModeSelect,
    MultiplayerMenu,
    MultiplayerLobby,
    MultiplayerSearching,
    OpponentSelect,
    FriendsList,
    FriendsInvitePicker,
    SpaceDock,
    ShipSelect,
    FlameSelect,
    Playing,
}
