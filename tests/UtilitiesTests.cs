/*
 * Checks that the claim countdown says a claim is available when there was no earlier claim or the
 * cooldown has passed, and otherwise shows the time left.
 */
using System;
using TebexPlus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TebexPlus.Tests;

public class UtilitiesTests
{
    [Fact]
    public void TimeUntilNextClaimIsNowWhenNeverClaimedOrCooledDownElseTheTimeLeft()
    {
        var twoHours = new TimeRestriction { Hour = 2 };
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Assert.Equal("Available to claim now", Utilities.GetTimeUntilNextClaim(0, twoHours));
        Assert.Equal("Available to claim now", Utilities.GetTimeUntilNextClaim(now - 3 * 3600, twoHours));
        // An hour into a two-hour restriction leaves one hour, but the clock may tick before the
        // call, so anything from 0:59:50 up is accepted.
        Assert.Matches("^(1:00:00|0:59:5\\d)$", Utilities.GetTimeUntilNextClaim(now - 3600, twoHours));
    }
}
