/*
 * Builds, in code, each row of a results list as a ViewCell. A root grid puts a round-bordered
 * photo in a fixed left column and a nested grid holding two labels and a message button in the
 * remaining width, with a thin line along the bottom. Every bound view takes its values by
 * property name from the item in the cell's binding context. Both a tap on the text and a click on
 * the button go to the owning page's NewMessageButton_Clicked, which is reached through root.
 */
using System.Collections.Generic;
using Pelnelio.Views.Components;
using Syncfusion.XForms.Border;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Pelnelio.Views
{
    public partial class SearchPatients : ContentPage
    {
        private sealed partial class ResultItemTemplate
        {
            internal object[] parentValues;
            /// <summary>
            /// The owning page. It must be assigned before LoadDataTemplate runs, because its
            /// handler is attached to every row built, and a null here throws on the first row.
            /// </summary>
            internal SearchPatients root;

            /// <summary>
            /// Each call returns a new ViewCell with its own name scope, so the names registered
            /// below can repeat in every row without clashing.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var viewCell = new ViewCell();
                var nameScope = new NameScope();
                NameScope.SetNameScope(viewCell, nameScope);

                var photoImage = new Image
                {
                    WidthRequest = 69,
                    HeightRequest = 69,
                    VerticalOptions = LayoutOptions.Center,
                    Aspect = Aspect.AspectFill
                };
                // No source is given, so the path resolves against whatever item the cell is bound
                // to.
                photoImage.SetBinding(Image.SourceProperty, "PhotoImage");
                ((INameScope)nameScope).RegisterName("PhotoImage", photoImage);
                // StyleId falls back to the registered name only when nothing has set it already.
                if (photoImage.StyleId == null)
                    photoImage.StyleId = "PhotoImage";

                // The border matches the image's 69-unit size and has a corner radius far larger
                // than that. This keeps the framed photo within the 75-unit first column.
                var photoBorder = new SfBorder
                {
                    HorizontalOptions = LayoutOptions.Start,
                    WidthRequest = 69,
                    HeightRequest = 69,
                    VerticalOptions = LayoutOptions.Start,
                    BorderColor = AppColors.WarningColor,
                    Margin = new Thickness(0),
                    BackgroundColor = Color.White,
                    CornerRadius = new Thickness(5000),
                    BorderWidth = 2,
                    Content = photoImage
                };
                Grid.SetRow(photoBorder, 0);
                Grid.SetColumn(photoBorder, 0);

                var nameLabel = new Label
                {
                    TextColor = Color.Black,
                    FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    FontSize = new OnIdiom<double>
                    {
                        Phone = 16,
                        Tablet = 18
                    }
                };
                nameLabel.SetBinding(Label.TextProperty, "UserFullName");
                // Both labels read MaxDescriptionLines, so one item value limits the name and the
                // description alike.
                nameLabel.SetBinding(Label.MaxLinesProperty, "MaxDescriptionLines");

                var descriptionLabel = new Label();
                descriptionLabel.SetBinding(Label.TextProperty, "ShortDescription");
                // The name always tail-truncates, but the description's wrapping mode comes from
                // the item.
                descriptionLabel.SetBinding(Label.LineBreakModeProperty, "DescriptionLineBreakMode");
                descriptionLabel.SetBinding(Label.MaxLinesProperty, "MaxDescriptionLines");

                var textStack = new StackLayout
                {
                    Margin = new Thickness(4),
                    Children =
                    {
                        nameLabel,
                        descriptionLabel
                    }
                };
                // Row and column here refer to detailGrid, which this stack is added to later, not
                // to the root grid.
                Grid.SetRow(textStack, 0);
                Grid.SetColumn(textStack, 0);
                var textTap = new TapGestureRecognizer();
                // Tapping the text runs the same page handler as the button, so either gives the
                // same result.
                textTap.Tapped += root.NewMessageButton_Clicked;
                textStack.GestureRecognizers.Add(textTap);

                var newMessageButton = new FontAwesomeButton
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    HeightRequest = 50,
                    WidthRequest = 50,
                    TextColor = AppColors.WarningColor,
                    Text = "\uF0E0",
                    BackgroundColor = Color.Transparent,
                    FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
                    StyleClass = new List<string>
                    {
                        "lbl-secondary"
                    }
                };
                newMessageButton.Clicked += root.NewMessageButton_Clicked;
                ((INameScope)nameScope).RegisterName("NewMessageButton", newMessageButton);
                if (newMessageButton.StyleId == null)
                    newMessageButton.StyleId = "NewMessageButton";

                var buttonStack = new StackLayout
                {
                    Margin = new Thickness(0),
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    Children =
                    {
                        newMessageButton
                    }
                };
                Grid.SetRow(buttonStack, 0);
                Grid.SetColumn(buttonStack, 1);

                var detailGrid = new Grid
                {
                    VerticalOptions = LayoutOptions.Start,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                            // The '*' column takes all width left after the fixed 40-unit column.
                            // For example, a 300-unit detail area leaves 260 units for the text.
                            Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")
                        },
                        new ColumnDefinition
                        {
                            Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("40")
                        }
                    }
                };
                Grid.SetRow(detailGrid, 0);
                Grid.SetColumn(detailGrid, 1);
                detailGrid.Children.Add(textStack);
                detailGrid.Children.Add(buttonStack);

                // It shares row 0 with the content and is aligned to the bottom, so it sits under
                // the row's views rather than in a row of its own. The 10-unit top and bottom
                // margin keeps it off the text.
                var separator = new BoxView
                {
                    Margin = new Thickness(0, 10),
                    WidthRequest = 100,
                    HeightRequest = 1,
                    Color = Color.Accent,
                    VerticalOptions = LayoutOptions.End
                };
                Grid.SetRow(separator, 0);
                Grid.SetColumn(separator, 0);
                // Spanning both root columns lets the line run under the photo as well as the
                // details.
                Grid.SetColumnSpan(separator, 2);

                var rootGrid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                            // The first column is fixed at 75 units for the 69-unit photo, and the
                            // rest goes to the details. For example, a 375-unit row gives 75 and
                            // 300.
                            Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("75")
                        },
                        new ColumnDefinition
                        {
                            Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("*")
                        }
                    }
                };
                // Children are all in row 0 and overlap where their columns meet. The separator is
                // added last, so it is drawn above the others.
                rootGrid.Children.Add(photoBorder);
                rootGrid.Children.Add(detailGrid);
                rootGrid.Children.Add(separator);

                viewCell.View = rootGrid;
                return viewCell;
            }
        }
    }
}
