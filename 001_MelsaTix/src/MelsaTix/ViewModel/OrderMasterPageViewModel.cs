/*
 * Supplies the fixed entries shown in the order master page's list, each with a numeric ID, a
 * label and an icon file name. SampleListClass is the plain row type those entries use, and the
 * list is built once in the constructor.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using DraviLin.Services;
using Acr.UserDialogs;
using DraviLin.Model;


namespace MelsaTix.ViewModel
{
    public class OrderMasterPageViewModel : BaseViewModel
    {
        public List<SampleListClass> OrderMasterListItem { get; set; }


        public OrderMasterPageViewModel()
        {
            try
            {
                // IDs run 1 to 7 in display order and every entry uses the same icon file. It is a
                // plain List, so later changes to it raise no change notifications.
                OrderMasterListItem = new List<SampleListClass>()
                {
                    new SampleListClass{ID= 1, Text="All", Icon="Test.png"},
                    new SampleListClass{ID= 2, Text="Open", Icon="Test.png"},
                    new SampleListClass{ID= 3, Text="Picks", Icon="Test.png"
                    },
                    new SampleListClass{ID= 4, Text="Drops", Icon="Test.png"},
                    new SampleListClass{ID= 5, Text="Stop Name", Icon="Test.png"},
                    new SampleListClass{ID= 6, Text="GPS", Icon="Test.png"},
                    new SampleListClass{ID= 7, Text="Customer", Icon="Test.png"}
                };

            }
            catch (Exception e)
            {
                // A failure while building the list is shown as an alert instead of being thrown,
                // which leaves OrderMasterListItem null.
                UserDialogs.Instance.Alert(e.Message, "Unhandeled Exception", "Ok");
            }
        }


    }

    public class SampleListClass
    {

        public int ID { get; set; }
        public string Icon { get; set; }
        public string Text { get; set; }
    }

}
