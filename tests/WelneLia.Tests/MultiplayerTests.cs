/*
 * Plays multiplayer, matchmaking, friends and invites through the game's static managers against
 * the in-process backend. Each racer is a separate registered account. As() parks the current
 * racer's ActiveSession, signs the next one in, sets its player name and restores its own session,
 * so one process can play both sides of a game in turn. Reflection sets ActiveSession and the
 * access token directly, for switching racers and imitating a token the server no longer accepts.
 * The shared collection keeps other tests from touching this static state meanwhile.
 */
using System.Reflection;
using WelneLia.Backend;
using WelneLia.Core.Auth;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// Multiplayer, matchmaking, friends and invites through MultiplayerManager and FriendsManager as
/// Game1 calls them. The game holds one player's session in static state, so each step is taken as
/// one racer after another, as on two machines.
/// </summary>
[Collection("stand-in")]
public class MultiplayerTests(StandIn standIn)
{
    /// <summary>
    /// Holds a racer's sign-in, id, friend code and the session it had when another racer took
    /// over.
    /// </summary>
    private sealed class Racer
    {
        public required string Name { get; init; }
        public required string Email { get; init; }
        public string Id { get; set; }
        public string Code { get; set; }
        public MultiplayerSession Session { get; set; }
    }

    /// <summary>
    /// Both are static properties, so SetValue below passes null as the target.
    /// </summary>
    private static readonly PropertyInfo ActiveSession = typeof(MultiplayerManager).GetProperty(nameof(MultiplayerManager.ActiveSession))!;
    private static readonly PropertyInfo AccessToken = typeof(SupabaseAuth).GetProperty(nameof(SupabaseAuth.AccessToken))!;
    private Racer _current;

    private async Task<Racer> NewRacer(string name)
    {
        var racer = new Racer { Name = name, Email = await StandIn.NewPlayer(name) };
        // Access level is fetched before the id and friend code are captured from SupabaseAuth.
        await SupabaseAuth.GetAccessLevelAsync();
        (racer.Id, racer.Code) = (SupabaseAuth.UserId, SupabaseAuth.FriendCode);
        // A new racer starts with no session. As() stores the previous racer's session before
        // clearing it.
        await As(racer);
        return racer;
    }

    /// <summary>Switches the game over to this racer: signed in, with its name and its session.</summary>
    private async Task As(Racer racer)
    {
        // Parking the session first is what lets each racer resume its own game state after a
        // switch.
        if (_current != null) _current.Session = MultiplayerManager.ActiveSession;
        // Every racer registered with the same password in NewPlayer, so signing in again restores
        // a valid token.
        Assert.True((await SupabaseAuth.SignInAsync(racer.Email, "secret1")).Success);
        ProgressManager.SetPlayerName(racer.Name);
        ActiveSession.SetValue(null, racer.Session);
        _current = racer;
    }

    /// <summary>The game still holds a session, but the server no longer takes its token.</summary>
    private static void ExpireToken() => AccessToken.SetValue(null, "expired");

    /// <summary>
    /// One state per slot: the given tile, fuel 12 minus the tile, and finished only on tile 27,
    /// the last of a 28-tile board. For example, States(4, 0) gives slot 0 tile 4 with fuel 8, and
    /// slot 1 tile 0 with fuel 12.
    /// </summary>
    private static MultiplayerPlayerState[] States(params int[] tiles) =>
        tiles.Select(t => new MultiplayerPlayerState { TileIndex = t, Fuel = 12 - t, HasFinished = t == 27 }).ToArray();

    [Fact]
    public async Task RoomCodeGameRunsFromLobbyThroughAlternateTurnsToTheWinnersGameOver()
    {
        var ann = await NewRacer("Ann");
        var (created, code, _) = await MultiplayerManager.CreateSessionAsync("board1", 2, "room_code");
        Assert.True(created);
        Assert.Matches("^[A-HJ-NP-Z2-9]{6}$", code);

        var bob = await NewRacer("Bob");
        // The lower-case code is still accepted. The joiner takes slot 1 and sees both names in
        // slot order.
        Assert.Equal((true, null), await MultiplayerManager.JoinSessionAsync(code.ToLowerInvariant()));
        Assert.Equal(1, MultiplayerManager.ActiveSession.MySlot);
        Assert.Equal(new[] { "Ann", "Bob" }, MultiplayerManager.ActiveSession.PlayerNames);
        // The lobby stays waiting until the host starts the game.
        Assert.Equal("waiting", (await MultiplayerManager.PollLobbyAsync()).Status);

        await As(ann);
        var lobby = await MultiplayerManager.PollLobbyAsync();
        Assert.Equal(("waiting", "Ann", "Bob"), (lobby.Status, lobby.Names[0], lobby.Names[1]));
        Assert.True(await MultiplayerManager.StartGameAsync());
        // The host starts the game and commits its turn. The second argument names slot 1 to move
        // next, and false means the game is not over.
        Assert.True(await MultiplayerManager.CommitTurnAsync(States(4, 0), 1, false));

        await As(bob);
        Assert.Equal("in_progress", (await MultiplayerManager.PollLobbyAsync()).Status);
        var poll = await MultiplayerManager.PollSessionAsync();
        // The first poll after the host's commit reports a change: slot 1 is active on turn 1 and
        // can see the host's tile 4. A second poll with nothing new reports no change.
        Assert.True(poll.Changed);
        Assert.Equal((1, 1), (poll.ActiveSlot, poll.CurrentTurn));
        Assert.Equal(4, poll.PlayerStates[0].TileIndex);
        Assert.True(MultiplayerManager.ActiveSession.IsMyTurn);
        Assert.False((await MultiplayerManager.PollSessionAsync()).Changed);
        Assert.True(await MultiplayerManager.CommitTurnAsync(States(4, 3), 0, false));

        await As(ann);
        poll = await MultiplayerManager.PollSessionAsync();
        // The reply from slot 1 moves the turn count to 2 and hands play back to slot 0.
        Assert.Equal((true, 0, 2), (poll.Changed, poll.ActiveSlot, poll.CurrentTurn));
        Assert.Equal(3, poll.PlayerStates[1].TileIndex);
        // Committing with the game-over flag marks the session completed. The winner shows up as
        // the first slot whose state is finished, here slot 0.
        Assert.True(await MultiplayerManager.CommitTurnAsync(States(27, 3), 0, true));

        await As(bob);
        poll = await MultiplayerManager.PollSessionAsync();
        Assert.Equal("completed", poll.Status);
        Assert.Equal(0, Array.FindIndex(poll.PlayerStates, s => s.HasFinished));
    }

