/*
 * Static helpers: finding a method by name and parameter count, resolving a Steam id to an online
 * player, and turning a claim interval into seconds so as to report the time left until the next
 * claim.
 */
using System;
using System.Reflection;
using System.Windows.Controls;
using Torch.API.Managers;
using NLog;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using VRage.Game.ModAPI;

namespace TebexPlus;
public static class Utilities
{
    /// <summary>
    /// Returns the first method with that name and parameter count, or null when none matches;
    /// overloads with equal parameter counts are not told apart.
    /// </summary>
    public static MethodInfo FindOverloadMethod(MethodInfo[] methodInfo, string name, int parameterLength)
    {
        MethodInfo targetMethod = null;

        foreach (var method in methodInfo)
            if (method.GetParameters().Length == parameterLength && method.Name == name)
            {
                targetMethod = method;
                break;
            }

        return targetMethod;
    }
    
    /// <summary>
    /// Resolves Steam id and serial to an identity id, then to a player id, then to the player. A
    /// failed step returns null, and an identity id of 0 counts as unknown.
    /// </summary>
    public static MyPlayer TryGetPlayerBySteamId(ulong steamId, int serialId = 0) 
    {
        var players = MySession.Static.Players;
        var identityId = players.TryGetIdentityId(steamId, serialId);
        if (identityId == 0L)
            return null;
        MyPlayer.PlayerId pid;

        if (!players.TryGetPlayerId(identityId, out pid))
            return null;
        MyPlayer player;
        return players.TryGetPlayerById(pid, out player) ? player : null;
    }
    
    /// <summary>
    /// Uses 30-day months and 365-day years; for example, Day 1 and Hour 2 give 86400 + 7200 =
    /// 93600 seconds.
    /// </summary>
    public static long GetUnixValue(TimeRestriction restriction)
    {
        long value = 0;
        value += restriction.Hour * 60 * 60;
        value += restriction.Day * 24 * 60 * 60;
        value += restriction.Month * 30 * 24 * 60 * 60;
        value += restriction.Year * 365 * 24 * 60 * 60;
        
        return value;
    }
    /// <summary>
    /// lastClaimTime is in Unix seconds, and 0 means never claimed. With an interval of 93600 s and
    /// a claim 3600 s ago, 90000 s remain, which the "g" format shows as 1:1:00:00; exactly zero
    /// remaining shows 0:00:00 rather than the available text.
    /// </summary>
    public static string GetTimeUntilNextClaim(double lastClaimTime, TimeRestriction timeRestriction)
    {
        if (lastClaimTime == 0)
        {
            return "Available to claim now";
        }
        var timeSinceLastClaim = GetTimeSinceLastClaim(lastClaimTime);
        var timeUntilNextClaim = GetUnixValue(timeRestriction);
        var timeUntilNextClaimInSeconds = timeUntilNextClaim - timeSinceLastClaim;
        if (timeUntilNextClaimInSeconds < 0)
        {
            return "Available to claim now";
        }
        var timeUntilNextClaimInTimeSpan = TimeSpan.FromSeconds(timeUntilNextClaimInSeconds);
        return timeUntilNextClaimInTimeSpan.ToString("g");
    }
    public static double GetTimeSinceLastClaim(double lastClaimTime)
    {
        var currentTimeUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var timeSinceLastClaim = currentTimeUnix - lastClaimTime;
        return timeSinceLastClaim;
    }
}
