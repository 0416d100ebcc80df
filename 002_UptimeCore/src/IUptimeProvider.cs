/*
 * Contract returning system uptime as a TimeSpan.
 */
namespace Uptime.Core;

public interface IUptimeProvider { TimeSpan GetUptime(); }
