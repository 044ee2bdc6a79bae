/*
 * Videochat support: compatibility check, capture permission flag, request and event. It also
 * provides an incoming call audio stream and a VideocallFinished notification.
 */
using System;
using System.IO;

namespace Pelnelio.Services
{
    public interface IVideochatService
    {
        bool IsCompatible();

        bool HasCapturePermission { get; }

        void RequestCapturePermission();

        event EventHandler PermissionAcquired;

        Stream GetIncommingCallAudio ();

        void VideocallFinished();
    }
}