    [Fact]
    public async Task AFullRoomAndAnUnknownCodeAreRefused()
    {
        await NewRacer("Cat");
        var (_, code, _) = await MultiplayerManager.CreateSessionAsync("board1", 2, "room_code");
        await NewRacer("Dan");
        Assert.True((await MultiplayerManager.JoinSessionAsync(code)).Success);

        await NewRacer("Eli");
        var full = await MultiplayerManager.JoinSessionAsync(code);
        Assert.False(full.Success);
        // game_session_players is keyed by session_id and slot, so a third player's row for an
        // occupied slot is refused by the Store. The game passes on the backend's duplicate-key
        // error.
        Assert.Contains("duplicate key", full.Error);
        // An unknown code is refused with this exact message.
        Assert.Equal((false, "Room not found or already started"), await MultiplayerManager.JoinSessionAsync("ZZZZZZ"));
    }

    [Fact]
    public async Task RandomMatchPairsTwoPlayersOfOneBoardAndCancelLeavesTheQueue()
    {
        var fin = await NewRacer("Fin");
        Assert.Equal(MatchmakingResult.Waiting, (await MultiplayerManager.PollMatchmakingAsync("board2")).Result);
        await NewRacer("Gil");
        // Different boards never pair. The second racer waits on board3, then cancelling removes
        // its queue row.
        Assert.Equal(MatchmakingResult.Waiting, (await MultiplayerManager.PollMatchmakingAsync("board3")).Result);
        await MultiplayerManager.CancelMatchmakingAsync();
        Assert.Empty(standIn.Store.Select("matchmaking_queue", r => Store.Text(r["user_id"]) == SupabaseAuth.UserId));

        var hub = await NewRacer("Hub");
        // The third racer polls on board2 and pairs with the first racer, who is still queued. The
        // newcomer takes slot 1, and the names list the first racer before it.
        Assert.Equal(MatchmakingResult.Matched, (await MultiplayerManager.PollMatchmakingAsync("board2")).Result);
        Assert.Equal(1, MultiplayerManager.ActiveSession.MySlot);
        Assert.Equal(new[] { "Fin", "Hub" }, MultiplayerManager.ActiveSession.PlayerNames);

        await As(fin);
        // The first racer's next poll finds the same match from its side, in slot 0. The session
        // id is compared with the one parked for the matcher when As() switched. The game is in
        // progress at once, with no lobby wait.
        Assert.Equal(MatchmakingResult.Matched, (await MultiplayerManager.PollMatchmakingAsync("board2")).Result);
        Assert.Equal(0, MultiplayerManager.ActiveSession.MySlot);
        Assert.Equal(hub.Session.SessionId, MultiplayerManager.ActiveSession.SessionId);
        Assert.Equal("in_progress", (await MultiplayerManager.PollLobbyAsync()).Status);

        await NewRacer("Ida");
        // The earlier board3 entry was cancelled, so a new board3 player has nobody to pair with.
        Assert.Equal(MatchmakingResult.Waiting, (await MultiplayerManager.PollMatchmakingAsync("board3")).Result);
    }

