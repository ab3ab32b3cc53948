/*
 * Builds a home-menu row in code whenever the cell's binding context changes. The context is
 * expected to be an ObservableCollection of MainMenuOption, and each option becomes a blue framed
 * image in the next column of one grid, which then replaces the cell's View. The option whose
 * OptionNavigation is "OrderManifest" also gets a round badge button laid over it, its text bound
 * to OrderCounts on a separate HomePageViewCellViewModel. Tapping any image forwards to the static
 * HomePage.HomePageViewModel.HomePageListViewTap. Exceptions raised while building or while
 * handling a tap are shown as alerts.
 */
using System;
using Acr.UserDialogs;
using MelsaTix.ViewModel;
using DraviLin.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewPages.CustomViewCell
{
    public partial class HomePageListCell : ViewCell
    {
        public HomePageListCell()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the whole layout on every binding-context change, so nothing from an earlier
        /// context is kept; if the new context is not the expected collection, the existing View is
        /// left unchanged.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            try
            {
                var circleButton = new Button
                {
                    FontAttributes = FontAttributes.Bold,
                    Padding = 0,
                    TextColor = Color.White,
                    HeightRequest = 34,
                    WidthRequest = 34,
                    BorderColor = Color.White,
                    BackgroundColor = Color.Transparent,
                    BorderWidth = 2,
                    CornerRadius = 17,
                    FontSize = 12,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    Margin = new Thickness(0, 0, 5, 5),
                };
                // The badge binds to its own new view model rather than to the cell's context, so
                // its count comes from that object and not from the menu options.
                circleButton.BindingContext = new HomePageViewCellViewModel();
                circleButton.SetBinding(Button.TextProperty, "OrderCounts", BindingMode.TwoWay);

                var mainMenuOptions = this.BindingContext as System.Collections.ObjectModel.ObservableCollection<DraviLin.Model.MainMenuOption>;
                if (mainMenuOptions == null)
                {
                    return;
                }
                int column = 0;

                // Two star-sized columns and two rows; the second row is fixed at height 1, and
                // the negative row spacing pulls the rows together.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                        },
                        new ColumnDefinition
                        {
                        }
                    },
                    Padding = 10,
                    RowSpacing = -5,
                    ColumnSpacing = 10,
                    BackgroundColor = Color.Transparent,
                    RowDefinitions =
                    {
                        new RowDefinition
                        {
                        },
                        new RowDefinition
                        {
                            Height=1,
                        }
                    }
                };
                foreach (MainMenuOption mainMenuOption in mainMenuOptions)
                {
                    var frame = new Frame
                    {
                        BackgroundColor = Color.FromHex("16A2ED"),
                        CornerRadius = 0,
                        BorderColor = Color.Transparent,
                        HasShadow = false
                    };
                    var optionGrid = new Grid
                    {
                        RowDefinitions =
                        {
                            new RowDefinition
                            {
                                // Tile size follows the screen: with an App.ScreenHeight of 800,
                                // the row is 180 high and the image requests 160.
                                Height = (App.ScreenHeight/4)-20,
                            }
                        }
                    };
                    var image = new Image
                    {
                        Source = mainMenuOption.ImageName,
                        Margin = new Thickness(0, 0, 0, 0),
                        HeightRequest = App.ScreenHeight/5,
                        WidthRequest = App.ScreenWidth/3
                    };

                    frame.Content = image;
                    optionGrid.Children.Add(frame, 0, 0);
                    if (mainMenuOption.OptionNavigation == "OrderManifest")
                    {
                        // Added after the frame into the same cell, so the badge draws over the
                        // image; its End options and margin place it at the bottom-right corner, 5
                        // units in from each edge.
                        optionGrid.Children.Add(circleButton, 0, 0);
                    }
                    // The post-increment places options left to right in list order: the first
                    // goes to column 0 and the second to column 1.
                    grid.Children.Add(optionGrid, column++, 0);

                    var tapGestureRecognizer = new TapGestureRecognizer();
                    tapGestureRecognizer.Tapped += (s, e) =>
                    {
                        try
                        {
                            HomePage.HomePageViewModel.HomePageListViewTap(s, e);

                        }
                        catch (Exception ex)
                        {
                            // Any loading indicator still showing is hidden first, so it does not
                            // remain over the alert.
                            UserDialogs.Instance.HideLoading();
                            UserDialogs.Instance.Alert(ex.Message, "Unhandeled Exception", "Ok");
                        }
                    };
                    // The gesture is attached to the image rather than the frame, so the sender
                    // passed to the handler is the Image.
                    image.GestureRecognizers.Add(tapGestureRecognizer);
                }
                View = grid;
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.Alert(ex.Message, "Unhandeled Exception", "Ok");
            }
        }
    }
}
