/*
 * Wraps one bid line for display in an order list. The constructor copies an existing OrderBid,
 * and BidTextColor picks a text colour from its status flags. MakeBid sends a bid for this order
 * on behalf of the logged-in user, then raises BidMade so a listener can react.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraviLin.Model;
using DraviLin.Services;
using Xamarin.Forms;

namespace MelsaTix.ViewModel
{
    public class OrderBidLineDisplay : OrderBid
    {
        public delegate void MakeBidEventHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised only after the bid call's await finishes without throwing, so a failed call never
        /// raises it.
        /// </summary>
        public event MakeBidEventHandler BidMade;

        public Color BidTextColor
        {
            get
            {
                // Denied is checked first, so a line that is both denied and pending shows red.
                if (IsDenied)
                    return Color.Red;
                else if (IsPending)
                    return Color.Green;
                else
                    return Color.Black;
            }
        }

        public async Task MakeBid()
        {
            OrderBidRequest request = new OrderBidRequest()
            {
                OrderKey = OrderKey,
                ContractorId = LoginService.Instance.CurrentUser.Id
            };

            await ZenmetiaService.Instance.WSZenmetiaMakeBid(request);

            if (BidMade != null)
            {
                BidMade(this, new EventArgs());
            }
        }
        public OrderBidLineDisplay(OrderBid bid)
        {
            // A fresh list is filled below, so later changes to this line's responses do not touch
            // the source bid's list.
            BidResponses = new List<String>();

            OrderKey = bid.OrderKey;
            OrderNumber = bid.OrderNumber;
            Payon = bid.Payon;
            PickupAddress1 = bid.PickupAddress1;
            PickupCity = bid.PickupCity;
            DestAddress1 = bid.DestAddress1;
            DestCity = bid.DestCity;
            DistanceToDriver = bid.DistanceToDriver;
            // Null box and vehicle types become empty strings, so this line starts with no null in
            // either field.
            BoxType = bid.BoxType == null ? "" : bid.BoxType;
            Comments = bid.Comments;
            Due = bid.Due;
            Ready = bid.Ready;
            LocationFromZip = bid.LocationFromZip;
            Pieces = bid.Pieces;
            VehicleType = bid.VehicleType == null ? "" : bid.VehicleType;
            Weight = bid.Weight;
            foreach(string response in bid.BidResponses)
            {
                BidResponses.Add(response);
            }
        }
    }
}
