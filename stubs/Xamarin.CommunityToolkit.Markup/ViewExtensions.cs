// Stand-in for Xamarin.CommunityToolkit.Markup, which is not served: only ColumnSpan, which
// Pelnelio uses.
namespace Xamarin.CommunityToolkit.Markup
{
    public static class ViewExtensions
    {
        public static TView ColumnSpan<TView>(this TView view, int span) where TView : Xamarin.Forms.BindableObject
        {
            Xamarin.Forms.Grid.SetColumnSpan(view, span);
            return view;
        }
    }
}
