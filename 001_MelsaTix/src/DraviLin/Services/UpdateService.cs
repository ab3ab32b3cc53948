/*
 * Sends work recorded offline to the web services in one pass and reports the outcome.
 * ProcessQueue waits briefly for a manifest refresh and refuses to run twice at once. It loads
 * pending rows from the local SQLite tables into in-memory lists, then sends accepts, pickups,
 * deliveries, no-deliveries, photos, attachments, compliance photos, inspections and locations in
 * that order. A failed item stays in its table for the next run and is counted in the
 * UpdateQueueResult, which is stored, broadcast as "UPDATE" and used to set HasQueue.
 * OrderIsInQueue reads the same in-memory lists.
 */
using DraviLin.DataStore;
using DraviLin.Model;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xamarin.Forms;

namespace DraviLin.Services
{
    public class UpdateService : BaseService
    {
        private static UpdateService instance;

        /// <summary>
        /// Created on first access and reused after that, so every caller shares the same lists,
        /// flags and log.
        /// </summary>
        public static UpdateService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UpdateService();
                }
                return instance;
            }

        }

        /// <summary>
        /// Set only after the manifest wait and reset in the finally block, so a second
        /// ProcessQueue call during a run returns null at once.
        /// </summary>
        private bool isProcessing = false;
        public bool IsProcessing { get { return this.isProcessing; } }
        /// <summary>
        /// Holds requested on-duty availability values. Only the most recent push is ever posted:
        /// the top is popped and the rest are discarded.
        /// </summary>
        public Stack<bool> PostOnDuty { get; set; }
        /// <summary>
        /// Progress and error text is only added here. Nothing in this class removes it.
        /// </summary>
        public Queue<string> LogMessages { get; set; }
        public UpdateQueueResult LastQueueResult { get; set; }

        /// <summary>
        /// Snapshots of pending rows, replaced by each ProcessQueue load. The four order lists also
        /// drop each entry once it is handled.
        /// </summary>
        List<OrderAcceptData> acceptQueue = new List<OrderAcceptData>();
        List<OrderPickupData> pickupQueue = new List<OrderPickupData>();
        List<OrderDeliveryData> deliveryQueue = new List<OrderDeliveryData>();
        List<OrderNoDeliveryData> nodeliveryQueue = new List<OrderNoDeliveryData>();
        List<GeoLocationData> locationQueue = new List<GeoLocationData>();
        IList<OrderPhotoData> photoQueue = new List<OrderPhotoData>();
        IList<InspectionData> inspectionQueue = new List<InspectionData>();
        List<AttachmentData> attachQueue = new List<AttachmentData>();
        List<CompliancePhotoData> compliancePhotoQueue = new List<CompliancePhotoData>();

        public UpdateService() : base()
        {
            this.PostOnDuty = new Stack<bool>();
            this.LogMessages = new Queue<string>();
        }
        /// <summary>
        /// Reports whether an order still waits in the in-memory lists from the last load. With
        /// onlyDeliveryQueue true, the accept and pickup lists are skipped but the delivery and
        /// no-delivery lists are still checked.
        /// </summary>
        public bool OrderIsInQueue(string orderNumber, bool onlyDeliveryQueue = false)
        {
            var found = false;
            if (!onlyDeliveryQueue)
            {
                // Each list object is locked only while it is scanned, and the method returns as
                // soon as one list holds the order.
                lock (this.acceptQueue)
                {
                    if (this.acceptQueue.Where(x => x.OrderNumber.Equals(orderNumber)).FirstOrDefault() != null)
                    {
                        found = true;
                    }
                }
                if (found)
                {
                    return true;
                }
                lock (this.pickupQueue)
                {
                    if (this.pickupQueue.Where(x => x.OrderNumber.Equals(orderNumber)).FirstOrDefault() != null)
                    {
                        found = true;
                    }
                }
                if (found)
                {
                    return true;
                }
            }
            lock (this.deliveryQueue)
            {
                if (this.deliveryQueue.Where(x => x.OrderNumber.Equals(orderNumber)).FirstOrDefault() != null)
                {
                    found = true;
                }
            }
            if (found)
            {
                return true;
            }
            lock (this.nodeliveryQueue)
            {
                if (this.nodeliveryQueue.Where(x => x.OrderNumber.Equals(orderNumber)).FirstOrDefault() != null)
                {
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Set at the end of each completed run to whether any item failed, so it stays false after
        /// a run with no failures.
        /// </summary>
        public bool HasQueue { get; set; }
        /// <summary>
        /// Returns null without sending anything when the manifest is still refreshing or a run is
        /// already active; in those cases LastQueueResult, HasQueue and the broadcast are left
        /// untouched.
        /// </summary>
        public async Task<UpdateQueueResult> ProcessQueue()
        {
            var orderService = OrderService.Instance;
            var messageService = MessageService.Instance;

            // Runs before both guards, so even a call that ends up returning null performs this
            // cleanup.
            orderService.CleanupTasks();

            var result = new UpdateQueueResult();
            result.Timestamp = DateTime.Now;

            // pause for up to 10 seconds if the manifest is downloading
            var interval = 0;
            // Checks once a second. Tracing the counter, the break comes when interval reaches 11,
            // so there are at most 11 one-second delays.
            while (orderService.RefreshingManifest)
            {
                this.LogMessages.Enqueue("ProcessQueue Waiting for Manifest to Be done");
                interval++;
                await Task.Delay(1000);
                if (!orderService.RefreshingManifest || interval > 10)
                {
                    break;
                }
            }

            // This early return happens before isProcessing is set, so no flag needs resetting.
            if (orderService.RefreshingManifest)
            {
                this.LogMessages.Enqueue("ProcessQueue Bailing Because Manifest STILL processing");
                return null;
            }

            if (this.isProcessing)
            {
                this.LogMessages.Enqueue("ProcessQueue Already Processing");
                return null;
            }
            this.isProcessing = true;


            var locationService = LocationService.Instance;

            this.LogMessages.Enqueue("Queue Processing STARTED");

            var database = MelsaTixDatabase.Instance.Database;

            try
            {
                // All nine tables are read inside one transaction, so the snapshots are taken
                // together before any sending starts.
                await database.RunInTransactionAsync(tran =>
                {
                    // Order rows whose WebServiceError is empty or equals "Processed" are left out
                    // and never sent by this pass.
                    this.acceptQueue = tran.Table<OrderAcceptData>().Where(x => x.WebServiceError != "" && x.WebServiceError != "Processed").ToList();
                    this.pickupQueue = tran.Table<OrderPickupData>().Where(x => x.WebServiceError != "" && x.WebServiceError != "Processed").ToList();
                    this.deliveryQueue = tran.Table<OrderDeliveryData>().Where(x => x.WebServiceError != "" && x.WebServiceError != "Processed").ToList();
                    this.nodeliveryQueue = tran.Table<OrderNoDeliveryData>().Where(x => x.WebServiceError != "" && x.WebServiceError != "Processed").ToList();
                    // Every location row is loaded, with no error filter.
                    this.locationQueue = tran.Table<GeoLocationData>().ToList();
                    this.photoQueue = tran.Table<OrderPhotoData>().Where(x => x.WebServiceError != "").ToList();
                    this.inspectionQueue = tran.Table<InspectionData>().Where(x => x.ErrorMessage != "").ToList();
                    // Only attachments with MarkedUp set and a non-empty WebServiceError are
                    // queued.
                    this.attachQueue = tran.Table<AttachmentData>().Where(x => x.MarkedUp == true && x.WebServiceError != "").ToList();
                    this.compliancePhotoQueue = tran.Table<CompliancePhotoData>().Where(x => x.WebServiceError != "").ToList();
                });

                // A pending availability is posted both before and after the queue is sent. If
                // posting fails, the value is pushed back so the next attempt retries it.
                if (this.PostOnDuty.Count > 0)
                {
                    var available = this.PostOnDuty.Pop();
                    this.PostOnDuty.Clear();
                    try
                    {
                        await LoginService.Instance.WSLoginPostOnduty(LoginService.Instance.CurrentUser.Id, available);
                    }
                    catch (Exception) { this.PostOnDuty.Push(available); }
                }

                // Iterating a copy lets the loop remove handled entries from the live list without
                // breaking the enumeration.
                foreach (var acceptData in this.acceptQueue.ToList())
                {
                    result.QueueSize++;
                    try
                    {
                        // If no local order row matches, nothing is sent, yet the queued row is
                        // still removed and deleted, so it is dropped for good.
                        var order = await database.Table<OrderData>().Where(x => x.OrderNumber.Equals(acceptData.OrderNumber)).FirstOrDefaultAsync();
                        if (order != null)
                        {
                            this.LogMessages.Enqueue($"UPDATEQUEUE {acceptData.OrderNumber} Accept");
                            var accept = new OrderAccept(acceptData);
                            await orderService.WSOrderAccept(accept);
                            result.Processed++;
                            this.LogMessages.Enqueue($"...SUCCESS {acceptData.OrderNumber} Accept");
                        }
                        // Reached only when the send did not throw. A failure skips removal and
                        // deletion, leaving the row in the table for the next run.
                        this.acceptQueue.Remove(acceptData);
                        await database.DeleteAsync(acceptData);
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UPDATEQUEUE {acceptData.OrderNumber} ACC {ex.ToString()}");
                    }
                }

                foreach (var pickupData in this.pickupQueue.ToList())
                {
                    try
                    {
                        result.QueueSize++;

                        var order = await database.Table<OrderData>().Where(x => x.OrderNumber.Equals(pickupData.OrderNumber)).FirstOrDefaultAsync();
                        if (order != null)
                        {
                            this.LogMessages.Enqueue($"UPDATEQUEUE {pickupData.OrderNumber} PICKUP");
                            var pickup = new OrderPickup(pickupData);
                            var items = await database.Table<LineItemData>().Where(x => x.OrderNumber.Equals(pickupData.OrderNumber)).ToListAsync();
                            foreach (var item in items)
                            {

                                // A line item with LoadKey 0 is sent whole as an item to add. A
                                // keyed item is sent as scanned only when its pick quantity is
                                // above zero; a keyed item with quantity 0 is left out of the
                                // pickup.
                                if (item.LoadKey == 0)
                                {
                                    pickup.ItemsToAdd.Add(new LineItem(item));
                                }
                                else if (item.QuantityScannedAtPick > 0)
                                {
                                    pickup.ScannedItems.Add(new ItemScanned()
                                    {
                                        LoadKey = item.LoadKey,
                                        Barcode = item.Barcode,
                                        QuantityScanned = item.QuantityScannedAtPick,
                                        ScanTime = item.TimeScannedAtPick
                                    });
                                }
                            }

                            await orderService.WSOrderPickup(pickup);
                            result.Processed++;
                            this.LogMessages.Enqueue($"...SUCCESS {pickupData.OrderNumber} Pickup");
                        }
                        this.pickupQueue.Remove(pickupData);
                        await database.DeleteAsync(pickupData);
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UPDATEQUEUE {pickupData.OrderNumber} ONB {ex.ToString()}");
                    }
                }

                foreach (var delvData in this.deliveryQueue.ToList())
                {
                    try
                    {
                        result.QueueSize++;

                        var order = await database.Table<OrderData>().Where(x => x.OrderNumber.Equals(delvData.OrderNumber)).FirstOrDefaultAsync();
                        if (order != null)
                        {
                            this.LogMessages.Enqueue($"UPDATEQUEUE {delvData.OrderNumber} DELIVER");
                            var delv = new OrderDelivery(delvData);
                            var items = await database.Table<LineItemData>().Where(x => x.OrderNumber.Equals(delvData.OrderNumber)).ToListAsync();

                            foreach (var item in items)
                            {
                                // Only items scanned at the drop are reported; unscanned items are
                                // not sent with the delivery.
                                if (item.QuantityScannedAtDrop > 0)
                                {
                                    delv.ScannedItems.Add(new ItemScanned()
                                    {
                                        LoadKey = item.LoadKey,
                                        Barcode = item.Barcode,
                                        QuantityScanned = item.QuantityScannedAtDrop,
                                        ScanTime = item.TimeScannedAtDrop
                                    });
                                }
                            }

                            await orderService.WSOrderDeliver(delv);
                            result.Processed++;
                            this.LogMessages.Enqueue($"...SUCCESS {delvData.OrderNumber} DELIVER");
                        }
                        this.deliveryQueue.Remove(delvData);
                        await database.DeleteAsync(delvData);
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UPDATEQUEUE {delvData.OrderNumber} CLS {ex.ToString()}");

                    }
                }

                foreach (var nodelData in this.nodeliveryQueue.ToList())
                {
                    try
                    {
                        result.QueueSize++;

                        var order = await database.Table<OrderData>().Where(x => x.OrderNumber.Equals(nodelData.OrderNumber)).FirstOrDefaultAsync();
                        if (order != null)
                        {
                            this.LogMessages.Enqueue($"UDPATEQUEUE {nodelData.OrderNumber} NO DELIVERY");
                            var noDelivery = new OrderNoDelivery(nodelData);
                            await orderService.WSOrderNoDeliver(noDelivery);
                            result.Processed++;
                            this.LogMessages.Enqueue($"...SUCCESS {nodelData.OrderNumber} NO DELIVERY");
                        }
                        this.nodeliveryQueue.Remove(nodelData);
                        await database.DeleteAsync(nodelData);
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UPDATEQUEUE {nodelData.OrderNumber} UND {ex.ToString()}");
                    }
                }

                // Photo, attachment and compliance rows are deleted only after a successful send.
                // Their in-memory lists are not trimmed, since each run reloads them.
                foreach (var photoData in this.photoQueue.ToList())
                {
                    try
                    {
                        result.QueueSize++;
                        var photo = new OrderPhoto(photoData);
                        await orderService.WSOrderSendPhoto(photo);
                        await database.DeleteAsync(photoData);
                        result.Processed++;
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UPDATEQUEUE PHOTO {photoData.OrderNumber} {ex.ToString()}");
                    }
                }

                foreach (var attachdata in this.attachQueue.ToList())
                {
                    try
                    {
                        result.QueueSize++;
                        var attachment = new Attachment(attachdata);
                        await orderService.WSOrderSendAttachment(attachment);
                        await database.DeleteAsync(attachdata);
                        result.Processed++;
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UDPATEQUEUE ATTACH {attachdata.OrderNumber} {ex.ToString()}");
                    }
                }

                foreach (var compdata in this.compliancePhotoQueue.ToList())
                {
                    try
                    {
                        result.QueueSize++;
                        var compliancePhoto = new CompliancePhoto(compdata);
                        await messageService.WSContractorSendCompliancePhoto(compliancePhoto);
                        await database.DeleteAsync(compdata);
                        result.Processed++;
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UPDATEQUEUE COMPPHOTO {compdata.UserId} {ex.ToString()}");
                    }
                }

                // Inspections add to Processed or Failed but not to QueueSize, so those counts can
                // exceed QueueSize.
                foreach (var insp in this.inspectionQueue)
                {
                    var inspection = insp.ToInspection();

                    // This read happens outside the inner try. If it throws, the outer catch ends
                    // the run, and the locations and the closing availability post are skipped.
                    var detailItems = await MelsaTixDatabase.Instance.Database.Table<InspectionDetailItemData>()
                        .Where(x => x.InspectionId == inspection.Id).ToListAsync();

                     inspection.SetInspectionItems(detailItems);

                    // The response body is expected to be XML holding a single int, which is read
                    // as the new inspection id.
                    var serializer = new XmlSerializer(typeof(int));

                    try
                    {
                        var response = await InspectionService.Instance.WSAddNewInspectionAsync(inspection);
                        var newId = (int)serializer.Deserialize(await response.ReadAsStreamAsync());
                        inspection.InspectionId = newId;
                        inspection.ExternalId = newId;

                        insp.InspectionId = newId;
                        insp.ExternalId = newId;
                        insp.Downloaded = true;
                        // Clearing the error keeps this row out of the next load; on failure the
                        // exception text is stored instead, so the row is loaded and sent again.
                        insp.ErrorMessage = "";
                        result.Processed++;
                    }
                    catch (Exception ex)
                    {
                        insp.ErrorMessage = ex.ToString();
                        result.Failed++;
                        result.FailedMessages.Add($"Inspection {insp.TimeStamp.ToShortDateString()} {ex.ToString()}");
                    }
                    finally
                    {
                        // The row is written back whether the send succeeded or failed, so the new
                        // id or the error text is saved either way.
                        await database.UpdateAsync(insp);
                    }
                }

                // Locations are sent last, each deleted only after its own send succeeds.
                foreach (var loc in this.locationQueue.ToList())
                {
                    try
                    {
                        result.QueueSize++;
                        var location = new GeoLocation(loc);
                        await locationService.WSLocation(location);
                        await database.DeleteAsync(loc);
                        result.Processed++;
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.FailedMessages.Add($"UPDATEQUEUE GPS {loc.ToString()} {ex.ToString()}");
                    }
                }

                if (this.PostOnDuty.Count > 0)
                {
                    var available = this.PostOnDuty.Pop();
                    this.PostOnDuty.Clear();
                    try
                    {
                        await LoginService.Instance.WSLoginPostOnduty(LoginService.Instance.CurrentUser.Id, available);
                    }
                    catch (Exception) { this.PostOnDuty.Push(available); }
                }


            }
            catch (Exception ex)
            {
                // An exception escaping the steps above still yields a result, but only its
                // message is recorded; Failed is not increased for it.
                result.FailedMessages.Add(ex.Message);
                this.LogMessages.Enqueue($"UPDATE QUEUE EXCEPTION: {ex.Message}");

            }
            finally
            {
                // Always runs, so the processing flag is released even after an unexpected
                // exception.
                this.isProcessing = false;
                this.LogMessages.Enqueue("Queue Processing ENDED");

            }
            // Measured in milliseconds from the Timestamp set at entry, so the time spent waiting
            // for the manifest is included.
            result.Duration = (int)(DateTime.Now - result.Timestamp).TotalMilliseconds;
            this.LastQueueResult = result;
            this.HasQueue = result.Failed > 0;
            // Subscribers to "UPDATE" receive the same result object that is returned and kept in
            // LastQueueResult.
            MessagingCenter.Send(result, "UPDATE");
            return result;
        }

        /// <summary>
        /// Only publishes a "START" message with this service as sender; it does not run the queue
        /// itself.
        /// </summary>
        public void SendProcessRequest()
        {
            MessagingCenter.Send<UpdateService>(this, "START");
        }
    }
}
