/*
 * Message direction, with Sent 0 and Received 1.
 */
namespace Pelnelio.Models
{
    public enum MessageType
    {
        Sent,Received
    }
}
