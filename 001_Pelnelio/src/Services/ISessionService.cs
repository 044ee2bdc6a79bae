/*
 * Logs the session out and gets a Firebase id string asynchronously.
 */
using System.Threading.Tasks;

namespace Pelnelio.Services
{
    public interface ISessionService
    {
        void Logout();

        Task<string> GetFirebaseIdAsync();
    }
}
