/*
 * Gets a map Position asynchronously, optionally forcing a reload. It also exposes a permission
 * flag and a PermissionAcquired event.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Maps;

namespace Pelnelio.Services
{
    public interface ILocationService
    {
        Task<Position> GetPositionAsync(bool forceReload = false);

        event EventHandler PermissionAcquired;

        bool HasCapturePermission { get; }
    }
}
