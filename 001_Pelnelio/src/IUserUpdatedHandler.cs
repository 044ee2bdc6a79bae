/*
 * Declares one parameterless callback, UserUpdated, with no result.
 */
namespace Pelnelio
{
    public interface IUserUpdatedHandler{
        void UserUpdated();
    }
}
