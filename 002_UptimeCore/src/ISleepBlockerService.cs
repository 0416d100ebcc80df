/*
 * Contract running an async check for things that block sleep.
 */
namespace Uptime.Core;

public interface ISleepBlockerService
{
    Task<SleepCheckResult> CheckSleepBlockersAsync();
}
