/*
 * Reports and requests camera capture permission and exposes a PermissionAcquired event.
 */
using System;

namespace Pelnelio.Services
{
    public interface ICameraService
    {
        bool HasCapturePermission { get; }

        void RequestCapturePermission();

        event EventHandler PermissionAcquired;
    }
}
