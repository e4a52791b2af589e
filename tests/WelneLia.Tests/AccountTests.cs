using System.Text.Json.Nodes;
using WelneLia.Backend;
using WelneLia.Core.Analytics;
using WelneLia.Core.Auth;
using WelneLia.Core.Gameplay;
using Xunit;

namespace WelneLia.Tests;

/// <summary>Account, progress and subscription jobs, through the game's classes as Game1 calls them.</summary>
[Collection("stand-in")]
public class AccountTests(StandIn standIn)
{
    /// <summary>
    /// The session file lives under XDG_DATA_HOME, which the StandIn module initializer points at a
    /// fresh temporary folder. The tests expect it to be written on sign-in and deleted on
    /// sign-out.
    /// </summary>
    private static string AuthFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "JalbeNo", "auth.json");

    /// <summary>
    /// Patches the profiles row whose id matches the signed-in user. Store.Text compares the ids as
    /// bare strings. If nobody is signed in, no row matches and nothing changes.
    /// </summary>
    private void SetProfile(string column, JsonNode value) =>
        standIn.Store.Update("profiles", r => Store.Text(r["id"]) == SupabaseAuth.UserId, new JsonObject { [column] = value });

    [Fact]
    public async Task RegisterSignsInAndRefusesATakenEmailOrAnUnknownAgentCode()
    {
        // NewPlayer leaves the new account signed in, so every property below reads the account
        // just registered. A new account starts with no paid access and an eight-character friend
        // code.
        string email = await StandIn.NewPlayer("Ann");
        Assert.True(SupabaseAuth.IsAuthenticated);
        Assert.Equal(email, SupabaseAuth.UserEmail);
        Assert.Equal(AccessLevel.None, await SupabaseAuth.GetAccessLevelAsync());
        Assert.Equal(8, SupabaseAuth.FriendCode.Length);

        // The same email a second time must fail. The check only looks for a phrase inside the
        // error, not the whole message.
        var taken = await SupabaseAuth.RegisterAsync("Ann", email, "secret1");
        Assert.False(taken.Success);
        Assert.Contains("already been registered", taken.Error);

        // The fourth argument is an agent code. One the backend does not know refuses the whole
        // registration, and the result must match this exact message.
        var agent = await SupabaseAuth.RegisterAsync("Bob", $"bob-{Guid.NewGuid():N}@example.test", "secret1", "AGENT7");
        Assert.Equal(new AuthResult(false, "That agent code wasn't found - check it or leave it blank."), agent);
    }

    [Fact]
    public async Task SignInTakesTheRightPasswordOnly()
    {
        string email = await StandIn.NewPlayer("Cal");
        string user = SupabaseAuth.UserId;
        // Signing out first means the sign-ins below must prove the credentials themselves rather
        // than reuse a live session.
        SupabaseAuth.SignOut();

        // A wrong password returns the backend's error unchanged and leaves the game signed out.
        var wrong = await SupabaseAuth.SignInAsync(email, "secret2");
        Assert.Equal(new AuthResult(false, "Invalid login credentials"), wrong);
        Assert.False(SupabaseAuth.IsAuthenticated);

        // The right password signs in again as the same user id that registration created.
        Assert.True((await SupabaseAuth.SignInAsync(email, "secret1")).Success);
        Assert.Equal(user, SupabaseAuth.UserId);
    }

    [Fact]
    public async Task AfterARestartTheStoredRefreshTokenSignsInOnceAndSignOutForgetsIt()
    {
        await StandIn.NewPlayer("Dee");
        string user = SupabaseAuth.UserId;
        // A copy of the session file as it stands after registration, replayed twice below.
        string stored = File.ReadAllText(AuthFile);

        // A restart: nothing in memory, the file as the last run left it.
        SupabaseAuth.SignOut();
        // SignOut deletes the session file as well as clearing memory; putting the copy back
        // imitates a process that starts with the file left over.
        Assert.False(File.Exists(AuthFile));
        File.WriteAllText(AuthFile, stored);
        // Auto-login uses the stored refresh token. The file then holds different content, so a
        // successful refresh writes the new token back.
        Assert.True(await SupabaseAuth.TryAutoLoginAsync());
        Assert.Equal(user, SupabaseAuth.UserId);
        Assert.NotEqual(stored, File.ReadAllText(AuthFile));

        // The spent token is refused and forgotten.
        SupabaseAuth.SignOut();
        File.WriteAllText(AuthFile, stored);
        // The copied refresh token was already spent by the login above, so the backend refuses
        // it. The game must then delete the file, not keep a dead token.
        Assert.False(await SupabaseAuth.TryAutoLoginAsync());
        Assert.False(File.Exists(AuthFile));
    }

    [Fact]
    public async Task ProgressSavesToTheCloudAndLoadsBackWithTheXpEvents()
    {
        await StandIn.NewPlayer("Eve");
        var snap = ProgressManager.ToSnapshot();
        snap.PlayerName = "Eve";
        snap.LasCredits = 75;
        // Both saves go to the same user. game_progress is keyed by user_id in the Store, so the
        // second save replaces the first rather than adding a row. That is why credits load as 90
        // and one row remains.
        Assert.True(await SupabaseAuth.SaveProgressAsync(snap));
        snap.LasCredits = 90;
        Assert.True(await SupabaseAuth.SaveProgressAsync(snap));
        // Two XP events of 2 and 50 must come back summed: TotalXp is 52.
        await SupabaseAuth.AwardXpAsync(2, "math_game");
        await SupabaseAuth.AwardXpAsync(50, "math_game_win");

        var loaded = await SupabaseAuth.LoadProgressAsync();
        Assert.Equal(("Eve", 90, 52), (loaded.PlayerName, loaded.LasCredits, loaded.TotalXp));
        Assert.Single(standIn.Store.Select("game_progress", r => Store.Text(r["user_id"]) == SupabaseAuth.UserId));
    }

    [Fact]
    public async Task AccessIsUnpaidUntilTheTestItselfSetsIt()
    {
        await StandIn.NewPlayer("Fay");
        Assert.Equal(AccessLevel.None, await SupabaseAuth.GetAccessLevelAsync());

        // The math-game flag alone gives MathGameSubscriber. Setting tier to platinum with the
        // flag still on gives Platinum, so the tier outranks the flag.
        SetProfile("has_math_game_access", true);
        Assert.Equal(AccessLevel.MathGameSubscriber, await SupabaseAuth.GetAccessLevelAsync());
        SetProfile("tier", "platinum");
        Assert.Equal(AccessLevel.Platinum, await SupabaseAuth.GetAccessLevelAsync());
        // The cached level equals the result of the latest GetAccessLevelAsync call.
        Assert.Equal(AccessLevel.Platinum, SupabaseAuth.CachedAccessLevel);
    }

    [Fact]
    public async Task CheckoutAndPortalLeadToAPageThatTakesNoPayment()
    {
        await StandIn.NewPlayer("Gus");
        string[] urls =
        [
            await SupabaseAuth.GetCheckoutUrlAsync("month"),
            await SupabaseAuth.GetFamilyCheckoutUrlAsync(3, "year"),
            await SupabaseAuth.GetPortalUrlAsync(),
        ];
        // A plain HttpClient fetches each returned URL the way a browser would open it.
        using var browser = new HttpClient();
        foreach (var url in urls)
        {
            // Every checkout and portal URL must point back at the local backend, whose page says
            // no payment can be taken. Visiting the pages must leave the access level at None.
            Assert.StartsWith(Environment.GetEnvironmentVariable("WELNELIA_BACKEND_URL"), url);
            Assert.Contains("No payment can be taken", await browser.GetStringAsync(url));
        }
        Assert.Equal(AccessLevel.None, await SupabaseAuth.GetAccessLevelAsync());
    }

    [Fact]
    public async Task OnlyAnUnusedFamilyCodeRedeems()
    {
        await StandIn.NewPlayer("Hal");
        // A code that was never issued is refused with this exact message and ok set to false.
        Assert.Equal((false, "That code is not valid or has already been used."), await SupabaseAuth.RedeemFamilyCodeAsync("MADEUP12"));

        // The code is inserted straight into the table, owned by someone else, not revoked and
        // with no redeemed_by. That makes it the only valid code in this test.
        standIn.Store.Insert("math_game_family_codes", new JsonObject { ["code"] = "KID4TWO", ["owner_id"] = "parent", ["revoked"] = false });
        Assert.True((await SupabaseAuth.RedeemFamilyCodeAsync("KID4TWO")).Ok);
        Assert.Equal(AccessLevel.MathGameSubscriber, await SupabaseAuth.GetAccessLevelAsync());

        // A second account tries the same code. It is refused because it was already used, and
        // that account keeps no access.
        await StandIn.NewPlayer("Ivy");
        Assert.False((await SupabaseAuth.RedeemFamilyCodeAsync("KID4TWO")).Ok);
        Assert.Equal(AccessLevel.None, await SupabaseAuth.GetAccessLevelAsync());
    }

    [Fact]
    public async Task FamilyCodesListTheOwnersCodesInTheOrderMade()
    {
        await StandIn.NewPlayer("Jo");
        // Two codes owned by the signed-in user, one of them already redeemed, plus one owned by
        // another user that must not be listed.
        foreach (var (code, redeemedBy) in new (string, string)[] { ("FAMONE", null), ("FAMTWO", "kid") })
            standIn.Store.Insert("math_game_family_codes", new JsonObject
            {
                ["code"] = code, ["owner_id"] = SupabaseAuth.UserId, ["redeemed_by"] = redeemedBy, ["revoked"] = false,
            });
        standIn.Store.Insert("math_game_family_codes", new JsonObject { ["code"] = "NOTMINE", ["owner_id"] = "someone" });

        // The expected list is in insertion order and leaves out the foreign code. The second flag
        // is true only for the code that has a redeemed_by value.
        Assert.Equal(new FamilyCodeInfo[] { new("FAMONE", false, false), new("FAMTWO", true, false) },
            await SupabaseAuth.GetFamilyCodesAsync());
    }

    [Fact]
    public async Task FirstOpenIsReportedOnceAndThenMarked()
    {
        // The marker sits in a different folder under the same fresh data home, so at the start of
        // the run it must not exist.
        string marker = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "LASTimesTableGame", "firstopen.json");
        Assert.False(File.Exists(marker));
        await FirstOpenTracker.TryRecordFirstOpenAsync("linux");
        // The first call reports the first open and writes the marker with recorded set to true.
        Assert.Equal("{\"recorded\":true}", File.ReadAllText(marker));

        // Any marker file, even one without the recorded flag, counts as already reported. The
        // second call leaves its content as it was.
        File.WriteAllText(marker, "{}");
        await FirstOpenTracker.TryRecordFirstOpenAsync("linux");
        Assert.Equal("{}", File.ReadAllText(marker));
    }
}
