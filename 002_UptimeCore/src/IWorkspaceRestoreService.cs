/*
 * Contract to save a workspace snapshot and later restore a pending one.
 */
namespace Uptime.Core;

public interface IWorkspaceRestoreService
{
    void SaveWorkspaceSnapshot();
    void RestoreWorkspaceIfPending();
}
