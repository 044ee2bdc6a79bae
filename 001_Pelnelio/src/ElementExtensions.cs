using System;
using Xamarin.Forms;

namespace Pelnelio
{
    public static class ElementExtensions
    {
        /// <summary>
        /// Runs the action when the target implements THandler; a null target does nothing.
        /// </summary>
        public static void PerformActionIfTargetHandlesEvent<THandler>(this Element target, Action<THandler> action)
        {
            if (target is THandler handler)
                action(handler);
        }
    }
}
