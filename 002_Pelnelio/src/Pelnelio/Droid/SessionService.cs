using System.Threading.Tasks;
using Firebase.Messaging;
using Pelnelio.Services;

[assembly: Xamarin.Forms.Dependency(typeof(Pelnelio.Droid.SessionService))]

namespace Pelnelio.Droid
{
    public class SessionService : ISessionService
    {
        /// <summary>The push token that Firebase gave this phone.</summary>
        public Task<string> GetFirebaseIdAsync() => FirebaseMessaging.Instance.GetToken();

        /// <summary>
        /// Clears what the session left on the phone: its push token, so pushes for the user stop,
        /// and the photos kept in memory.
        /// </summary>
        public void Logout()
        {
            FirebaseMessaging.Instance.DeleteToken();
            App.TemporaryStore.Clear();
        }
    }
}
