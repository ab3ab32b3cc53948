/*
 * Shows one bid line for the user to act on. The constructor copies the display text from an
 * OrderBidLineDisplay into bindable properties, and BidCommand runs MakeBid. MakeBid passes the
 * bid to that line object and then leaves the page, or shows the error message in an alert if
 * anything fails. Each property setter raises PropertyChanged only when the value actually
 * changes.
 */
using Acr.UserDialogs;
using System;
using System.Windows.Input;
using Xamarin.Forms;


namespace MelsaTix.ViewModel
{
	public class OrderBidPageViewModel : BaseViewModel
	{
		public delegate void MakeBidDelegate();
		public event MakeBidDelegate BidMade;

		private OrderBidLineDisplay bid;

		/// <summary>
		/// This public backing auto-property can be written directly, which changes the value
		/// without raising PropertyChanged, so bindings should use PickupInfo.
		/// </summary>
		public string _PickupInfo { get; set; }
		public string PickupInfo
		{
			get { return _PickupInfo; }
			set
			{
				if (value != _PickupInfo)
				{
					_PickupInfo = value;
					OnPropertyChanged("PickupInfo");
				}
			}
		}

		public string _DropInfo { get; set; }
		public string DropInfo
		{
			get { return _DropInfo; }
			set
			{
				if (value != _DropInfo)
				{
					_DropInfo = value;
					OnPropertyChanged("DropInfo");
				}
			}
		}

		public string _Comments { get; set; }
		public string Comments
		{
			get { return _Comments; }
			set
			{
				if (value != _Comments)
				{
					_Comments = value;
					OnPropertyChanged("Comments");
				}
			}
		}

		public string _Details { get; set; }
		public string Details
		{
			get { return _Details; }
			set
			{
				if (value != _Details)
				{
					_Details = value;
					OnPropertyChanged("Details");
				}
			}
		}

		public string _DistanceString { get; set; }
		public string DistanceString
		{
			get { return _DistanceString; }
			set
			{
				if (value != _DistanceString)
				{
					_DistanceString = value;
					OnPropertyChanged("DistanceString");
				}
			}
		}

		private string bidResponseString = "";
		public string BidResponseString
		{
			get { return bidResponseString; }
			set {
				if (value != bidResponseString)
				{
					bidResponseString = value;
					OnPropertyChanged("BidResponseString");
				}
			}
		}

		public ICommand BidCommand { get; set; }

		/// <summary>
		/// The passed line is kept in bid so that MakeBid acts on the same object. The copied
		/// strings are a one-time snapshot and do not follow later changes to orderBid.
		/// </summary>
		public OrderBidPageViewModel( OrderBidLineDisplay orderBid)
		{
			bid = orderBid;
			PickupInfo = orderBid.PickupInfo;
			DropInfo = orderBid.DropInfo;
			Comments = orderBid.Comments;
			Details = orderBid.Details;
			DistanceString = orderBid.DistanceString;
			BidResponseString = orderBid.BidResponseString;
			BidCommand = new Command(MakeBid);
		}

		/// <summary>
		/// The page is popped only after bid.MakeBid completes. If bid.MakeBid throws, the page
		/// stays open and the message is shown. A failure from PopAsync is reported under the same
		/// title.
		/// </summary>
		public async void MakeBid()
		{
			try
			{
				await bid.MakeBid();
				await Navigation.PopAsync();
			}
			catch (Exception ex)
			{
				await UserDialogs.Instance.AlertAsync(ex.Message, "Web Service Error", "OK");
			}
		}

	}
}