    [Fact]
    public async Task FriendsAreFoundByCodeRequestedAcceptedListedAndRemoved()
    {
        var jay = await NewRacer("Jay");
        var kim = await NewRacer("Kim");
        var lea = await NewRacer("Lea");

        await As(jay);
        // Lookup by friend code ignores surrounding spaces and letter case.
        Assert.Equal((kim.Id, "Kim"), await FriendsManager.FindUserByCodeAsync($" {kim.Code.ToLowerInvariant()} "));
        Assert.Equal((true, null), await FriendsManager.SendFriendRequestAsync(kim.Id));
        // A repeated request is refused. friends is keyed by user_id and friend_id in the Store.
        Assert.False((await FriendsManager.SendFriendRequestAsync(kim.Id)).Success);

        await As(lea);
        Assert.True((await FriendsManager.SendFriendRequestAsync(kim.Id)).Success);

        await As(kim);
        var incoming = await FriendsManager.GetFriendsAsync();
        // Both requests reach the third racer as pending and incoming, with the sender's name and
        // friend code.
        Assert.All(incoming, f => Assert.Equal(("pending", true), (f.Status, f.Incoming)));
        var fromJay = incoming.Single(f => f.FriendId == jay.Id);
        Assert.Equal(("Jay", jay.Code), (fromJay.Name, fromJay.FriendCode));
        ExpireToken();
        // Accepting with a token the server no longer takes returns false. Signing in again gives
        // a valid token for the retry.
        Assert.False(await FriendsManager.AcceptFriendRequestAsync(fromJay.RowId, jay.Id));
        await As(kim);
        Assert.True(await FriendsManager.AcceptFriendRequestAsync(fromJay.RowId, jay.Id));
        // The accepting side lists the still-pending request before the accepted friend.
        Assert.Equal(new[] { "Lea:pending", "Jay:accepted" }, (await FriendsManager.GetFriendsAsync()).Select(f => $"{f.Name}:{f.Status}"));

        await As(jay);
        Assert.True((await FriendsManager.SendFriendRequestAsync(lea.Id)).Success);
        // From the sender's side, the accepted friend and a newly sent outgoing request appear in
        // that order. Removing the friend leaves only the pending one.
        Assert.Equal(new[] { "Kim:accepted", "Lea:pending" }, (await FriendsManager.GetFriendsAsync()).Select(f => $"{f.Name}:{f.Status}"));
        await FriendsManager.RemoveFriendAsync(kim.Id);
        Assert.Equal(new[] { "Lea" }, (await FriendsManager.GetFriendsAsync()).Select(f => f.Name));
    }

    [Fact]
    public async Task AnInviteReachesTheFriendWhoAcceptsAndJoinsOrDeclines()
    {
        var mia = await NewRacer("Mia");
        var ned = await NewRacer("Ned");

        await As(mia);
        Assert.True((await MultiplayerManager.CreateSessionAsync("board1", 2, "friend_invite")).Success);
        string session = MultiplayerManager.ActiveSession.SessionId;
        ExpireToken();
        // An invite sent with an expired token fails. Signing in again makes the same call
        // succeed.
        Assert.False(await FriendsManager.SendInviteAsync(session, ned.Id, "Mia", "board1", 2));
        await As(mia);
        Assert.True(await FriendsManager.SendInviteAsync(session, ned.Id, "Mia", "board1", 2));

        await As(ned);
        // Exactly one pending invite arrives, carrying the sender's name, session, board and
        // player count.
        var invite = Assert.Single(await FriendsManager.GetPendingInvitesAsync());
        Assert.Equal(("Mia", session, "board1", 2), (invite.FromPlayerName, invite.SessionId, invite.BoardId, invite.MaxPlayers));
        // Accepting takes the invite off the pending list. Joining by its session id then gives
        // slot 1 in a friend_invite session.
        await FriendsManager.RespondToInviteAsync(invite.InviteId, "accepted");
        Assert.Empty(await FriendsManager.GetPendingInvitesAsync());
        Assert.Equal((true, null), await MultiplayerManager.JoinByInviteAsync(invite.SessionId));
        Assert.Equal(("friend_invite", 1), (MultiplayerManager.ActiveSession.Mode, MultiplayerManager.ActiveSession.MySlot));

        await As(mia);
        // The host's lobby now lists both players in slot order.
        Assert.Equal(new[] { "Mia", "Ned" }, (await MultiplayerManager.PollLobbyAsync()).Names);
        Assert.True(await FriendsManager.SendInviteAsync(session, ned.Id, "Mia", "board1", 2));
        await As(ned);
        // A declined invite also disappears from the pending list.
        await FriendsManager.RespondToInviteAsync((await FriendsManager.GetPendingInvitesAsync())[0].InviteId, "declined");
        Assert.Empty(await FriendsManager.GetPendingInvitesAsync());
    }

    [Fact]
    public async Task APushTokenIsKeptOnceAndFollowsItsLatestOwner()
    {
        await NewRacer("Ola");
        // push_tokens is keyed by token. Registering it again updates the platform on the one row
        // instead of adding a second.
        await FriendsManager.RegisterPushTokenAsync("device-token-1", "android");
        await FriendsManager.RegisterPushTokenAsync("device-token-1", "ios");
        var pia = await NewRacer("Pia");
        // When another account registers the same device token, the row passes to that account, as
        // the single row below shows.
        await FriendsManager.RegisterPushTokenAsync("device-token-1", "ios");

        var row = Assert.Single(standIn.Store.Select("push_tokens", r => Store.Text(r["token"]) == "device-token-1"));
        Assert.Equal((pia.Id, "ios"), (Store.Text(row["user_id"]), Store.Text(row["platform"])));
    }
}
