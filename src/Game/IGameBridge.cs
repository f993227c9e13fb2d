using System;
using System.Threading;
using System.Threading.Tasks;
using RiftbreakerTwitchChaos.Tray.Protocol;

namespace RiftbreakerTwitchChaos.Tray.Game
{
    /// <summary>
    /// What the delivery queue needs of the game: readiness, its changes and one delivery.
    /// </summary>
    internal interface IGameBridge
    {
        bool IsReady { get; }
        event Action<string> StatusChanged;
        Task<DeliveryResult> TriggerAsync(DisasterRequest request, CancellationToken cancellationToken);
    }
}
