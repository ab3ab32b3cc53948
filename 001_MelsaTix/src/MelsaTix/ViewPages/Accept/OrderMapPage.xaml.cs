/*
 * Shows a map with one labelled pin at fixed coordinates and centres a one-mile-radius region on
 * that same point.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace MelsaTix.ViewPages.OrderPages
{
    public partial class OrderMapPage : ContentPage
    {
        public OrderMapPage()
        {
            InitializeComponent();

            var position = new Position(37, -122); // Latitude, Longitude
            var pin = new Pin
            {
                Type = PinType.Place,
                Position = position,
                Label = "custom pin",
                Address = "custom detail info"
            };

            MyMap.Pins.Add(pin);
            MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(
                new Position(37, -122), Distance.FromMiles(1.0)));
        }
    }
}
