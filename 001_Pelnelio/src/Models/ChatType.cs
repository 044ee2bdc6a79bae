namespace Pelnelio.Models
{
    /// <summary>
    /// Chat kinds with explicit values: ChatExterno 0 and CitaVirtual 1.
    /// </summary>
    public enum ChatType
    {
        ChatExterno = 0,

        CitaVirtual = 1
    }
}
