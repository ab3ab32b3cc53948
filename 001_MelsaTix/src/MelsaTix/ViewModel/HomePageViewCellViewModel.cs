/*
 * Holds the order-count text for a home page cell and keeps it current from OrderService's
 * MANIFESTREFRESH messages.
 */
using System;
using DraviLin.Model;
using DraviLin.Services;
using static DraviLin.Services.OrderService;
using Xamarin.Forms;
using Plugin.DeviceInfo;
using ModernHttpClient;
using Xamarin.Forms.Xaml;

namespace MelsaTix.ViewModel
{
	public class HomePageViewCellViewModel : BaseViewModel
	{
        string orderCounts { get; set; }
		public string OrderCounts {
			get { return this.orderCounts; }
			set { 
				// Notifies only on an actual change, so repeated identical counts do not trigger
				// rebinding.
				if (value != this.orderCounts) {
					this.orderCounts = value;
					OnPropertyChanged("OrderCounts");
				}
			}
		}
		public HomePageViewCellViewModel() {
            MessagingCenter.Subscribe<OrderService>(this, "MANIFESTREFRESH", (svc) => {
				this.OrderCounts = svc.LastOrderCount.ToString();
			});
        }
	}
}
