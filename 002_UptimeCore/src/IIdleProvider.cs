/*
 * Contract reporting the current idle time as a TimeSpan.
 */
namespace Uptime.Core;

public interface IIdleProvider { TimeSpan GetIdleTime(); }
