/*
 * Message states with explicit values: Nuevo 0 and Notificado 1.
 */
namespace Pelnelio.Models
{
    public enum MessageStatus
    {
        Nuevo = 0,
        Notificado = 1
    }
}
