/*
 * Declares the update phases and the contract of an update service that exposes its current
 * status, announces changes through StatusChanged, checks on demand and prepares a restart.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace SolvaLio.Services
{
    public enum AppUpdateState
    {
        Idle,
        Unsupported,
        Checking,
        UpToDate,
        Available,
        WaitingForIdle,
        Downloading,
        ReadyToRestart,
        Error
    }

    public interface IAppUpdateService : IDisposable
    {
        AppUpdateStatus Status { get; }
        bool IsInstalled { get; }
        event Action<AppUpdateStatus>? StatusChanged;
        void Start();
        Task CheckNowAsync();
        bool PrepareUpdateAndRestart();
    }
}
