/*
 * Checks how ProgressManager's static progress moves into and out of ProgressSnapshot JSON, and
 * that a cloud save which ends cancelled leaves a sync pending. These tests change shared static
 * state: the first replaces the player's credits and name, and the second swaps the cloud save
 * delegate only inside try/finally.
 */
using System.Text.Json;
using WelneLia.Core.Auth;
using WelneLia.Core.Gameplay;
using Xunit;

namespace WelneLia.Tests;

public class ProgressSnapshotTests
{
    [Fact]
    public void CreditsTravelAsLasCreditsBothWays()
    {
        // The cloud JSON uses snake_case names. Applying it sets the in-game credits, and
        // serialising a fresh snapshot writes the same names back.
        var cloud = JsonSerializer.Deserialize<ProgressSnapshot>("""{"las_credits": 57, "player_name": "Ann"}""");
        ProgressManager.ApplySnapshot(cloud);
        Assert.Equal(57, ProgressManager.LasCredits);

        var json = JsonSerializer.Serialize(ProgressManager.ToSnapshot());
        Assert.Contains("\"las_credits\":57", json);
        Assert.Contains("\"player_name\":\"Ann\"", json);
    }

    [Fact]
    public void ACloudSaveThatEndsCancelledStaysPending()
    {
        // The save delegate returns a task that is already cancelled, so no cloud save can
        // complete.
        ProgressManager.CloudSaveDelegate = () => Task.FromCanceled<bool>(new CancellationToken(true));
        try
        {
            ProgressManager.AddCredits(5);
            // Adding credits starts a cloud save. The pending flag must come on within five
            // seconds even though the save ends cancelled, not faulted. The finally restores a
            // null delegate for other tests.
            Assert.True(SpinWait.SpinUntil(() => ProgressManager.HasPendingCloudSync, TimeSpan.FromSeconds(5)));
        }
        finally { ProgressManager.CloudSaveDelegate = null; }
    }
}
