/*
 * Startup impact levels, and a contract listing startup apps.
 */
namespace Uptime.Core;

public enum StartupImpactLevel { Low, Medium, High }

public interface IStartupAppsService
{
    IReadOnlyList<StartupAppItem> GetStartupApps();
}
