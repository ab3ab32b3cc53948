using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraviLin.Model
{
    /// <summary>
    /// One manifest line with separate pick and drop scan counts, converted to and from
    /// LineItemData.
    /// </summary>
    public class LineItem
    {
        public int Id { get; set; }

        public string OrderNumber { get; set; }

        public int LoadKey { get; set; }


        public int Quantity { get; set; }

        public string Barcode { get; set; }

        public string Description { get; set; }

        public string PartNumber { get; set; }

        //On the PICK Scan
        public int QuantityScannedAtPick { get; set; }

        public DateTime TimeScannedAtPick { get; set; }
        //On the DROP Scan - many uses the 'two part scan' method to make sure that we dropp off what we picked up. 
        public int QuantityScannedAtDrop { get; set; }

        public DateTime TimeScannedAtDrop { get; set; }

        //Commodity can store currency types such as QuikCoins, CABillCoin. 
        public string Commodity { get; set; }

        //manifest notes can store special commands. NOSHORT, DIVSCREEN, NOEDIT
        public string Notes { get; set; }

        //Hand entered means that the user typed in a number and did not scan the item (delivery may be different)
        public bool HandEntered { get; set; }

        //Is currency content is used in conjunction with the expanded view for currency manifests to include the content
        public bool IsCurrencyCoins { get; set; }

        //SF will always pass this as 1. Camera operator should set to false if they receive an entire load in a single pick
        public bool ScanInProgressAtDrop { get; set; }

        //can be used for multiple purposes, in RouteCtl expanded view show currency content i.e. denotes, amounts, etc.
        public List<LineItemContent> CurrencyContents { get; set; }

        //can contain a list of coins available
        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public List<string> CoinTypesAvailable { get; set; }

        public LineItem()
        {
            OrderNumber = "";
            Barcode = "";
            Description = "";
            PartNumber = "";
            // Strings and the content list start non-null so the display properties can trim and
            // iterate a fresh item.
            CurrencyContents = new List<LineItemContent>();
            Notes = "";
        }

        public LineItem(DataStore.LineItemData data)
        {
            this.Id = data.Id;
            this.OrderNumber = data.OrderNumber;
            this.LoadKey = data.LoadKey;
            this.Quantity = data.Quantity;
            this.Barcode = data.Barcode;
            this.Description = data.Description;
            this.PartNumber = data.PartNumber;
            this.QuantityScannedAtPick = data.QuantityScannedAtPick;
            this.QuantityScannedAtDrop = data.QuantityScannedAtDrop;
            this.TimeScannedAtPick = data.TimeScannedAtPick;
            this.TimeScannedAtDrop = data.TimeScannedAtDrop;
            this.Commodity = data.Commodity;
            this.Notes = data.Notes;
            this.HandEntered = data.HandEntered;
            this.IsCurrencyCoins = data.IsCurrencyCoins;
            this.ScanInProgressAtDrop = data.ScanInProgressAtDrop;
            // Currency contents are not taken from the data record. The list starts empty and has
            // to be filled separately.
            this.CurrencyContents = new List<LineItemContent>();
        }

        /// <summary>
        /// CurrencyContents and CoinTypesAvailable are not carried into the data record.
        /// </summary>
        public DataStore.LineItemData ToLineItemData()
        {
            return new DataStore.LineItemData()
            {
                Id = this.Id,
                OrderNumber = this.OrderNumber,
                LoadKey = this.LoadKey,
                Quantity = this.Quantity,
                Barcode = this.Barcode,
                Description = this.Description,
                PartNumber = this.PartNumber,
                QuantityScannedAtDrop = this.QuantityScannedAtDrop,
                QuantityScannedAtPick = this.QuantityScannedAtPick,
                Commodity = this.Commodity,
                Notes = this.Notes,
                HandEntered = this.HandEntered,
                IsCurrencyCoins = this.IsCurrencyCoins,
                ScanInProgressAtDrop = this.ScanInProgressAtDrop,
                TimeScannedAtPick = this.TimeScannedAtPick,
                TimeScannedAtDrop = this.TimeScannedAtDrop
            };
        }

        /// <summary>
        /// status of scanned quantity at pick up for manifest item 
        /// </summary>
        public string PickupScan
        {
            get
            {
                string status = "";
                if (!IsCurrencyCoins)
                {
                    // Barcode "A12" with 3 of 5 picked gives "A12 3 of 5 Scanned In". A blank
                    // barcode shows the part number with no count.
                    if (!string.IsNullOrEmpty(Barcode.Trim()))
                        status = Barcode.Trim() + " " + QuantityScannedAtPick.ToString().Trim() +
                                 " of " + Quantity.ToString().Trim() + " Scanned In";
                    else
                        status = PartNumber.Trim(); 
                }
                else
                {
                    status = CurrencyContentString;
                }
                return status;
            }
        }

        /// <summary>
        /// status of scanned quantity at delivery for manifest item 
        /// </summary>
        public string DeliveryScan
        {
            get
            {
                string status = "";
                if (!IsCurrencyCoins)
                {
                    // Same layout as PickupScan but uses the drop count, e.g. "A12 2 of 5 Scanned
                    // Out".
                    if (!string.IsNullOrEmpty(Barcode.Trim()))
                        status = Barcode.Trim() + " " + QuantityScannedAtDrop.ToString().Trim() +
                                 " of " + Quantity.ToString().Trim() + " Scanned Out";
                    else
                        status = PartNumber.Trim();
                }
                else
                {
                    status = CurrencyContentString;
                }
                return status;
            }
        }

        /// <summary>
        /// status of scanned quantity on board the vehicle between pickup and delivery 
        /// </summary>
        public string OnBoard
        {
            get
            {
                string status = "";
                // Currency items are not treated specially here. The count is picked minus
                // dropped: 5 picked, 2 dropped, quantity 6 gives "A12 3 of 6 Onboard".
                if (!string.IsNullOrEmpty(Barcode.Trim()))
                    status = Barcode.Trim() + " " + (QuantityScannedAtPick - QuantityScannedAtDrop).ToString().Trim() +
                             " of " + Quantity.ToString().Trim() + " Onboard";
                else
                    status = PartNumber.Trim();

                return status;
            }
        }

        public string CurrencyContentString
        {
            get
            {
                var builder = new System.Text.StringBuilder();
                foreach(var item in CurrencyContents)
                {
                    // Each entry is followed by a newline, trailing one included. An empty list
                    // gives an empty string.
                    builder.Append(item.ToString() + Environment.NewLine);
                }
                return builder.ToString();
            }
        }

        //will return quantity delviered or zero if item was not picked up on the manifest
        //or quantity delivered would be more than original manifest's quantity
        public int Recieve(int quantity)
        {
            // Accepted only when the unpicked remainder covers the whole request. With Quantity 10
            // and 8 picked, 2 is taken, while 3 returns 0 and changes nothing.
            if (Quantity - QuantityScannedAtPick >= quantity)
            {
                QuantityScannedAtPick = QuantityScannedAtPick + quantity;
                TimeScannedAtPick = DateTime.Now;
                ScanInProgressAtDrop = true;
                return quantity;
            }
            
            return 0;
        }

        /// <summary>
        /// will return quantity delviered or zero if total quantity was already delivered
        /// </summary>
        /// <param name="quantity"></param>
        /// <returns></returns>
        public int Deliver(int quantity)
        {
            // Only an already complete drop count is refused. A larger request is added in full:
            // Quantity 10, 9 dropped, deliver 5 leaves 14.
            if (QuantityScannedAtDrop < Quantity)
            {
                this.QuantityScannedAtDrop += quantity;
                this.TimeScannedAtDrop = DateTime.Now;
                this.ScanInProgressAtDrop = true;
                return quantity;
            }
            return 0;
        }

        /// <summary>
        /// Matching ignores case and looks for the word anywhere in Notes.
        /// </summary>
        public bool ScanMandatory
        {
            get
            {
                //return the NOSHORT notes field
                return Notes.ToUpper().Contains("NOSHORT");
            }
        }

        public bool ValidateShort
        {
            get
            {
                //return the VALIDATESHORT notes field
                return Notes.ToUpper().Contains("VALIDATESHORT");
            }
        }


        ~LineItem()
        {
            this.CurrencyContents = null;
        }

    }


    /// <summary>
    /// One currency entry within a line item, shown in the expanded currency view.
    /// </summary>
    public class LineItemContent
    {
        public int LineItemId { get; set; }
        public string PartNumber { get; set; }
        public int CurrencyPosition { get; set; }
        public string CurrencyId { get; set; }
        public int BagPosition { get; set; }
        public string BagId { get; set; }
        public int DenPosition { get; set; }
        public string Denotes { get; set; }
        public int Quantity { get; set; }
        public decimal CurrencyAmount { get; set; }
        public bool Editable { get; set; }
        public bool CoinEntry { get; set; }

        public override string ToString()
        {
            // The "c" format takes the currency symbol from the current culture, not from
            // CurrencyId. "JMD", 1250, quantity 3, bag "B7", Denotes "X" gives "JMD $1,250.00 - 3
            // B7 (X)" under en-US.
            string result = CurrencyId.Trim() + " " + CurrencyAmount.ToString("c");
            if (!string.IsNullOrEmpty(Denotes))
            {
                result += string.Format(" - {0} {1} ({2})", Quantity, BagId, Denotes);
            }
            return result;
        }

    
        public LineItemContent()
        {
            PartNumber = "";
            // A new entry is "JMD" unless set otherwise. The other strings start empty so ToString
            // can trim them.
            CurrencyId = "JMD";
            BagId = "";
            Denotes = "";
        }
    }
}
