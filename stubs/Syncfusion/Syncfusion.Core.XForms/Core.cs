// Stand-in for Syncfusion's Xamarin.Forms core controls (SfBorder, the gradient brush,
// SfTextInputLayout, SfPopupLayout), which are paid and not served. Built on Xamarin.Forms views,
// with only the members Pelnelio uses.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.XForms.Border
{
    /// <summary>A frame around its content.</summary>
    public class SfBorder : ContentView
    {
        /// <summary>
        /// These three values are only stored in this stub and nothing draws them, unlike
        /// Syncfusion's SfBorder, which draws a border of this colour, width and corner radius
        /// around its content.
        /// </summary>
        public Color BorderColor { get; set; }
        public double BorderWidth { get; set; }
        public Thickness CornerRadius { get; set; }
    }
}

namespace Syncfusion.XForms.Graphics
{
    public class SfGradientStop
    {
        public Color Color { get; set; }
        public double Offset { get; set; }
    }

    public class SfLinearGradientBrush
    {
        public IList<SfGradientStop> GradientStops { get; } = new List<SfGradientStop>();
    }
}

namespace Syncfusion.XForms.TextInputLayout
{
    public enum ViewPosition { Inside, Outside }

    /// <summary>
    /// Hosts one input view under its hint, with an optional leading view and a password toggle.
    /// </summary>
    [ContentProperty(nameof(InputView))]
    public class SfTextInputLayout : ContentView
    {
        public static readonly BindableProperty ContainerBackgroundColorProperty =
            BindableProperty.Create(nameof(ContainerBackgroundColor), typeof(Color), typeof(SfTextInputLayout), Color.Default);
        public static readonly BindableProperty UnfocusedColorProperty =
            BindableProperty.Create(nameof(UnfocusedColor), typeof(Color), typeof(SfTextInputLayout), Color.Default);

        private readonly Label _hintLabel = new Label();
        private readonly StackLayout _row = new StackLayout { Orientation = StackOrientation.Horizontal };
        private View _inputView;
        private View _leadingView;
        private Button _passwordToggle;

        public SfTextInputLayout()
        {
            Content = new StackLayout { Children = { _hintLabel, _row } };
        }

        public string Hint { get => _hintLabel.Text; set => _hintLabel.Text = value; }
        public Color HintTextColor { get => _hintLabel.TextColor; set => _hintLabel.TextColor = value; }
        /// <summary>
        /// The container colour here and the outline, hint and leading-position settings below are
        /// only kept in this stub and change nothing on screen, unlike Syncfusion's
        /// SfTextInputLayout, where they style the container, its outline and the floating hint.
        /// </summary>
        public Color ContainerBackgroundColor { get => (Color)GetValue(ContainerBackgroundColorProperty); set => SetValue(ContainerBackgroundColorProperty, value); }
        public Color UnfocusedColor { get => (Color)GetValue(UnfocusedColorProperty); set => SetValue(UnfocusedColorProperty, value); }
        public double UnfocusedStrokeWidth { get; set; }
        public bool IsHintAlwaysFloated { get; set; }
        public double OutlineCornerRadius { get; set; }
        public ViewPosition LeadingViewPosition { get; set; }

        public View InputView
        {
            get => _inputView;
            set { _inputView = value; Rebuild(); }
        }

        public View LeadingView
        {
            get => _leadingView;
            set { _leadingView = value; Rebuild(); }
        }

        public bool EnablePasswordVisibilityToggle
        {
            get => _passwordToggle != null;
            set
            {
                _passwordToggle = value ? new Button { Text = "\uD83D\uDC41" } : null;
                if (_passwordToggle != null)
                    _passwordToggle.Clicked += (s, e) => { if (_inputView is Entry entry) entry.IsPassword = !entry.IsPassword; };
                Rebuild();
            }
        }

        private void Rebuild()
        {
            _row.Children.Clear();
            if (_leadingView != null) _row.Children.Add(_leadingView);
            if (_inputView != null)
            {
                _inputView.HorizontalOptions = LayoutOptions.FillAndExpand;
                _row.Children.Add(_inputView);
            }
            if (_passwordToggle != null) _row.Children.Add(_passwordToggle);
        }
    }
}

namespace Syncfusion.XForms.PopupLayout
{
    public enum AppearanceMode { OneButton, TwoButton }

    public class PopupView
    {
        public string HeaderTitle { get; set; }
        public DataTemplate ContentTemplate { get; set; }
        public AppearanceMode AppearanceMode { get; set; } = AppearanceMode.OneButton;
        public string AcceptButtonText { get; set; } = "OK";
        public string DeclineButtonText { get; set; } = "Cancel";
        public ICommand AcceptCommand { get; set; }
        public ICommand DeclineCommand { get; set; }
    }

    /// <summary>
    /// Shows its PopupView (header, template and buttons) over the current page's content, inside
    /// the page, which stays on the screen; the accept and decline buttons run their commands,
    /// close it and raise Closed.
    /// </summary>
    public class SfPopupLayout : ContentView
    {
        private ContentPage _page;
        private View _pageContent;

        public PopupView PopupView { get; } = new PopupView();

        public event EventHandler Closed;

        public void Show(bool relativeToScreen = false)
        {
            var buttons = new StackLayout { Orientation = StackOrientation.Horizontal };
            buttons.Children.Add(CreateButton(PopupView.AcceptButtonText, PopupView.AcceptCommand));
            if (PopupView.AppearanceMode == AppearanceMode.TwoButton)
                buttons.Children.Add(CreateButton(PopupView.DeclineButtonText, PopupView.DeclineCommand));
            Content = new StackLayout
            {
                BackgroundColor = Color.White,
                Children = { new Label { Text = PopupView.HeaderTitle }, (View)PopupView.ContentTemplate?.CreateContent() ?? new StackLayout(), buttons }
            };

            // The visible page: the top modal, else the main page, through its navigation and flyout pages.
            Page page = System.Linq.Enumerable.LastOrDefault(Application.Current.MainPage.Navigation.ModalStack) ?? Application.Current.MainPage;
            while (page is NavigationPage || page is FlyoutPage) page = (page as NavigationPage)?.CurrentPage ?? ((FlyoutPage)page).Detail;
            _page = (ContentPage)page;
            _pageContent = _page.Content;
            _page.Content = new Grid { Children = { _pageContent, this } };
        }

        private Button CreateButton(string text, ICommand command)
        {
            var button = new Button { Text = text };
            button.Clicked += (s, e) =>
            {
                if (command?.CanExecute(null) != false) command?.Execute(null);
                if (_page == null) return;
                ((Grid)_page.Content).Children.Clear();
                _page.Content = _pageContent;
                _page = null;
                Closed?.Invoke(this, EventArgs.Empty);
            };
            return button;
        }
    }
}
