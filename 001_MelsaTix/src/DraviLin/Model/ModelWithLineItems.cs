using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Model
{
    public static class ModelWithLineItemFunctions
    {
        /// <summary>
        /// Returns -1 when no line item has the barcode. Items with the trimmed barcode are tried
        /// in turn until one accepts a positive quantity. If none accepts, the last item's result
        /// is returned and no scan is recorded.
        /// </summary>
        public static int ModelReceiveBarcode(this IModelWithLineItems model, string barcode, int quantity, out LineItem itemScanned)
        {
            int quantityScanned = -1;
            itemScanned = null;
            foreach (LineItem item in model.LineItemsInterface.Where(x => x.Barcode.Trim() == barcode.Trim()))
            {
                itemScanned = item;
                quantityScanned = itemScanned.Recieve(quantity);
                if (quantityScanned > 0)
                {
                    // scanned this barcode ok so stop loop
                    break;
                }
            }

            //if scanned this barcode ok then also add a scanneditem to the model's list of scanned items at this location
            if (quantityScanned > 0 && model.PickupRequestInterface != null)
            {
                int currentLoadKey = itemScanned.LoadKey;
                // Scans add up per barcode and load, so a repeated scan raises QuantityScanned on
                // the existing record instead of adding a new one.
                ItemScanned scan = model.PickupRequestInterface.ScannedItemsInterface.Where(x => x.Barcode == barcode && x.LoadKey == currentLoadKey).FirstOrDefault();
                {
                    // select the scanned item for this load from the list of items scanned at this location
                    if (scan == null)
                    {
                        // first time scanned so add new item scanned and increment quantity
                        model.PickupRequestInterface.ScannedItemsInterface.Add(new ItemScanned()
                        {
                            LoadKey = itemScanned.LoadKey,
                            QuantityScanned = quantityScanned,
                            Barcode = itemScanned.Barcode,
                            ScanTime = DateTime.Now
                        });
                    }
                    else
                    {
                        scan.ScanTime = DateTime.Now;
                        // item was scanned so update the quantity scanned
                        scan.QuantityScanned += quantityScanned;
                    }
                }
            }

            return quantityScanned;
        }

        /// <summary>
        /// Adds a barcode that is not on the stop as a new single piece, already counted as picked
        /// up, with LoadKey 0. PickupRequestInterface must already exist.
        /// </summary>
        public static LineItem ModelAddBarCode(this IModelWithLineItems model, string barcode, string orderNumber, bool handEntered)
        {
            LineItem itemScanned = new LineItem()
            {
                LoadKey = 0,
                Quantity = 1,
                QuantityScannedAtPick = 1,
                Description = "",
                Barcode = barcode,
                PartNumber = barcode,
                OrderNumber = orderNumber,
                HandEntered = handEntered,
                ScanInProgressAtDrop = true,
                TimeScannedAtPick = DateTime.Now
            };

            model.LineItemsInterface.Add(itemScanned);

            model.PickupRequestInterface.ScannedItemsInterface.Add(new ItemScanned()
            {
                LoadKey = 0,
                QuantityScanned = 1,
                Barcode = barcode
            });

            return itemScanned;
        }


        /// <summary>
        /// Works like ModelReceiveBarcode for drops. It returns -1 when no item matches, and the
        /// record for a LoadKey and barcode grows with each delivery.
        /// </summary>
        public static int ModelDeliverBarcode(this IModelWithLineItems model, string barcode, int quantity, out LineItem lineItem)
        {
            int quantityDelivered = -1;
            lineItem = null;

            foreach (LineItem item in model.LineItemsInterface.Where(x => x.Barcode.Trim().Equals(barcode.Trim())))
            {
                lineItem = item;
                quantityDelivered = lineItem.Deliver(quantity);
                if (quantityDelivered > 0)
                {
                    // delivered this item ok so stop loop
                    break;
                }
            }

            //if delivered ok then also add a scanneditem to the locations list of scanned items
            if (quantityDelivered > 0 && model.DeliveryRequestInterface != null)
            {
                int currentLoadKey = lineItem.LoadKey;
                string currentBarcode = lineItem.Barcode;
                // select the scanned item for this load from the list of items scanned at this location

                // look for an existing item to update with the same load key and barcode
                ItemScanned scan = model.DeliveryRequestInterface.ScannedItemsInterface.Where(x => x.LoadKey == currentLoadKey && x.Barcode == currentBarcode).FirstOrDefault();
                if (scan == null)
                {
                    // first time scanned this load, so add new item scanned and increment quantity
                    model.DeliveryRequestInterface.ScannedItemsInterface.Add(new ItemScanned()
                    {
                        LoadKey = lineItem.LoadKey,
                        QuantityScanned = quantityDelivered,
                        Barcode = lineItem.Barcode,
                        ScanTime = DateTime.Now
                    });
                }
                else
                {
                    scan.QuantityScanned += quantityDelivered;
                    scan.ScanTime = DateTime.Now;
                }
            }
            return quantityDelivered;
        }

        /// <summary>
        /// Removes the last item scanned by giving the lineitem back its scanned quantity and removes it from the model scanned items
        /// </summary>
        public static int ModelUndoLastBarcodeReceived(this IModelWithLineItems model)
        {
            if (model.PickupRequestInterface != null && model.PickupRequestInterface.ScannedItemsInterface != null)
            {
                var itemScanned = model.PickupRequestInterface.ScannedItemsInterface.LastOrDefault();
                if (itemScanned != null)
                {
                    var item = model.LineItemsInterface.Where(x => x.Barcode.Equals(itemScanned.Barcode) && x.LoadKey == itemScanned.LoadKey).FirstOrDefault();
                    if (item != null)
                    {
                        item.QuantityScannedAtPick -= itemScanned.QuantityScanned;
                    }

                    model.PickupRequestInterface.ScannedItemsInterface.Remove(itemScanned);
                    return itemScanned.QuantityScanned;
                }
            }

            return 0;
        }

        public static void ModelUndoLastBarcodeDelivered(this IModelWithLineItems model)
        {
            // Same as the pickup undo, working on drop counts and the delivery request.
            if (model.DeliveryRequestInterface != null && model.DeliveryRequestInterface.ScannedItemsInterface != null)
            {
                var itemScanned = model.DeliveryRequestInterface.ScannedItemsInterface.LastOrDefault();
                if (itemScanned != null)
                {
                    var item = model.LineItemsInterface.Where(x => x.Barcode.Equals(itemScanned.Barcode) && x.LoadKey == itemScanned.LoadKey).FirstOrDefault();
                    if (item != null)
                    {
                        item.QuantityScannedAtDrop -= itemScanned.QuantityScanned;
                    }

                    model.DeliveryRequestInterface.ScannedItemsInterface.Remove(itemScanned);
                }
            }
        }

        /// <summary>
        /// True when at least one line item has a barcode. Barcodeless items such as coins are not
        /// counted.
        /// </summary>
        public static bool ModelHasLineItemsToScan(this IModelWithLineItems model)
        {
            return model.LineItemsInterface.Where(x => !string.IsNullOrEmpty(x.Barcode)).Count() > 0;
        }
    }
}
