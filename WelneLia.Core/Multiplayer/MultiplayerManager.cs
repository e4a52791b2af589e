/*
 * Keeps one process-wide multiplayer session in memory and in a JSON file, and talks to a Supabase
 * REST and edge-function backend through one shared HttpClient. Create, join and matchmaking calls
 * each build a new ActiveSession from server replies and save it, and LoadSession reads that file
 * back on a later run. The lobby and turn polls then refresh that same ActiveSession.
 * CommitTurnAsync raises the turn counter that PollSessionAsync compares against to spot another
 * player's move. Every request goes through BuildAuthRequest and so carries the current access
 * token, and most failures come back as result values rather than exceptions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelneLia.Core.Auth;
using WelneLia.Core.Gameplay;

namespace WelneLia.Core.Multiplayer;

/// <summary>
/// Manages online multiplayer sessions via Supabase.
/// Supports 2–4 players, all on the same board.
///
/// Typical flow:
///   Room Code  → CreateSessionAsync() → share joinCode → each player: JoinSessionAsync(code)
///   Matchmaking → PollMatchmakingAsync() → when Matched == true, session is ready
///   Friend/Invite → CreateSessionAsync() → friend: JoinByInviteAsync(sessionId)
///
///   Lobby screen polls PollLobbyAsync() until status becomes "in_progress"
///   Gameplay screen polls PollSessionAsync() until it becomes your turn
/// </summary>
public static class MultiplayerManager
{
	/// <summary>
	/// Base address for every request; the environment variable replaces the built-in default when
	/// it is set.
	/// </summary>
	static readonly string Url = Environment.GetEnvironmentVariable("WELNELIA_BACKEND_URL") ?? "https://example-project.supabase.example";
	/// <summary>
	/// Sent as the apikey header on every request, next to the user's bearer token.
	/// </summary>
	const string AnonKey  = "YOUR_SUPABASE_ANON_KEY";
	/// <summary>
	/// One client is shared by all calls; each request message is built fresh and disposed after
	/// sending, while the client itself lives for the whole process.
	/// </summary>
	static readonly HttpClient Http = new HttpClient();

	/// <summary>
	/// The saved session sits under the user's local application data folder, so it survives
	/// restarts until ClearSession deletes it.
	/// </summary>
	static readonly string SessionPath = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"JalbeNo", "session.json");

	/// <summary>
	/// Case-insensitive reads let the row classes match keys whatever their casing, and null
	/// properties are left out when the session file is written.
	/// </summary>
	static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
	{
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull
	};

	// ── Public active session ─────────────────────────────────────────────────

	public static MultiplayerSession ActiveSession { get; private set; }

	// ── Session persistence ───────────────────────────────────────────────────

	public static void LoadSession()
	{
		// Any read or parse failure leaves no session rather than a half-read one, while a missing
		// file keeps whatever ActiveSession already holds.
		try
		{
			if (!File.Exists(SessionPath)) return;
			ActiveSession = JsonSerializer.Deserialize<MultiplayerSession>(
				File.ReadAllText(SessionPath), Opts);
		}
		catch { ActiveSession = null; }
	}

	/// <summary>
	/// Write errors are swallowed, so a failed save leaves the in-memory session working but not
	/// restorable on the next run.
	/// </summary>
	public static void SaveSession()
	{
		if (ActiveSession == null) return;
		try
		{
			// Creates the folder chain on first save, since WriteAllText needs the folder to
			// exist.
			Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
			File.WriteAllText(SessionPath, JsonSerializer.Serialize(ActiveSession, Opts));
		}
		catch { }
	}

	/// <summary>
	/// Memory is cleared before the file delete, so a failed delete still leaves no active session
	/// in this run, though a leftover file would be read by the next LoadSession.
	/// </summary>
	public static void ClearSession()
	{
		ActiveSession = null;
		try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
	}

	// ── Create session (room code or invite) ──────────────────────────────────

	/// <summary>
	/// Creates a new Supabase game session. Returns the room code on success.
	/// maxPlayers: 2–4, mode: "room_code" | "friend_invite" | "matchmaking".
	/// </summary>
	public static async Task<(bool Success, string JoinCode, string Error)>
		CreateSessionAsync(string boardId, int maxPlayers = 2, string mode = "room_code")
	{
		// Checked first, so no request is sent without a user id for host_user_id and the player
		// row.
		if (!SupabaseAuth.IsAuthenticated)
			return (false, null, "Not signed in");

		// Out-of-range counts are pulled into 2–4 rather than rejected: 1 becomes 2 and 7 becomes
		// 4.
		maxPlayers = Math.Clamp(maxPlayers, 2, 4);

		try
		{
			var joinCode = GenerateJoinCode();

			// Initial player state for all slots
			var defaultState = new { tile_index = 0, fuel = 6, frozen_next_turn = false, has_finished = false };
			// With maxPlayers 3 this gives three identical entries of tile 0, fuel 6, not frozen
			// and not finished, serialized as a JSON array.
			var turnState = Enumerable.Repeat(defaultState, maxPlayers).ToArray();

			// Request bodies are serialized without Opts, so the snake_case property names go out
			// exactly as written.
			var body = JsonSerializer.Serialize(new
			{
				join_code          = joinCode,
				board_id           = boardId,
				mode               = mode,
				status             = "waiting",
				host_user_id       = SupabaseAuth.UserId,
				max_players        = maxPlayers,
				current_turn       = 0,
				active_player_slot = 0,
				// store full state array in turn_state_json column (jsonb)
				turn_state_json    = turnState
			});

			// return=representation asks the backend to send back the inserted row, which is where
			// the new session id comes from.
			using var sessReq = BuildAuthRequest(HttpMethod.Post,
				$"{Url}/rest/v1/game_sessions", body,
				("Prefer", "return=representation"));
			using var sessResp = await Http.SendAsync(sessReq);

			var sessRespBody = await sessResp.Content.ReadAsStringAsync();
			if (!sessResp.IsSuccessStatusCode)
				return (false, null, TryExtractError(sessRespBody));

			// The reply is an array even for a single insert; only the first row's id is used.
			var rows    = JsonSerializer.Deserialize<SessionRow[]>(sessRespBody, Opts);
			var sessionId = rows?.FirstOrDefault()?.Id;
			if (sessionId == null) return (false, null, "No session ID returned");

			// Insert host player row (slot 0)
			var playerBody = JsonSerializer.Serialize(new
			{
				session_id      = sessionId,
				slot            = 0,
				user_id         = SupabaseAuth.UserId,
				player_name     = GetLocalPlayerName(),
				ship_id         = ProgressManager.SelectedShipId,
				flame_id        = ProgressManager.SelectedFlameId
			});

			// return=minimal skips the echoed row because nothing from it is read.
			using var pReq = BuildAuthRequest(HttpMethod.Post,
				$"{Url}/rest/v1/game_session_players", playerBody,
				("Prefer", "return=minimal"));
			// A refused host player-row insert fails the create, so no session is saved without
			// slot 0 on the server.
			using var pResp = await Http.SendAsync(pReq);
			if (!pResp.IsSuccessStatusCode)
				return (false, null, TryExtractError(await pResp.Content.ReadAsStringAsync()));

			// Only the host's own slot is filled locally; the other slots stay null until
			// PollLobbyAsync fetches the players who joined.
			var names     = new string[maxPlayers]; names[0]     = GetLocalPlayerName();
			var shipIds   = new string[maxPlayers]; shipIds[0]   = ProgressManager.SelectedShipId;
			var flameIds  = new string[maxPlayers]; flameIds[0]  = ProgressManager.SelectedFlameId;

			// The host always takes slot 0, matching the player row inserted above.
			ActiveSession = new MultiplayerSession
			{
				SessionId    = sessionId,
				JoinCode     = joinCode,
				BoardId      = boardId,
				Mode         = mode,
				MySlot       = 0,
				TotalSlots   = maxPlayers,
				PlayerNames    = names,
				PlayerShipIds  = shipIds,
				PlayerFlameIds = flameIds,
				PlayerStates   = DefaultStates(maxPlayers)
			};
			// Saved only after both inserts succeed, so a failed create returns early and never
			// overwrites a previously saved session file.
			SaveSession();

			return (true, joinCode, null);
		}
		catch (Exception ex) { return (false, null, ex.Message); }
	}

	// ── Join session via room code ────────────────────────────────────────────

	/// <summary>Join an existing session by room code. Assigns the next free slot.</summary>
	public static async Task<(bool Success, string Error)> JoinSessionAsync(string joinCode)
	{
		if (!SupabaseAuth.IsAuthenticated)
			return (false, "Not signed in");

		try
		{
			// Find session by code
			using var getReq = BuildAuthRequest(HttpMethod.Get,
				$"{Url}/rest/v1/game_sessions?join_code=eq.{Uri.EscapeDataString(joinCode.ToUpperInvariant())}&status=eq.waiting&select=id,board_id,host_user_id,max_players");
			// The typed code is upper-cased, so "ab12cd" finds a room created as "AB12CD". Only
			// waiting sessions are matched, so a room that has started reads as not found.
			using var getResp = await Http.SendAsync(getReq);

			var getRespBody = await getResp.Content.ReadAsStringAsync();
			if (!getResp.IsSuccessStatusCode)
				return (false, TryExtractError(getRespBody));

			var rows    = JsonSerializer.Deserialize<SessionRow[]>(getRespBody, Opts);
			var session = rows?.FirstOrDefault();
			if (session == null)
				return (false, "Room not found or already started");

			var sessionId  = session.Id;
			// A row with no board_id falls back to board1 so the join can still go ahead.
			var boardId    = session.BoardId ?? "board1";
			if (sessionId == null) return (false, "Invalid session data");

			// The upper-cased code is stored on the joined session, the same form the host
			// generated.
			return await JoinSessionInternalAsync(sessionId, boardId, joinCode.ToUpperInvariant(), "room_code", session.MaxPlayers);
		}
		catch (Exception ex) { return (false, ex.Message); }
	}

	// ── Join by direct session id (friend invite) ─────────────────────────────

	public static async Task<(bool Success, string Error)> JoinByInviteAsync(string sessionId)
	{
		if (!SupabaseAuth.IsAuthenticated)
			return (false, "Not signed in");

		try
		{
			// A null id is sent as an empty value instead of making EscapeDataString throw.
			using var getReq = BuildAuthRequest(HttpMethod.Get,
				$"{Url}/rest/v1/game_sessions?id=eq.{Uri.EscapeDataString(sessionId ?? "")}&status=eq.waiting&select=id,board_id,max_players");
			using var getResp = await Http.SendAsync(getReq);

			var getRespBody = await getResp.Content.ReadAsStringAsync();
			if (!getResp.IsSuccessStatusCode)
				return (false, TryExtractError(getRespBody));

			var rows    = JsonSerializer.Deserialize<SessionRow[]>(getRespBody, Opts);
			var session = rows?.FirstOrDefault();
			if (session == null)
				return (false, "Session not found or already started");

			// Invite joins store no join code but share the slot-claim path used by room-code
			// joins.
			return await JoinSessionInternalAsync(session.Id, session.BoardId ?? "board1", null, "friend_invite", session.MaxPlayers);
		}
		catch (Exception ex) { return (false, ex.Message); }
	}

	// ── Shared joiner logic ───────────────────────────────────────────────────

	static async Task<(bool, string)> JoinSessionInternalAsync(
		string sessionId, string boardId, string joinCode, string mode, int maxPlayers)
	{
		// Find lowest free slot ≥ 1
		using var slotReq = BuildAuthRequest(HttpMethod.Get,
			$"{Url}/rest/v1/game_session_players?session_id=eq.{sessionId}&select=slot&order=slot");
		using var slotResp = await Http.SendAsync(slotReq);

		// Starts at 1 because slot 0 belongs to the host. If the lookup fails or every slot from 1
		// up is taken, the player still tries slot 1 and the insert below decides.
		var mySlot = 1;
		if (slotResp.IsSuccessStatusCode)
		{
			var slotBody = await slotResp.Content.ReadAsStringAsync();
			var takenRows = JsonSerializer.Deserialize<PlayerRow[]>(slotBody, Opts);
			var taken    = takenRows?.Select(p => p.Slot).ToHashSet() ?? new HashSet<int>();
			// Example: taken slots {0, 1, 3} with maxPlayers 4 gives i=1 taken, then i=2 free, so
			// mySlot is 2.
			for (int i = 1; i < maxPlayers; i++)
				if (!taken.Contains(i)) { mySlot = i; break; }
		}

		var playerBody = JsonSerializer.Serialize(new
		{
			session_id  = sessionId,
			slot        = mySlot,
			user_id     = SupabaseAuth.UserId,
			player_name = GetLocalPlayerName(),
			ship_id     = ProgressManager.SelectedShipId,
			flame_id    = ProgressManager.SelectedFlameId
		});

		using var pReq = BuildAuthRequest(HttpMethod.Post,
			$"{Url}/rest/v1/game_session_players", playerBody,
			("Prefer", "return=minimal"));
		using var pResp = await Http.SendAsync(pReq);

		// A refused insert ends the join here, before any local session is built or saved; an
		// error body with no message or error key gives the generic text.
		if (!pResp.IsSuccessStatusCode)
		{
			var err = await pResp.Content.ReadAsStringAsync();
			return (false, TryExtractError(err) ?? "Failed to join session");
		}

		// Fetch all existing players to build name/ship/flame arrays
		using var allReq  = BuildAuthRequest(HttpMethod.Get,
			$"{Url}/rest/v1/game_session_players?session_id=eq.{sessionId}&select=slot,player_name,ship_id,flame_id&order=slot");
		using var allResp = await Http.SendAsync(allReq);

		// Arrays are sized by the session's max_players, and any row whose slot is at or past that
		// size is skipped below.
		var names    = new string[maxPlayers];
		var shipIds  = new string[maxPlayers];
		var flameIds = new string[maxPlayers];
		// The player's own entry is set first so it is present even if the roster request fails; a
		// successful read then overwrites it with the server copy.
		names[mySlot]    = GetLocalPlayerName();
		shipIds[mySlot]  = ProgressManager.SelectedShipId;
		flameIds[mySlot] = ProgressManager.SelectedFlameId;

		if (allResp.IsSuccessStatusCode)
		{
			var allBody = await allResp.Content.ReadAsStringAsync();
			var allRows = JsonSerializer.Deserialize<PlayerRow[]>(allBody, Opts);
			if (allRows != null)
				foreach (var r in allRows)
					if (r.Slot < maxPlayers)
					{
						// A missing name becomes empty text, while missing ship and flame ids stay
						// null.
						names[r.Slot]    = r.PlayerName  ?? "";
						shipIds[r.Slot]  = r.ShipId;
						flameIds[r.Slot] = r.FlameId;
					}
		}

		// PlayerStates start at defaults, and the real board state replaces them once
		// PollSessionAsync sees a newer turn.
		ActiveSession = new MultiplayerSession
		{
			SessionId      = sessionId,
			JoinCode       = joinCode,
			BoardId        = boardId,
			Mode           = mode,
			MySlot         = mySlot,
			TotalSlots     = maxPlayers,
			PlayerNames    = names,
			PlayerShipIds  = shipIds,
			PlayerFlameIds = flameIds,
			PlayerStates   = DefaultStates(maxPlayers)
		};
		SaveSession();
		return (true, null);
	}

	// ── Poll lobby (waiting/in_progress status) ───────────────────────────────

	/// <summary>
	/// Polls session status and all player names + cosmetics.
	/// Returns (status, names, error). status = "waiting" | "in_progress" | "completed" | "abandoned" | "error"
	/// </summary>
	public static async Task<(string Status, string[] Names, string Error)> PollLobbyAsync()
	{
		if (ActiveSession == null)
			return ("abandoned", Array.Empty<string>(), "No active session");

		try
		{
			using var sessReq = BuildAuthRequest(HttpMethod.Get,
				$"{Url}/rest/v1/game_sessions?id=eq.{ActiveSession.SessionId}&select=status,current_turn,max_players");
			using var sessResp = await Http.SendAsync(sessReq);
			// A failed HTTP status reports "error" with no message and leaves ActiveSession
			// untouched, so the caller can simply poll again.
			if (!sessResp.IsSuccessStatusCode) return ("error", Array.Empty<string>(), null);

			var sessBody = await sessResp.Content.ReadAsStringAsync();
			var rows     = JsonSerializer.Deserialize<SessionRow[]>(sessBody, Opts);
			var session  = rows?.FirstOrDefault();
			if (session == null) return ("abandoned", Array.Empty<string>(), null);

			// SessionRow defaults max_players to 2 when the key is absent, so the fallback to
			// TotalSlots applies only when the server sends 0 or a negative number.
			var slots = session.MaxPlayers > 0 ? session.MaxPlayers : ActiveSession.TotalSlots;

			using var pReq = BuildAuthRequest(HttpMethod.Get,
				$"{Url}/rest/v1/game_session_players?session_id=eq.{ActiveSession.SessionId}&select=slot,player_name,ship_id,flame_id&order=slot");
			using var pResp = await Http.SendAsync(pReq);

			var names    = new string[slots];
			var shipIds  = new string[slots];
			var flameIds = new string[slots];
			// Slot 0 is seeded from the cached session so the host's name still shows if the
			// roster call fails; the length checks cover empty cached arrays.
			names[0]    = ActiveSession.PlayerNames.Length > 0    ? ActiveSession.PlayerNames[0]    : "";
			shipIds[0]  = ActiveSession.PlayerShipIds.Length > 0  ? ActiveSession.PlayerShipIds[0]  : null;
			flameIds[0] = ActiveSession.PlayerFlameIds.Length > 0 ? ActiveSession.PlayerFlameIds[0] : null;

			if (pResp.IsSuccessStatusCode)
			{
				var pBody = await pResp.Content.ReadAsStringAsync();
				var pRows = JsonSerializer.Deserialize<PlayerRow[]>(pBody, Opts);
				if (pRows != null)
					foreach (var r in pRows)
						if (r.Slot < names.Length)
						{
							names[r.Slot]    = r.PlayerName ?? "";
							shipIds[r.Slot]  = r.ShipId;
							flameIds[r.Slot] = r.FlameId;
						}
			}

			// Each successful poll replaces the cached slot count and roster arrays wholesale
			// rather than merging them, and a null status is read as waiting.
			ActiveSession.TotalSlots      = slots;
			ActiveSession.Status          = session.Status ?? "waiting";
			ActiveSession.PlayerNames     = names;
			ActiveSession.PlayerShipIds   = shipIds;
			ActiveSession.PlayerFlameIds  = flameIds;

			return (session.Status ?? "waiting", names, null);
		}
		catch (Exception ex) { return ("error", Array.Empty<string>(), ex.Message); }
	}

	/// <summary>Marks session in_progress — called by host once all players have joined.</summary>
	public static async Task<bool> StartGameAsync()
	{
		if (ActiveSession == null) return false;
		try
		{
			// Only the status column is patched; other players' lobby screens see in_progress on
			// their next PollLobbyAsync.
			var body = JsonSerializer.Serialize(new { status = "in_progress" });
			using var req = BuildAuthRequest(HttpMethod.Patch,
				$"{Url}/rest/v1/game_sessions?id=eq.{ActiveSession.SessionId}", body,
				("Prefer", "return=minimal"));
			using var resp = await Http.SendAsync(req);
			// The local ActiveSession.Status is left as it is here and catches up on the next
			// poll.
			return resp.IsSuccessStatusCode;
		}
		catch { return false; }
	}

	// ── Matchmaking ───────────────────────────────────────────────────────────

	/// <summary>
	/// Polls the matchmaking queue via the Supabase Edge Function.
	/// Returns Waiting to keep polling, Matched on success, Error on failure.
	/// </summary>
	public static async Task<(MatchmakingResult Result, string Error)> PollMatchmakingAsync(string boardId)
	{
		if (!SupabaseAuth.IsAuthenticated)
			return (MatchmakingResult.Error, "Not signed in");

		try
		{
			// Called repeatedly; every call posts the same board and cosmetics, and the edge
			// function decides whether a match now exists.
			var body = JsonSerializer.Serialize(new
			{
				board_id    = boardId,
				player_name = GetLocalPlayerName(),
				ship_id     = ProgressManager.SelectedShipId,
				flame_id    = ProgressManager.SelectedFlameId
			});

			// Passing null for the params headers makes extraHeaders null, which the null check in
			// BuildAuthRequest handles.
			using var req  = BuildAuthRequest(HttpMethod.Post,
				$"{Url}/functions/v1/match-game", body, null);
			using var resp = await Http.SendAsync(req);

			var respBody = await resp.Content.ReadAsStringAsync();
			if (!resp.IsSuccessStatusCode)
				return (MatchmakingResult.Error, TryExtractError(respBody));

			var result = JsonSerializer.Deserialize<MatchResult>(respBody, Opts);
			// A body that parses to JSON null, or has matched false or absent, means keep polling;
			// a body that is not JSON throws and is reported as an error.
			if (result?.Matched != true)
				return (MatchmakingResult.Waiting, null);

			// Fetch the partner's name and cosmetics
			var partnerName    = $"Player {(result.Slot == 0 ? 2 : 1)}";
			string partnerShipId  = null;
			string partnerFlameId = null;

			// Without a session id the partner keeps the fallback label, such as "Player 2" when
			// this player got slot 0, and has no cosmetics.
			if (result.SessionId != null)
			{
				var otherSlot = result.Slot == 0 ? 1 : 0;
				using var pReq = BuildAuthRequest(HttpMethod.Get,
					$"{Url}/rest/v1/game_session_players?session_id=eq.{result.SessionId}&slot=eq.{otherSlot}&select=player_name,ship_id,flame_id");
				using var pResp = await Http.SendAsync(pReq);
				if (pResp.IsSuccessStatusCode)
				{
					var pBody    = await pResp.Content.ReadAsStringAsync();
					var pRows    = JsonSerializer.Deserialize<PlayerRow[]>(pBody, Opts);
					var pRow     = pRows?.FirstOrDefault();

					// An empty reply keeps the fallback label and leaves both cosmetics null.
					partnerName    = pRow?.PlayerName ?? partnerName;
					partnerShipId  = pRow?.ShipId;
					partnerFlameId = pRow?.FlameId;
				}
			}

			// 1 - Slot picks the other seat: slot 0 puts the partner at index 1, and slot 1 puts
			// the partner at index 0.
			var names = new string[2];
			names[result.Slot]     = GetLocalPlayerName();
			names[1 - result.Slot] = partnerName;

			var ships  = new string[2];
			ships[result.Slot]      = ProgressManager.SelectedShipId;
			ships[1 - result.Slot]  = partnerShipId;

			var flames = new string[2];
			flames[result.Slot]     = ProgressManager.SelectedFlameId;
			flames[1 - result.Slot] = partnerFlameId;

			// Matchmade sessions have no join code, and a missing session id is stored as empty
			// text.
			ActiveSession = new MultiplayerSession
			{
				SessionId      = result.SessionId ?? "",
				JoinCode       = null,
				BoardId        = boardId,
				Mode           = "matchmaking",
				MySlot         = result.Slot,
				PlayerNames    = names,
				PlayerShipIds  = ships,
				PlayerFlameIds = flames,
				PlayerStates   = DefaultStates(2)
			};
			SaveSession();

			return (MatchmakingResult.Matched, null);
		}
		catch (Exception ex)
		{
			return (MatchmakingResult.Error, ex.Message);
		}
	}

	/// <summary>Remove player from matchmaking queue.</summary>
	public static async Task CancelMatchmakingAsync()
	{
		if (!SupabaseAuth.IsAuthenticated) return;
		try
		{
			// Deletes only this user's queue rows that have no session id, so a row already tied
			// to a session stays.
			using var req = BuildAuthRequest(HttpMethod.Delete,
				$"{Url}/rest/v1/matchmaking_queue?user_id=eq.{SupabaseAuth.UserId}&session_id=is.null");
			// The response status is ignored and exceptions are swallowed, so the caller gets no
			// signal either way.
			await Http.SendAsync(req);
		}
		catch { }
	}

	// ── Poll for turn updates ─────────────────────────────────────────────────

	/// <summary>Polls the session for changes since last seen turn.</summary>
	public static async Task<PollResult> PollSessionAsync()
	{
		if (ActiveSession == null)
			return new PollResult { Changed = false, Status = "abandoned", ErrorMessage = "No session" };

		try
		{
			using var req = BuildAuthRequest(HttpMethod.Get,
				$"{Url}/rest/v1/game_sessions?id=eq.{ActiveSession.SessionId}&select=status,current_turn,active_player_slot,turn_state_json");
			using var resp = await Http.SendAsync(req);

			// A failed status keeps the last known status and reports no change, so the caller
			// just polls again.
			if (!resp.IsSuccessStatusCode)
				return new PollResult { Changed = false, Status = ActiveSession.Status };

			var body = await resp.Content.ReadAsStringAsync();
			var rows = JsonSerializer.Deserialize<SessionRow[]>(body, Opts);
			var s    = rows?.FirstOrDefault();
			if (s == null)
				return new PollResult { Changed = false, Status = "abandoned" };

			// Change is detected only by a higher turn number: with LastSeenTurn 4, a row at turn
			// 5 counts as changed, while another read at turn 4 does not even if other columns
			// differ.
			bool changed = s.CurrentTurn > ActiveSession.LastSeenTurn;
			// States are parsed on every poll and returned even when unchanged, but the cache is
			// replaced only on a newer turn.
			var states   = ParsePlayerStates(s.TurnStateJson);

			if (changed)
			{
				ActiveSession.LastSeenTurn       = s.CurrentTurn;
				ActiveSession.CurrentActiveSlot  = s.ActivePlayerSlot;
				ActiveSession.PlayerStates       = states;
				// A null status from the server keeps the previously cached one.
				ActiveSession.Status             = s.Status ?? ActiveSession.Status;
			}

			return new PollResult
			{
				Changed      = changed,
				Status       = s.Status ?? ActiveSession.Status,
				PlayerStates = states,
				ActiveSlot   = s.ActivePlayerSlot,
				CurrentTurn  = s.CurrentTurn
			};
		}
		catch (Exception ex)
		{
			return new PollResult { Changed = false, Status = ActiveSession.Status, ErrorMessage = ex.Message };
		}
	}

	// ── Commit turn result ────────────────────────────────────────────────────

	public static async Task<bool> CommitTurnAsync(
		MultiplayerPlayerState[] states, int nextActiveSlot, bool gameOver)
	{
		if (ActiveSession == null) return false;

		try
		{
			// The next turn comes from the local counter, so the written turn exceeds the server's
			// only if LastSeenTurn is current. From 4 this writes 5, which other players' polls
			// then see as a change.
			var newTurn = ActiveSession.LastSeenTurn + 1;
			var newStatus = gameOver ? "completed" : "in_progress";

			// Only the four state fields are sent, in the caller's array order; ParsePlayerStates
			// reads them back in that same order as slots.
			var stateRows = states.Select(s => new
			{
				tile_index        = s.TileIndex,
				fuel              = s.Fuel,
				frozen_next_turn  = s.FrozenNextTurn,
				has_finished      = s.HasFinished
			}).ToArray();

			var body = JsonSerializer.Serialize(new
			{
				current_turn      = newTurn,
				active_player_slot = nextActiveSlot,
				turn_state_json   = stateRows,
				status            = newStatus
			});

			using var req = BuildAuthRequest(HttpMethod.Patch,
				$"{Url}/rest/v1/game_sessions?id=eq.{ActiveSession.SessionId}", body,
				("Prefer", "return=minimal"));
			using var resp = await Http.SendAsync(req);

			// The cache is updated only after the server accepts the write, so a failed commit
			// leaves LastSeenTurn where it was for a retry. The caller's array itself becomes
			// PlayerStates.
			if (resp.IsSuccessStatusCode)
			{
				ActiveSession.LastSeenTurn       = newTurn;
				ActiveSession.CurrentActiveSlot  = nextActiveSlot;
				ActiveSession.PlayerStates       = states;
				ActiveSession.Status             = newStatus;
				return true;
			}
			return false;
		}
		catch { return false; }
	}

	// ── Abandon session ───────────────────────────────────────────────────────

	public static async Task AbandonSessionAsync()
	{
		if (ActiveSession == null) return;

		try
		{
			// The server patch is best-effort; its response and any exception are ignored.
			var body = JsonSerializer.Serialize(new { status = "abandoned" });
			using var req = BuildAuthRequest(HttpMethod.Patch,
				$"{Url}/rest/v1/game_sessions?id=eq.{ActiveSession.SessionId}", body,
				("Prefer", "return=minimal"));
			await Http.SendAsync(req);
		}
		catch { }
		finally
		{
			// Local state and the saved file are cleared whether the patch succeeded, failed or
			// threw.
			ClearSession();
		}
	}

	// ── Helpers ───────────────────────────────────────────────────────────────

	static string GetLocalPlayerName()
	{
		// Blank or whitespace-only names fall back to "Player", so this client never sends an
		// empty name.
		var n = ProgressManager.PlayerName;
		return string.IsNullOrWhiteSpace(n) ? "Player" : n;
	}

	/// <summary>
	/// Tile 0 and fuel 6 match the initial turn_state_json written by CreateSessionAsync; the
	/// frozen and finished fields are left unset.
	/// </summary>
	static MultiplayerPlayerState[] DefaultStates(int count) =>
		Enumerable.Range(0, count).Select(_ => new MultiplayerPlayerState { TileIndex = 0, Fuel = 6 }).ToArray();

	static MultiplayerPlayerState[] ParsePlayerStates(JsonElement[] elements)
	{
		// Missing or empty state falls back to defaults sized by the cached slot count, or 2 with
		// no session. A non-empty array keeps its own length whatever the slot count.
		int count = ActiveSession?.TotalSlots ?? 2;
		if (elements == null || elements.Length == 0) return DefaultStates(count);

		// Each missing key gets the same value as DefaultStates; a key holding the wrong JSON type
		// makes GetInt32 or GetBoolean throw, and PollSessionAsync catches that.
		return elements.Select(e => new MultiplayerPlayerState
		{
			TileIndex       = e.TryGetProperty("tile_index",       out var ti) ? ti.GetInt32()   : 0,
			Fuel            = e.TryGetProperty("fuel",             out var f)  ? f.GetInt32()    : 6,
			FrozenNextTurn  = e.TryGetProperty("frozen_next_turn", out var fn) && fn.GetBoolean(),
			HasFinished     = e.TryGetProperty("has_finished",     out var fi) && fi.GetBoolean()
		}).ToArray();
	}

	static string GenerateJoinCode()
	{
		// A 32-symbol alphabet with no I, O, 0 or 1, drawn six times uniformly by the
		// cryptographic generator, gives 32^6 = 1,073,741,824 possible codes.
		const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
		return new string(Enumerable.Range(0, 6)
			.Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
	}

	static HttpRequestMessage BuildAuthRequest(HttpMethod method, string url, string body = null,
		params (string Key, string Value)[] extraHeaders)
	{
		// The token is read when the request is built, so a refreshed token is picked up by the
		// next request.
		var req = new HttpRequestMessage(method, url);
		req.Headers.Add("apikey", AnonKey);
		req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
			"Bearer", SupabaseAuth.AccessToken);

		// Calls without a body, such as the GETs and the DELETE, get no content.
		if (body != null)
			req.Content = new StringContent(body, Encoding.UTF8, "application/json");

		// Extra headers such as Prefer go through TryAddWithoutValidation, which skips the header
		// parser's format checks.
		if (extraHeaders != null)
			foreach (var (k, v) in extraHeaders)
				req.Headers.TryAddWithoutValidation(k, v);

		return req;
	}

	/// <summary>
	/// Returns the message or error field of a JSON error body. Text that is not JSON, a root that
	/// is not an object, or neither key gives null, and callers pass that on as the error text.
	/// </summary>
	static string TryExtractError(string json)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.TryGetProperty("message", out var msg)) return msg.GetString();
			if (doc.RootElement.TryGetProperty("error",   out var err)) return err.GetString();
		}
		catch { }
		return null;
	}

	// ── Inner Supabase row types ──────────────────────────────────────────────

	sealed class SessionRow
	{
		/// <summary>
		/// One row shape serves every game_sessions query; columns left out of a select keep their
		/// defaults, such as CurrentTurn 0.
		/// </summary>
		[JsonPropertyName("id")]                public string Id              { get; set; }
		[JsonPropertyName("join_code")]         public string JoinCode        { get; set; }
		[JsonPropertyName("board_id")]          public string BoardId         { get; set; }
		[JsonPropertyName("status")]            public string Status          { get; set; }
		[JsonPropertyName("current_turn")]      public int    CurrentTurn     { get; set; }
		[JsonPropertyName("active_player_slot")]public int    ActivePlayerSlot{ get; set; }
		/// <summary>
		/// Kept as raw JSON elements so ParsePlayerStates can read each key with its own default.
		/// </summary>
		[JsonPropertyName("turn_state_json")]   public JsonElement[] TurnStateJson { get; set; }
		/// <summary>
		/// Stays 2 when max_players is not selected, as in PollSessionAsync's query.
		/// </summary>
		[JsonPropertyName("max_players")]       public int    MaxPlayers      { get; set; } = 2;
	}

	sealed class PlayerRow
	{
		/// <summary>
		/// Shared by slot-only and full-roster queries; columns that are not selected stay null,
		/// and slot stays 0.
		/// </summary>
		[JsonPropertyName("slot")]          public int     Slot        { get; set; }
		[JsonPropertyName("player_name")]   public string  PlayerName  { get; set; }
		[JsonPropertyName("ship_id")]       public string  ShipId      { get; set; }
		[JsonPropertyName("flame_id")]      public string  FlameId     { get; set; }
	}

	sealed class MatchResult
	{
		/// <summary>
		/// Matched stays false when absent, which PollMatchmakingAsync treats as waiting. Slot is
		/// this player's seat and indexes the two-entry arrays built after a match.
		/// </summary>
		[JsonPropertyName("matched")]    public bool   Matched   { get; set; }
		[JsonPropertyName("session_id")] public string SessionId { get; set; }
		[JsonPropertyName("slot")]       public int    Slot      { get; set; }
		[JsonPropertyName("join_code")]  public string JoinCode  { get; set; }
	}
}
