/*
 * Declares one parameterless Test method that returns nothing.
 */
namespace Pelnelio.Services
{
    public interface INativeTestService
    {
        void Test();
    }
}
