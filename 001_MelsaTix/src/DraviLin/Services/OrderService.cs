/*
 * Keeps a local database of a contractor's orders, stops and line items in step with a remote
 * order web service, and builds the manifests that are read back from that database. GetManifest
 * picks which download to run and passes any result to saveManifestDownload, which merges it into
 * the tables. It then builds a stops, order or location manifest from the stored rows. Status
 * changes such as accept, pickup, delivery and no-delivery are written locally first and then
 * posted by a TryWS method whose task is kept in OrderTasks. When a post throws, the request is
 * stored with WebServiceError set, and saveManifestDownload treats such rows as still queued.
 * State is shared through the Instance singleton, including lastManifestDownload, LastOrderCount
 * and LogMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DraviLin.DataStore;
using DraviLin.Model;
using System.Net.Http.Headers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DraviLin.Services
{
  /// <summary>
  /// Uses the Database, HttpGet, HttpPost and XmlSerializeObjectToBytes members unqualified; some
  /// methods reach the same store through MelsaTixDatabase.Instance.Database instead.
  /// </summary>
  public class OrderService:BaseService
  {
    /// <summary>
    /// Both collections start empty, so tasks and log lines can be added before any download has
    /// run.
    /// </summary>
    public OrderService()
    {
      OrderTasks = new List<Task<PostResult>>();
      LogMessages = new Queue<string>();
    }
    private static OrderService instance;
    /// <summary>
    /// Created on first read and reused afterwards; PickupLocation also goes through this property
    /// for its post.
    /// </summary>
    public static OrderService Instance
    {
      get
      {
        if (instance == null)
        {
          instance = new OrderService();
        }
        return instance;
      }
    }

    public string NextStopId { get; set; }

    public int LastOrderCount { get; set; }

    /// <summary>
    /// Reads the field of the object that Instance created, so it reports that singleton's
    /// LastOrderCount.
    /// </summary>
    public static int OrderCount
    {
      get
      {
        return instance.LastOrderCount;
      }
    }
    /// <summary>
    /// Starts at a far-past value, so the first DownloadIfNeeded check sees an age beyond any
    /// CacheTimeout and downloads. It is set to now at the start of each save, reset by
    /// ClearLastManifestDownload, and copied into every built manifest as LastRefreshed.
    /// </summary>
    private DateTime lastManifestDownload = new DateTime(1900, 1, 1);

    /// <summary>
    /// When true, the next DownloadIfNeeded call downloads whatever the cache age is, and clears
    /// the flag once DownloadManifestCall returns without throwing.
    /// </summary>
    public bool ForceRefresh { get; set; }

    /// <summary>
    /// Holds the background post tasks started by AcceptOrder, PickupOrder, DeliverOrder,
    /// NoDeliverOrder, NextStop and PickupLocation. None are awaited in this class, so the list
    /// grows until CleanupTasks removes the finished ones.
    /// </summary>
    public List<Task<PostResult>> OrderTasks { get; set; }

    public void CleanupTasks()
    {
      // Iterates a copy because removing from the list while enumerating it would throw.
      // IsCompleted is also true for faulted and cancelled tasks, so those are removed as well.
      foreach (var task in OrderTasks.ToList())
      {
        if (task.IsCompleted)
        {
          OrderTasks.Remove(task);
        }
      }
    }

    /// <summary>
    /// Trace of manifest and posting steps; this class only enqueues into it and never dequeues.
    /// </summary>
    public Queue<string> LogMessages { get; set; }
    public bool SavingManifest { get; private set; }

    /// <summary>
    /// True only while GetManifest is inside its download try block; the finally resets it even
    /// when the download throws.
    /// </summary>
    public bool RefreshingManifest { get; private set; }

    /// <summary>
    /// Merges one download into the local tables in separate transactions: an upsert for each
    /// order, then customer exceptions and notification cleanup, then deletion of local orders the
    /// download no longer lists. An existing order that still has a request with a WebServiceError
    /// other than the empty string is not overwritten, so the local change that request carries
    /// stays in place.
    /// </summary>
    private async Task saveManifestDownload(ManifestDownload manifestDownload)
		{
			// Taken before any work, so the final log line measures the whole save and manifests
			// report when this save began.
			lastManifestDownload = DateTime.Now;
			// Counts orders as downloaded, in every status; getOpenOrdersFromDb later overwrites
			// it with the open-only count.
			LastOrderCount = manifestDownload.Orders.Count;

			foreach (var o in manifestDownload.Orders)
			{
				// pre-process manifest download
				if (o.IsPick)
				{
					// A pick order takes its Sequence from its "P" stop and a drop order from its
					// "D" stop, so sorting orders by Sequence follows the download's stop order.
					// For example, an order whose "P" stop has Sequence 3 is stored with Sequence
					// 3.
					var stop = manifestDownload.OrderStops.Where(x => x.OrderNumber == o.OrderNumber && x.Type == "P").FirstOrDefault();
					o.Sequence = stop.Sequence;
				}
				else if (o.IsDrop)
				{
					var stop = manifestDownload.OrderStops.Where(x => x.OrderNumber == o.OrderNumber && x.Type == "D").FirstOrDefault();
					o.Sequence = stop.Sequence;
				}

				// Converted only after Sequence is set, so the stored row carries it.
				OrderData orderdata = o.ToOrderData();

				// Both are deferred Select queries; they are evaluated only when the transactions
				// below loop over them.
				var stopdatalist = manifestDownload.OrderStops.Where(x => x.OrderNumber.Equals(o.OrderNumber)).Select(x=> x.ToOrderStopData());
				var lineitemdatalist = o.LineItems.Select(x => x.ToLineItemData());

				// Filled inside the first transaction and read after it, which is why they live
				// outside the lambda.
				OrderData dborder = null;
				List<OrderStopData> dbstops = new List<OrderStopData>();
				List<LineItemData> dbitems = new List<LineItemData>();
				bool inqueue = false;
				// Read-only pass that loads the stored order, its stops and items, and decides
				// whether a request for it is queued. Each status is checked against one table:
				// ACC against OrderAcceptData, ONB against OrderPickupData and CLS against
				// OrderDeliveryData; any other status never sets inqueue.
				await Database.RunInTransactionAsync((tran) =>
				{
					dborder = tran.Table<OrderData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).FirstOrDefault();
					if (dborder != null)
					{
						dbstops = tran.Table<OrderStopData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList();
						dbitems = tran.Table<LineItemData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList();
						if (dborder.StatusDescription.Equals("ACC"))
						{
							if (tran.Table<OrderAcceptData>().Where(x => x.OrderNumber.Equals(o.OrderNumber) && x.WebServiceError != "").Count() > 0)
							{
								inqueue = true;
							}
						}
						if (dborder.StatusDescription.Equals("ONB"))
						{
							if (tran.Table<OrderPickupData>().Where(x => x.OrderNumber.Equals(o.OrderNumber) && x.WebServiceError != "").Count() > 0)
							{
								inqueue = true;
							}
						}
						if (dborder.StatusDescription.Equals("CLS"))
						{
							if (tran.Table<OrderDeliveryData>().Where(x => x.OrderNumber.Equals(o.OrderNumber) && x.WebServiceError != "").Count() > 0)
							{
								inqueue = true;
							}
						}
					}
				});

				if (dborder != null)
				{
					
					// A queued order keeps its stored row, stops and items exactly as they are
					// until a later download finds nothing queued.
					if (inqueue)
					{
						LogMessages.Enqueue($"..NOT updating {dborder.OrderNumber} it is inqueue");
					}
					else
					{
						LogMessages.Enqueue($"..updating {dborder.OrderNumber} ");
						// update stops and items
						await Database.RunInTransactionAsync((tran) =>
						{
                            // Overwrites the stored order by primary key with the downloaded
                            // values, status included.
                            tran.Update(orderdata);

							// Stops are replaced wholesale: every stored stop is deleted before
							// the downloaded ones are inserted.
							foreach (var stop in dbstops)
							{
								tran.Delete(stop);
							}
							foreach (var s in stopdatalist)
							{
								tran.Insert(s);
							}
							// Items with ScanInProgressAtDrop set survive; every other item is
							// deleted and removed from dbitems, leaving only the survivors there.
							// A copy is iterated because dbitems changes inside the loop.
							foreach (var item in dbitems.ToList())
							{
                                if (!item.ScanInProgressAtDrop)
								{
									tran.Delete(item);
									dbitems.Remove(item);
								}
							}
							foreach (var item in lineitemdatalist)
							{
                                // A downloaded item is inserted only if no surviving item has the
                                // same Barcode, so an item mid-scan keeps its stored row. Example:
                                // stored A (scanning) and B, downloaded A and C, gives B deleted,
                                // A kept as stored, and C inserted.
                                if (dbitems.Where(x => x.Barcode.Equals(item.Barcode)).FirstOrDefault() == null)
								{
                                    try
                                    {
                                        tran.Insert(item);
                                    }
                                    catch (Exception ex)
									{
										// The fixed message tags which insert failed; the
										// exception leaves the transaction lambda and propagates
										// out of saveManifestDownload to GetManifest.
										throw new Exception("UpdateOrderLineItemInsert", ex);
									}
								}
							}
						});
					}
				}
				else
				{
					// insert order and stops and items
					await Database.RunInTransactionAsync((tran) =>
					{
                        // A new order is inserted with all its downloaded stops and items, and
                        // each insert is wrapped so the thrown message names the failing step.
                        try
						{
							tran.Insert(orderdata);
						}
						catch (Exception ex)
						{
							throw new Exception("InsertOrder", ex);
						}
						foreach (var s in stopdatalist)
						{
                            try
							{
								tran.Insert(s);
							}
							catch (Exception ex)
							{
								throw new Exception("InsertOrderStop", ex);
							}

						}
						foreach (var item in lineitemdatalist)
						{
							try
							{
								tran.Insert(item);
							}
							catch (Exception ex)
							{
								throw new Exception("InsertLineItem", ex);
							}
						}
					});
				}
			}

			// remove from CustomerDeliveryException and add the new ones
			await Database.RunInTransactionAsync((tran) =>
			{
				// Customer exceptions are replaced only when the download carries a list: a null
				// list keeps the stored rows, while an empty list clears them all.
				if (manifestDownload.CustomerExceptions != null)
				{
					tran.DeleteAll<CustomerDeliveryExceptionData>();
					foreach (var ce in manifestDownload.CustomerExceptions)
					{
						// Each customer entry expands into a list of rows that is inserted as one
						// batch.
						tran.InsertAll(ce.ToCustomerDeliveryExceptionList(), true);
					}
				}
				// Notification messages tied to an order are deleted once that order is missing
				// from the download; messages without an order number are kept.
				foreach (var m in tran.Table<NotificationMessageData>().Where(x => x.OrderNumber != string.Empty).ToList())
				{
					if (!string.IsNullOrEmpty(m.OrderNumber))
					{
						var o = manifestDownload.Orders.Where(x => x.OrderNumber.Equals(m.OrderNumber)).FirstOrDefault();
						if (o == null)
						{
							tran.Delete(m);
						}
					}
				}
			});

			// remove deleted orders and stops and items
			await Database.RunInTransactionAsync((tran) =>
			{
				// Collects local orders that the download no longer lists. A missing CLS order is
				// kept while any of its delivery rows still has a WebServiceError, so that queued
				// delivery survives; any other missing order is removed.
				List<OrderData> delorders = new List<OrderData>();
				foreach (var o in tran.Table<OrderData>())
				{
					if (manifestDownload.Orders.Where(x => x.OrderNumber.Equals(o.OrderNumber)).Count() <= 0)
					{
						if (o.StatusDescription.Equals("CLS"))
						{
							if (tran.Table<OrderDeliveryData>().Where(x => x.OrderNumber.Equals(o.OrderNumber) && x.WebServiceError != "").Count() == 0)
							{
								delorders.Add(o);
							}
						}
						else
						{
							delorders.Add(o);
						}
					}
				}
				// Rows are collected first and deleted here, so the OrderData table is not changed
				// while its query is still being read.
				foreach (var o in delorders)
				{
					// Every table keyed by the order number is cleared before the order row
					// itself, including any stored accept, pickup, delivery and no-delivery rows,
					// attachments and photos.
					foreach (var s in tran.Table<OrderStopData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(s);
					}
					foreach (var i in tran.Table<LineItemData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(i);
					}
					foreach (var a in tran.Table<AttachmentData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(a);
					}
					foreach (var ar in tran.Table<OrderAcceptData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(ar);
					}
					foreach (var pd in tran.Table<OrderPickupData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(pd);
					}
					foreach (var dd in tran.Table<OrderDeliveryData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(dd);
					}
					foreach (var nd in tran.Table<OrderNoDeliveryData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(nd);
					}
					foreach (var p in tran.Table<OrderPhotoData>().Where(x => x.OrderNumber.Equals(o.OrderNumber)).ToList())
					{
						tran.Delete(p);
					}
					tran.Delete(o);
				}
			});

			// Elapsed time since lastManifestDownload was set at the start of this method.
			LogMessages.Enqueue($"Save Manifest took {(DateTime.Now - lastManifestDownload).TotalMilliseconds} ms");

			// Sent only after every transaction has finished, so a subscriber that rebuilds a
			// manifest reads the merged tables.
			MessagingCenter.Send(this, "MANIFESTREFRESH");
		}
		/// <summary>
		/// Builds a stop list from open orders. A pick order contributes every stored stop it has,
		/// in the order getOrderStopsFromDb returns them; any other order contributes only its "D"
		/// stop. The order named in OrderNextStopData is flagged, and for a pick order the flag
		/// lands on the last stop added for it.
		/// </summary>
		private async Task<Manifest> getStopsManifest()
		{
			Manifest manifest = new Manifest();

			var loc = LocationService.Instance.LastLocation;

			// Only the first row is read; NextStop deletes all rows before inserting its single
			// one.
			var nextStop = await MelsaTixDatabase.Instance.Database.Table<OrderNextStopData>().FirstOrDefaultAsync();

			// getOrderStopsFromDb also calls getOpenOrdersFromDb, so open orders are queried twice
			// here and LastOrderCount is refreshed both times.
			var stops = await getOrderStopsFromDb();
			var orders = await getOpenOrdersFromDb();
			foreach (var o in orders)
			{
				Order order = new Order(o);

				if (nextStop != null && order.OrderNumber.Equals(nextStop.OrderNumber))
				{
					order.NextStop = true;
				}

				if (order.IsPick)
				{
					foreach (var stp in stops.Where(x => x.OrderNumber == order.OrderNumber).ToList())
					{
						manifest.StopList.Add(new OrderStop(stp, o));
					}
					if (order.NextStop)
					{
						manifest.StopList.Last().NextStop = true;
					}
				}
				else
				{
					var stp = stops.Where(x => x.OrderNumber == order.OrderNumber && x.Type == "D").FirstOrDefault();
					if (stp != null)
					{
						manifest.StopList.Add(new OrderStop(stp, o));
					}
					if (order.NextStop && stp != null)
					{
						manifest.StopList.Last().NextStop = true;
					}
				}
			}

			manifest.SetCurrentPosition(loc);
			// Reports when data was last downloaded, not when this manifest was built.
			manifest.LastRefreshed = lastManifestDownload;
			return manifest;

		}
		/// <summary>
		/// Lists open orders sorted by their stored Sequence, which saveManifestDownload copied
		/// from each order's pick or drop stop. It flags the next-stop order and zeroes
		/// DistanceToDriver on each order before the manifest is given the current position.
		/// </summary>
		private async Task<OrderManifest> getOrderManifest()
    {

      LogMessages.Enqueue($"{DateTime.Now.ToString("HH:mm:ss")} GetOrderManifest");

      OrderManifest manifest = new OrderManifest();

      var nextStop = await MelsaTixDatabase.Instance.Database.Table<OrderNextStopData>().FirstOrDefaultAsync();
      var dborders = await getOpenOrdersFromDb();
      foreach (var o in dborders.OrderBy(x => x.Sequence))
      {
        Order order = new Order(o);

        if (nextStop != null && order.OrderNumber.Equals(nextStop.OrderNumber))
        {
          order.NextStop = true;
        }
        order.DistanceToDriver = 0;
        manifest.OrderList.Add(order);

      }

      manifest.SetCurrentPosition(LocationService.Instance.LastLocation);
      manifest.LastRefreshed = lastManifestDownload;
      return manifest;
    }
    /// <summary>
    /// Groups the stops manifest by location. ACC pick stops with the same LocationId and
    /// LocationName merge into one item; ONB drop stops merge only when they also agree on the POD
    /// and signature requirements. A stop in any other type and status combination is left out.
    /// Example: two ACC picks at one location become one item holding both stops and their line
    /// items.
    /// </summary>
    private async Task<LocationManifest> getLocationManifest()
    {

      LocationManifest manifest = new LocationManifest();
      manifest.LastRefreshed = lastManifestDownload;

      Manifest stopManifest = null;
      try
      {
        stopManifest = await getStopsManifest();
      }
      catch(Exception ex)
      {
        // Wraps the failure in a message naming this step, with the original as the inner
        // exception.
        throw new Exception("LocationManifest: Error getting stop manifest", ex);
      }

      var stops = stopManifest.StopList;

      foreach (var stop in stops)
      {
        // One query per stop: all stored line items for the stop's order are loaded and wrapped
        // before the stop is grouped.
        List<LineItemData> items = await MelsaTixDatabase.Instance.Database.Table<LineItemData>().Where(x => x.OrderNumber.Equals(stop.OrderNumber)).ToListAsync();
        List<LineItem> lineitems = new List<LineItem>();
        foreach (var i in items)
        {
          lineitems.Add(new LineItem(i));
        }

        if (stop.IsPick && stop.ManifestStatus.Equals("ACC"))
        {
          LocationManifestItem li = manifest.LocationStops.Where(x => x.LocationId.Equals(stop.LocationId) && x.LocationName.Equals(stop.LocationName) && x.IsPick).FirstOrDefault();
          if (li == null)
          {
            li = new LocationManifestItem(stop,lineitems);
            // Only new pick items are stamped with the current user's Id as ContractorId; drop
            // items are not.
            li.ContractorId = LoginService.Instance.CurrentUser.Id;
            manifest.LocationStops.Add(li);
          }
          else
          {
            li.AddStop(stop,lineitems);
          }
        }
        else if (stop.IsDrop && stop.ManifestStatus.Equals("ONB"))
        {
          LocationManifestItem li = manifest.LocationStops.Where(x => x.LocationId.Equals(stop.LocationId) && x.LocationName.Equals(stop.LocationName) && x.IsDrop && x.RequirePodOnDelivery == stop.RequirePodOnDelivery && x.RequireSignatureOnDelivery == stop.RequireSignatureOnDelivery).FirstOrDefault();
          if (li == null)
          {
            li = new LocationManifestItem(stop, lineitems);
            manifest.LocationStops.Add(li);
          }
          else
          {
            li.AddStop(stop, lineitems);
          }
        }
      }

      return manifest;
    }
    /// <summary>
    /// Open means status OPN, ACC or ONB, so CLS and UND orders are excluded. As a side effect,
    /// LastOrderCount becomes the number of rows returned.
    /// </summary>
    private async Task<List<OrderData>> getOpenOrdersFromDb()
    {
      List<OrderData> dborders = await Database.Table<OrderData>()
                .Where(x => x.StatusDescription.Equals("OPN") || x.StatusDescription.Equals("ACC") || x.StatusDescription.Equals("ONB"))
                .ToListAsync();
      if (this.LastOrderCount != dborders.Count)
      {
          this.LastOrderCount = dborders.Count;
      }
      return dborders;
    }
    /// <summary>
    /// Keeps stored stops whose order is currently open, in table order. Each stop is checked
    /// against the whole order list, so the work grows with stops times orders.
    /// </summary>
    private async Task<List<OrderStopData>> getOrderStopsFromDb()
    {
      List<OrderStopData> stops = new List<OrderStopData>();
      List<OrderData> orders = await getOpenOrdersFromDb();
      List<OrderStopData> dbstops = await Database.Table<OrderStopData>().ToListAsync();
      foreach (var s in dbstops)
      {
        if (orders.Where(x => x.OrderNumber == s.OrderNumber).Count() > 0)
        {
          stops.Add(s);
        }
      }
      return stops;
    }
    /// <summary>
    /// Fetches one order and stores its row, but returns null without calling the service when
    /// UpdateService reports the order as queued, or when it is already stored with a status other
    /// than UND or CLS. A stored UND or CLS row is deleted first so the fresh copy can be inserted.
    /// Only the order row is stored, not its stops or items. Failures in the call or the insert are
    /// swallowed, and an order fetched before a failed insert is still returned.
    /// </summary>
    public async Task<Order> DownloadOrder(string orderNumber)
    {
      if (UpdateService.Instance.OrderIsInQueue(orderNumber))
      {
        return null;
      }

      OrderData existing = await Database.Table<OrderData>().Where(x => x.OrderNumber.Equals(orderNumber)).FirstOrDefaultAsync();
      if (existing != null)
      {
        if (existing.StatusDescription.Equals("UND") || existing.StatusDescription.Equals("CLS"))
        {
          await Database.DeleteAsync(existing);
          existing = null;
        }
      }

      if (existing != null)
      {
        return null;
      }

      Order order = null;
      try
      {
        order = await WSDownloadOrder(orderNumber);
        if (order != null)
        {
          await Database.InsertAsync(order.ToOrderData());
        }
      }
      catch (Exception)
      {
      }
      return order;
    }

    public async Task<Order> WSDownloadOrder(string orderNumber)
		{
			var webserviceRequest = string.Format("/orderservice/order.json/{0}", orderNumber);

			return await this.HttpGet<Order>(webserviceRequest, false);
		}

		public async Task<List<Attachment>> WSDownloadOrderAttachments(string orderNumber)
		{
			string webserviceRequest = string.Format("/orderservice/attachments.json/{0}", orderNumber);

			return await this.HttpGet<List<Attachment>>(webserviceRequest, false);
		}
    /// <summary>
    /// Requests the full manifest for the current user's primary and secondary ids, placed in the
    /// query string as given.
    /// </summary>
    public async Task<ManifestDownload> DownloadManifestCall()
		{
			// contractor1 and contractor2 are required
			string contractorId1 = LoginService.Instance.CurrentUser.Id;
			string contractorId2 = LoginService.Instance.CurrentUser.SecondaryId;

			var webserviceRequest = string.Format("/orderservice/manifest.json/get?contractor1={0}&contractor2={1}", contractorId1, contractorId2);

			return await this.HttpGet<ManifestDownload>(webserviceRequest, false);
		}
    /// <summary>
    /// Same request shape as DownloadManifestCall on the accept-all path; GetManifest throws for
    /// DownloadAcceptAll instead of calling this.
    /// </summary>
    [Obsolete]
    public async Task<ManifestDownload> AcceptAllOrderCall_Obsolete()
		{

			// contractor1 and contractor2 are required
			string contractorId1 = LoginService.Instance.CurrentUser.Id;
			string contractorId2 = LoginService.Instance.CurrentUser.SecondaryId;

			var webserviceRequest = string.Format("/Orderservice/Manifest.json/AcceptAll/get?contractor1={0}&contractor2={1}", contractorId1, contractorId2);

			return await this.HttpGet<ManifestDownload>(webserviceRequest, false);
		}
		/// <summary>
		/// Sends the last known coordinates as the start point, or 0 and 0 when no location has
		/// been recorded, then returns the downloaded manifest.
		/// </summary>
		public async Task<ManifestDownload> OptimizeStopsCall()
		{
			// contractor1 and contractor2 are required
			string contractorId1 = LoginService.Instance.CurrentUser.Id;
			string contractorId2 = LoginService.Instance.CurrentUser.SecondaryId;
			decimal lat = 0;
			decimal lon = 0;
			if (LocationService.Instance.LastLocation != null)
			{
				lat = LocationService.Instance.LastLocation.Latitude;
				lon = LocationService.Instance.LastLocation.Longitude;
			}

			var webserviceRequest = string.Format("/Orderservice/Manifest.json/optimizestops/get?contractor1={0}&contractor2={1}&startLat={2}&startLon={3}", contractorId1, contractorId2, lat,lon);

			return await this.HttpGet<ManifestDownload>(webserviceRequest, false);
		}

		/// <summary>
		/// Posts the open-order stops with their current Sequence values as XML. The download
		/// starts only after the post completes, and its result is what the caller receives.
		/// </summary>
		public async Task<ManifestDownload> ResequenceStopsCall()
		{
			// build a manifest from the stops
			var upload = new ManifestUpload();
			var orderstops = await this.getOrderStopsFromDb();
			foreach (var s in orderstops)
			{

				// Only the identifying fields and Sequence are copied into each uploaded stop.
				upload.Stops.Add(new OrderStop() { OrderNumber = s.OrderNumber, Type = s.Type, Sequence = s.Sequence, Pkey = s.Pkey, Id = s.Id });
			}

			var content = new ByteArrayContent(XmlSerializeObjectToBytes(upload));
			content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
			await HttpPost("/orderservice/manifest.xml/resequence", content);

			return await DownloadManifestCall();
		}
    /// <summary>
    /// Runs the download chosen by task unless UpdateService is processing, stores any result, and
    /// then builds the manifest named by type from the database. Because the build comes after the
    /// download block, a skipped download, an HttpRequestException or DonwnloadNone still returns
    /// the stored data. An unknown type throws after any download has been saved.
    /// </summary>
    public async Task<IManifest> GetManifest(ManifestType type, ManifestDownLoadTask task)
    {
      ManifestDownload download = null;

      DateTime start = DateTime.Now;

      // While UpdateService is processing, no download or save happens and only the stored data is
      // returned.
      if (!UpdateService.Instance.IsProcessing)
      {
        LogMessages.Enqueue("OrderService Starting GetManifest");
        string downloadmsg = "";
        try
        {

          RefreshingManifest = true;

          if (task == ManifestDownLoadTask.DownloadAcceptAll)
          {
            throw new ApplicationException("DownloadAcceptAll is no longer supported");
          }
          else if (task == ManifestDownLoadTask.DownloadRefresh)
          {
            download = await DownloadManifestCall();
            downloadmsg = "Refresh Download Successful";
          }
          else if (task == ManifestDownLoadTask.DownloadOptimize)
          {
            download = await OptimizeStopsCall();
            downloadmsg = "Optimize Download Successful";
          }
          else if (task == ManifestDownLoadTask.DownloadResequence)
          {
            download = await ResequenceStopsCall();
            downloadmsg = "Resequence Download Successful";
          }
          else if (task == ManifestDownLoadTask.DownloadIfNeeded)
          {
            downloadmsg = "Download if Needed....";
            // Downloads when the last save is more than CacheTimeout seconds old or ForceRefresh
            // is set. Example: with CacheTimeout 300, a save 400 seconds ago gives 400 > 300, so
            // it downloads; at 200 seconds it skips.
            if ((DateTime.Now - lastManifestDownload).TotalSeconds > LoginService.Instance.Settings.CacheTimeout || this.ForceRefresh)
            {
              download = await DownloadManifestCall();
              this.ForceRefresh = false;
              downloadmsg += "Successful";
            }
            else
            {
              downloadmsg += "not needed and skipped";
            }
          }
          else if (task == ManifestDownLoadTask.DonwnloadNone)
          {
            // Leaves download null, so only stored data is read.
            downloadmsg = "Download None : Nothing downloaded";
          }

          LogMessages.Enqueue($"{DateTime.Now.ToString("HH:mm:ss")} {downloadmsg}");
          

          // A null download skips the save and leaves the stored tables as they were.
          if (download != null)
          {
            await this.saveManifestDownload(download);
          }
        }
        catch (HttpRequestException)
        {
          // offline, do not throw
        }
        catch (Exception)
        {
          // Any failure other than HttpRequestException, including one from saveManifestDownload,
          // reaches the caller after finally has run.
          throw;
        }
				finally
				{
					RefreshingManifest = false;
					LogMessages.Enqueue("OrderService End GetManifest");
				}
      }
      else
      {
        LogMessages.Enqueue("...Skipping Refresh Because Update Queue is Processing");
      }

			// gets the manifest from the database
			if (type == ManifestType.Stops)
			{
				// The three builders read only the database and never download.
				return await this.getStopsManifest();
			}
			else if (type == ManifestType.Order)
			{
				return await this.getOrderManifest();
			}
			else if (type == ManifestType.Location)
			{
				return await this.getLocationManifest();
			}

			// invalid ManifestType
			throw new Exception("Invalid ManifestType");
		}

    public async Task AcceptOrder(OrderAccept accept)
    {
      // update the order db
      OrderData order = await Database.Table<OrderData>().Where(x => x.OrderNumber.Equals(accept.OrderNumber)).FirstOrDefaultAsync();
			// Stays 0 when the order is not stored, so the check below throws in that case too.
			int result = 0;
      if (order != null)
      {
        order.StatusDescription = "ACC";
        result = await Database.UpdateAsync(order);
        LogMessages.Enqueue($"{DateTime.Now.ToString("HH:mm:ss")} OrderAccept {accept.OrderNumber} Success: rows updated {result}");
      }
      // Throwing here happens before the post is started, so an accept that changed no local row
      // is never sent.
      if (result == 0)
      {
        throw new Exception("No rows affected");
      }
      OrderTasks.Add(TryWSOrderAccept(accept));
    }
    /// <summary>
    /// Posts first and updates local rows only after the post returns. If the post throws, nothing
    /// changes locally and nothing is stored for later. Orders that are not stored locally are
    /// skipped.
    /// </summary>
    public async Task AcceptAllOrder(List<OrderAccept> orderAccepts)
    {
      await WSOrderAcceptAll(orderAccepts);
      // update the order db
      await Database.RunInTransactionAsync((t) =>
      {
        foreach (var accept in orderAccepts)
        {
          OrderData order = t.Table<OrderData>().Where(x => x.OrderNumber.Equals(accept.OrderNumber)).FirstOrDefault();
          if (order != null)
          {
            order.StatusDescription = "ACC";
            t.Update(order);
          }
        }
      });
    }
    /// <summary>
    /// Only sends a dispatch message; the local order status is not changed, and any send failure
    /// is swallowed.
    /// </summary>
    public async Task RejectOrder(Order order)
    {
      // send a message to dispatch saying the order was rejected
      try
      {
        string msg = $"Order {order.OrderNumber} is REJECTED by {order.ContractorId}";
        CannedDispatchMessage canMsg = new CannedDispatchMessage() { Message = msg, Code = 0, Selected = true };
        await MessageService.Instance.SendMessagesToDispatch(new List<CannedDispatchMessage>() { canMsg });
      }
      catch (Exception)
      {

      }
    }
    /// <summary>
    /// Upserts the pickup row by trying Update and inserting when no row matched. Photos with Id 0
    /// are inserted and the Id on the inserted row is copied back onto the caller's photo, so a
    /// later save updates it instead of inserting it again.
    /// </summary>
    public async Task SavePickupRequest(OrderPickup pickupRequest)
    {
      var pickdata = pickupRequest.ToOrderPickupData();
      await Database.RunInTransactionAsync((tran) =>
      {
        if (tran.Update(pickdata) == 0)
        {
          tran.Insert(pickdata);
        }
        foreach (var item in pickupRequest.Photos)
        {
          var photo = item.ToOrderPhotoData();
          if (photo.Id == 0)
          {
            tran.Insert(photo);
            item.Id = photo.Id;
          }
          else
          {
            tran.Update(photo);
          }
        }
      });
    }
    /// <summary>
    /// The same insert-or-update-by-Id rule as the photo loop in SavePickupRequest, for one photo.
    /// </summary>
    public async Task SaveOrderPhoto(OrderPhoto photo)
    {
      await Database.RunInTransactionAsync((tran) =>
      {
        var photodata = photo.ToOrderPhotoData();
        if (photo.Id == 0)
        {
          tran.Insert(photodata);
          photo.Id = photodata.Id;
        }
        else
        {
          tran.Update(photodata);
        }
      });
    }
    /// <summary>
    /// Same shape as SavePickupRequest, for the delivery row and its photos.
    /// </summary>
    public async Task SaveDeliveryRequest(OrderDelivery deliveryRequest)
    {
      var deldata = deliveryRequest.ToOrderDeliveryData();
      await Database.RunInTransactionAsync((tran) =>
      {
        if (tran.Update(deldata) == 0)
        {
          tran.Insert(deldata);
        }
        foreach (var item in deliveryRequest.Photos)
        {
          var photo = item.ToOrderPhotoData();
          if (photo.Id == 0)
          {
            tran.Insert(photo);
            item.Id = photo.Id;
          }
          else
          {
            tran.Update(photo);
          }
        }
      });
    }
    /// <summary>
    /// The no-delivery row is upserted the same way; its photos are not saved here.
    /// </summary>
    public async Task SaveNoDeliveryRequest(OrderNoDelivery noDeliveryRequest)
    {
      var deldata = noDeliveryRequest.ToOrderNoDeliveryData();
      await Database.RunInTransactionAsync((tran) =>
      {
        if (tran.Update(deldata) == 0)
        {
          tran.Insert(deldata);
        }
      });
    }
    /// <summary>
    /// In one transaction it marks the order ONB, deletes the next-stop row if that row points at
    /// this order, and clears ScanInProgressAtDrop on the order's items. It then starts the pickup
    /// post and, when there are photos, a separate photo post.
    /// </summary>
    public async Task PickupOrder(OrderPickup pickup)
    {
      // update the order db
      await Database.RunInTransactionAsync(tran =>
      {
        var order = tran.Table<OrderData>().Where(x => x.OrderNumber == pickup.OrderNumber).FirstOrDefault();
        if (order != null)
        {
          order.StatusDescription = "ONB";
          tran.Update(order);
        }

        var nextstop = tran.Table<OrderNextStopData>().FirstOrDefault();
        if (nextstop != null && nextstop.OrderNumber.Equals(pickup.OrderNumber))
        {
          tran.Delete(nextstop);
        }
        List<LineItemData> dbitems = tran.Table<LineItemData>().Where(x => x.OrderNumber == pickup.OrderNumber).ToList();
        foreach (var li in dbitems)
        {
          if (li.ScanInProgressAtDrop)
          {
            li.ScanInProgressAtDrop = false;
            tran.Update(li);
          }
        }
      });
      // Coordinates are attached only when the last fix is at most 120 seconds old; otherwise the
      // pickup keeps the values it already had. Example: a fix 90 seconds old is used, one 150
      // seconds old is not.
      var loc = LocationService.Instance.LastLocation;
      if (loc != null)
      {
        if ((DateTime.Now - loc.TimeStamp).TotalSeconds <= 120)
        {
          pickup.Latitude = LocationService.Instance.LastLocation.Latitude;
          pickup.Longitude = LocationService.Instance.LastLocation.Longitude;
        }
      }
			Console.WriteLine("calling TryWSOrderPickup thread on " + pickup.OrderNumber);
      OrderTasks.Add(TryWSOrderPickup(pickup));

      if (pickup.Photos.Count > 0)
      {
        OrderTasks.Add(TryWSOrderSendAllPhotos(pickup.Photos));
      }
    }
    /// <summary>
    /// Marks the order CLS and deletes a matching next-stop row. It then posts the delivery, its
    /// photos, and each attachment with MarkedUp set, each as a separate background task;
    /// attachments without MarkedUp are not sent.
    /// </summary>
    public async Task DeliverOrder(OrderDelivery delivery, List<Attachment> attachments)
    {
      // update the order db
      await Database.RunInTransactionAsync(tran =>
      {
        var order = tran.Table<OrderData>().Where(x => x.OrderNumber == delivery.OrderNumber).FirstOrDefault();
        if (order != null)
        {
          order.StatusDescription = "CLS";
          tran.Update(order);
        }

				var nextstop = tran.Table<OrderNextStopData>().FirstOrDefault();
				if (nextstop != null && nextstop.OrderNumber.Equals(delivery.OrderNumber))
				{
					tran.Delete(nextstop);
				}
			});
      var loc = LocationService.Instance.LastLocation;
      if (loc != null)
      {
        if ((DateTime.Now - loc.TimeStamp).TotalSeconds <= 120)
        {
          delivery.DeliveryLatitude = LocationService.Instance.LastLocation.Latitude;
          delivery.DeliveryLongitude = LocationService.Instance.LastLocation.Longitude;
        }
      }
      OrderTasks.Add(TryWSOrderDeliver(delivery));
      if (delivery.Photos.Count > 0)
      {
        OrderTasks.Add(TryWSOrderSendAllPhotos(delivery.Photos));
      }

      // The same 120-second freshness rule as PickupOrder decides whether coordinates are attached
      // above.
      var docsResult = attachments.Where(x => x.MarkedUp).ToList();

      foreach (var doc in docsResult)
      {
        OrderTasks.Add(TryWSOrderSendAttachment(doc));
      }
    }
    /// <summary>
    /// Builds a full Order from the stored row, its line items and its attachments, or returns null
    /// when the order is not stored. An OPN order also gets an accept request, and an ONB order
    /// gets its customer's delivery exceptions.
    /// </summary>
    public async Task<Order> GetOrder(string orderNumber)
    {
      Order order = null;
      OrderData data = await Database.Table<OrderData>().Where(x => x.OrderNumber == orderNumber).FirstOrDefaultAsync();
      var nextstop = await Database.Table<OrderNextStopData>().FirstOrDefaultAsync();
      if (data != null)
      {
        order = new Order(data);
        if (nextstop != null && nextstop.OrderNumber.Equals(order.OrderNumber))
        {
          order.NextStop = true;
        }
        List<LineItemData> items = await Database.Table<LineItemData>().Where(x => x.OrderNumber.Equals(orderNumber)).ToListAsync();
        foreach (var li in items)
        {
          order.LineItems.Add(new LineItem(li));
        }

        List<AttachmentData> attachments = await Database.Table<AttachmentData>().Where(x => x.OrderNumber.Equals(orderNumber)).ToListAsync();
        foreach (var att in attachments)
        {
          order.Attachments.Add(new Attachment(att));
				}
        if (order.StatusDescription == "OPN")
        {
          order.CreateAcceptRequest();
        }
        else if (order.StatusDescription == "ONB")
        {
          var exceptions = await Database.Table<CustomerDeliveryExceptionData>().Where(x => x.CustomerId.Equals(order.CustomerId)).ToListAsync();
          order.Exceptions = exceptions;
        }
      }
      return order;
    }
    /// <summary>
    /// Returns the first stored item with exactly this barcode, or null.
    /// </summary>
    public async Task<LineItemData> GetLineItemByBarcode(string barcode)
    {
      return await Database.Table<LineItemData>().Where(x => x.Barcode.Equals(barcode)).FirstOrDefaultAsync();
    }
    /// <summary>
    /// Replaces stored attachments only when the service returns at least one. A null or empty
    /// result leaves the stored rows and is returned as it is; a failed call throws before anything
    /// changes.
    /// </summary>
    public async Task<List<Attachment>> GetOrderAttachments(string orderNumber)
    {
      var attachments = await WSDownloadOrderAttachments(orderNumber);
      if (attachments != null && attachments.Count > 0)
      {
        // only replace the docs in the database if they are available
        await Database.RunInTransactionAsync((tran) =>
        {

          List<AttachmentData> dbatt = tran.Table<AttachmentData>().Where(x => x.OrderNumber == orderNumber).ToList();
          foreach (var att in dbatt)
          {
            tran.Delete(att);
          }

          foreach (var att in attachments)
          {
            tran.Insert(att.ToAttachmentData());
          }
        });
      }

      return attachments;
    }
    /// <summary>
    /// Rebuilds a stored pickup with its "P" photos when one exists, or passes null otherwise, and
    /// lets the order create its pickup request from that.
    /// </summary>
    public async Task<OrderPickup> SetPickupRequest(Order order)
    {
      OrderPickup pickupRequest = null;

      OrderPickupData data = await Database.Table<OrderPickupData>().Where(x => x.OrderNumber.Equals(order.OrderNumber)).FirstOrDefaultAsync();
      if (data != null)
      {
        pickupRequest = new OrderPickup(data);
        List<OrderPhotoData> photosdata = await Database.Table<OrderPhotoData>().Where(x => x.OrderNumber.Equals(order.OrderNumber) && x.StopType == "P").ToListAsync();
        foreach (var photo in photosdata)
        {
          pickupRequest.Photos.Add(new OrderPhoto(photo));
        }
      }

      order.CreatePickupRequest(pickupRequest);

      return order.PickupRequest;
    }
    /// <summary>
    /// Passes the stored delivery row, or null, to the order; stored photos are not loaded here.
    /// </summary>
    public async Task<OrderDelivery> SetDeliveryRequest(Order order)
    {
      OrderDeliveryData data = await Database.Table<OrderDeliveryData>().Where(x => x.OrderNumber.Equals(order.OrderNumber)).FirstOrDefaultAsync();
      order.CreateDeliveryRequest(data);

      return order.DeliveryRequest;
    }
    /// <summary>
    /// Like SetPickupRequest, but loads photos with StopType "N".
    /// </summary>
    public async Task<OrderNoDelivery> SetNoDeliveryRequest(Order order)
    {
      OrderNoDelivery request = null;

      OrderNoDeliveryData data = await Database.Table<OrderNoDeliveryData>().Where(x => x.OrderNumber.Equals(order.OrderNumber)).FirstOrDefaultAsync();
      if (data != null)
      {
        request = new OrderNoDelivery(data);
        List<OrderPhotoData> photosdata = await Database.Table<OrderPhotoData>().Where(x => x.OrderNumber.Equals(order.OrderNumber) && x.StopType == "N").ToListAsync();
        foreach (var photo in photosdata)
        {
          request.Photos.Add(new OrderPhoto(photo));
        }
      }

      order.CreateNoDeliveryRequest(request);

      return order.NoDelivery;
    }
    /// <summary>
    /// Trims the scanned text, finds the first item with that barcode and returns its full order,
    /// or null when no item matches.
    /// </summary>
    public async Task<Order> GetOrderByBarcode(string barcode)
    {
      barcode = barcode.Trim();

			LineItemData item = await Database.Table<LineItemData>().Where(x => x.Barcode.Equals(barcode)).FirstOrDefaultAsync();



			if (item != null)
      {

        return await GetOrder(item.OrderNumber);
      }

      return null;
    }
    /// <summary>
    /// Marks the order UND locally, then posts the no-delivery request and any photos in the
    /// background; the next-stop row is left as it is.
    /// </summary>
    public async Task NoDeliverOrder(OrderNoDelivery noDelivery)
    {
      // update the order db
      await Database.RunInTransactionAsync(tran =>
      {
        var order = tran.Table<OrderData>().Where(x => x.OrderNumber == noDelivery.OrderNumber).FirstOrDefault();
        if (order != null)
        {
          order.StatusDescription = "UND";
          tran.Update(order);
        }
      });
      OrderTasks.Add(TryWSOrderNoDeliver(noDelivery));
      if (noDelivery.Photos.Count > 0)
      {
        OrderTasks.Add(TryWSOrderSendAllPhotos(noDelivery.Photos));
      }
    }
    /// <summary>
    /// Sets status UND by loading through GetOrder and writing back through ToOrderData. No service
    /// call is made, and a missing order is ignored.
    /// </summary>
    public async Task CancelOrder(string orderNumber)
    {
      Order order = await GetOrder(orderNumber);
      if (order != null)
      {
        order.StatusDescription = "UND";
        await Database.UpdateAsync(order.ToOrderData());
      }
    }
    /// <summary>
    /// Items with LoadKey 0 are added to the pickup request before it is posted. Every listed order
    /// is set to ONB in one transaction, and the location pickup is then posted in the background.
    /// </summary>
    public async Task PickupLocation(LocationManifestItem locationItem)
    {
      foreach (var item in locationItem.LineItems)
      {
        if (item.LoadKey == 0)
          locationItem.PickupRequest.ItemsToAdd.Add(item);
      }
      var orderservice = OrderService.Instance;

      await Database.RunInTransactionAsync(tran =>
      {
        foreach (var orderNumber in locationItem.PickupRequest.OrderNumbersToPickup)
        {
          // update the local DB statuses
          var order = tran.Table<OrderData>().Where(x => x.OrderNumber.Equals(orderNumber)).FirstOrDefault();
          if (order != null)
          {
            order.StatusDescription = "ONB";
            tran.Update(order);
          }
        }
      });

      OrderTasks.Add(orderservice.TryWSLocationPickup(locationItem.PickupRequest));
    }
    /// <summary>
    /// Resets the timestamp to the far-past start value, so the next DownloadIfNeeded call
    /// downloads, and zeroes the order count.
    /// </summary>
    public void ClearLastManifestDownload()
    {
      lastManifestDownload = new DateTime(1900, 1, 1);
      this.LastOrderCount = 0;
    }

		#region WebServices

		/// <summary>
		/// Serialises the accept as XML and posts it; the Try wrappers treat any exception as a
		/// failed post.
		/// </summary>
		public async Task<HttpContent> WSOrderAccept(OrderAccept accept)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(accept));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

			return await HttpPost("/orderservice/order.xml/accept", content);
		}
    /// <summary>
    /// Posts the whole list in one request and returns the response deserialised as a list.
    /// </summary>
    public async Task<List<OrderAccept>> WSOrderAcceptAll(List<OrderAccept> orderAccepts)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(orderAccepts));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

			return await this.HttpPost<List<OrderAccept>>("/orderservice/order.xml/acceptall", content);
		}
    /// <summary>
    /// On failure, stores the accept with its error, inserting when Id is 0 and updating otherwise,
    /// and sets UpdateService.HasQueue. ForcedToQueue is applied even when storing failed, after
    /// ErrorPostingToQueue, so one result can carry both marks.
    /// </summary>
    public async Task<PostResult> TryWSOrderAccept(OrderAccept accept)
    {
      PostResult result = new PostResult();
      try
      {
        await WSOrderAccept(accept);
        result.SuccessfulCall();
        LogMessages.Enqueue($"Order {accept.OrderNumber} Accept WS Successful");
      }
      catch (Exception ex)
      {
        // Keeps the full exception text, as TryWSOrderNextStop does; the other Try methods keep
        // only ex.Message.
        accept.WebServiceError = ex.ToString();
        try
        {
          if (accept.Id == 0)
          {
            await Database.InsertAsync(accept.ToOrderAcceptData());
          }
          else
          {
            await Database.UpdateAsync(accept.ToOrderAcceptData());
          }
          UpdateService.Instance.HasQueue = true;
          LogMessages.Enqueue($"Order {accept.OrderNumber} Accept Added to Update Queue");
        }
        catch (Exception)
        {
          result.ErrorPostingToQueue();
          LogMessages.Enqueue($"Order {accept.OrderNumber} Accept Failed to Add To Queue");
        }
        result.ForcedToQueue();
      }
      return result;
    }
    public async Task<HttpContent> WSOrderPickup(OrderPickup pickup)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(pickup));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
      return await HttpPost("/orderservice/order.xml/pickup", content);
		}
    /// <summary>
    /// On failure, saves the pickup and its photos through SavePickupRequest with the error message
    /// set, and reports ForcedToQueue, or ErrorPostingToQueue if saving fails.
    /// </summary>
    public async Task<PostResult> TryWSOrderPickup(OrderPickup pickup)
    {
      PostResult result = new PostResult();
      try
      {
				await WSOrderPickup(pickup);
				result.SuccessfulCall();
        LogMessages.Enqueue($"Order {pickup.OrderNumber} Pickup WS Successful");
      }
      catch (Exception ex)
			{
        pickup.WebServiceError = ex.Message;
        try
        {
          await SavePickupRequest(pickup);
          LogMessages.Enqueue($"Order {pickup.OrderNumber} Pickup to Update Queue");
          result.ForcedToQueue();
        }
        catch (Exception)
        {
          result.ErrorPostingToQueue();
          LogMessages.Enqueue($"Order {pickup.OrderNumber} Pickup Failed to Add To Queue");
        }
      }
      return result;
    }
    public async Task<HttpContent> WSOrderDeliver(OrderDelivery deliver)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(deliver));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
			return await HttpPost("/orderservice/order.xml/deliver", content);
		}
    /// <summary>
    /// Same pattern through SaveDeliveryRequest; a stored delivery row with a WebServiceError is
    /// what makes saveManifestDownload keep a CLS order.
    /// </summary>
    public async Task<PostResult> TryWSOrderDeliver(OrderDelivery deliver)
    {
      PostResult result = new PostResult();
      try
      {
        await WSOrderDeliver(deliver);
        result.SuccessfulCall();
        LogMessages.Enqueue($"Order {deliver.OrderNumber} Deliver WS Successful");
      }
      catch (Exception ex)
      {
        deliver.WebServiceError = ex.Message;
        try
        {
          await SaveDeliveryRequest(deliver);
          result.ForcedToQueue();
          LogMessages.Enqueue($"Order {deliver.OrderNumber} Deliver Added to Queue");
        }
        catch (Exception)
        {
          result.ErrorPostingToQueue();
          LogMessages.Enqueue($"Order {deliver.OrderNumber} Deliver Failed to add to queue");
        }
      }
      return result;
    }
    /// <summary>
    /// Deletes every next-stop row and inserts the new one in one transaction, so at most one row
    /// remains, then posts it in the background.
    /// </summary>
    public async Task NextStop(string orderNumber)
    {
      OrderNextStopData nextStop = new OrderNextStopData() { OrderNumber = orderNumber, ContractorId = LoginService.Instance.CurrentUser.Id, WebServiceError = "" };
      await MelsaTixDatabase.Instance.Database.RunInTransactionAsync((tran) =>
      {
        tran.DeleteAll<OrderNextStopData>();
        tran.Insert(nextStop);
      });

      OrderTasks.Add(TryWSOrderNextStop(nextStop));
    }
    /// <summary>
    /// On failure, updates the row that NextStop inserted with the exception text. Both the call
    /// failure and any store failure are also written to the console.
    /// </summary>
    public async Task<PostResult> TryWSOrderNextStop(OrderNextStopData nextStop)
    {
      PostResult result = new PostResult();
      try
      {

        await WSOrderNextStop(nextStop);
        result.SuccessfulCall();
        LogMessages.Enqueue($"Order {nextStop.OrderNumber} NextStop Successful");
      }
      catch (Exception ex)
      {
        System.Console.WriteLine("OrderNextStop WS Error: " + ex.ToString());
        nextStop.WebServiceError = ex.ToString();
        try
        {
          await MelsaTixDatabase.Instance.Database.UpdateAsync(nextStop);
          result.ForcedToQueue();
          LogMessages.Enqueue($"Order {nextStop.OrderNumber} NextStop Added to Queue");
        }
        catch (Exception e)
        {
          System.Console.WriteLine("OrderNextStop DataStore Error: " + e.ToString());
          result.ErrorPostingToQueue();
          LogMessages.Enqueue($"Order {nextStop.OrderNumber} NextStop Failed to add to queue");
        }
      }
      return result;
    }
    /// <summary>
    /// Converts the stored row to the wire type before serialising it.
    /// </summary>
    public async Task<HttpContent> WSOrderNextStop(OrderNextStopData nextStopData)
    {
      OrderNextStop nextStop = new OrderNextStop(nextStopData);
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(nextStop));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
      return await HttpPost("/orderservice/order.xml/nextstop", content);
    }
    public async Task<HttpContent> WSOrderSendPhoto(OrderPhoto photo)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(photo));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
			return await HttpPost("/orderservice/order.xml/addphoto", content);
		}
    /// <summary>
    /// Sends photos one at a time; a photo that fails is saved with its error message and the loop
    /// continues with the next one.
    /// </summary>
    public async Task<PostResult> TryWSOrderSendAllPhotos(List<OrderPhoto> photos)
    {
      PostResult result = new PostResult();
      foreach (var photo in photos)
      {
        try
        {
          await WSOrderSendPhoto(photo);
        }
        catch (Exception ex)
        {
          // if one fails to send, try saving it
          photo.WebServiceError = ex.Message;
          try
          {
            await SaveOrderPhoto(photo);
          }
          catch (Exception)
          {
            // aargh! Lost a photo
          }
        }
      }
      // Reached whatever happened to each photo, so this result reports success even when some
      // photos were saved or could not be saved.
      result.SuccessfulCall();
      return result;
    }
    /// <summary>
    /// Single-photo version that reports ForcedToQueue or ErrorPostingToQueue like the other Try
    /// methods.
    /// </summary>
    public async Task<PostResult> TryWSOrderSendPhoto(OrderPhoto photo)
    {
      PostResult result = new PostResult();
      try
      {
        await WSOrderSendPhoto(photo);
        result.SuccessfulCall();
      }
      catch (Exception ex)
      {
        photo.WebServiceError = ex.Message;
        try
        {
          await SaveOrderPhoto(photo);
          result.ForcedToQueue();
        }
        catch (Exception)
        {
          result.ErrorPostingToQueue();
        }
      }
      return result;
    }
    /// <summary>
    /// Posts to the route service path instead of the order service.
    /// </summary>
    public async Task<HttpContent> WSLocationPickup(LocationPickup pickup)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(pickup));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            return await HttpPost("/routeservice/routeservice.xml/pickup", content);
        }
    /// <summary>
    /// A failed location pickup is stored with InsertOrReplace, so a repeated failure replaces any
    /// row with the same primary key.
    /// </summary>
    public async Task<PostResult> TryWSLocationPickup(LocationPickup pickup)
    {
      PostResult result = new PostResult();
      try
      {
        await WSLocationPickup(pickup);
        result.SuccessfulCall();
      }
      catch (Exception ex)
      {
        pickup.WebServiceError = ex.Message;
        try
        {
          await Database.InsertOrReplaceAsync(pickup.ToLocationPickupData());
          result.ForcedToQueue();
        }
        catch (Exception)
        {
          result.ErrorPostingToQueue();
        }
      }
      return result;
    }
    public async Task<HttpContent> WSOrderNoDeliver(OrderNoDelivery nodel)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(nodel));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

			return await HttpPost("/orderservice/order.xml/nodelivery", content);
		}
    /// <summary>
    /// Same pattern as TryWSOrderDeliver, through SaveNoDeliveryRequest.
    /// </summary>
    public async Task<PostResult> TryWSOrderNoDeliver(OrderNoDelivery nodel)
    {
      PostResult result = new PostResult();
      try
      {
        await WSOrderNoDeliver(nodel);
        result.SuccessfulCall();
      }
      catch (Exception ex)
      {
        nodel.WebServiceError = ex.Message;
        try
        {
          await SaveNoDeliveryRequest(nodel);
          result.ForcedToQueue();
        }
        catch (Exception)
        {
          result.ErrorPostingToQueue();
        }
      }
      return result;
    }
    public async Task<HttpContent> WSOrderSendAttachment(Attachment attach)
    {
      var content = new ByteArrayContent(XmlSerializeObjectToBytes(attach));
      content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
			return await HttpPost("/orderservice/order.xml/postattachment", content);
		}
		/// <summary>
		/// A failed attachment is written back with Update rather than insert, so it changes an
		/// existing stored attachment row.
		/// </summary>
		public async Task<PostResult> TryWSOrderSendAttachment(Attachment attach)
    {
      PostResult result = new PostResult();
      try
      {
        await WSOrderSendAttachment(attach);
        result.SuccessfulCall();
      }
      catch (Exception ex)
      {
        attach.WebServiceError = ex.Message;
        try
        {
          await Database.UpdateAsync(attach.ToAttachmentData());

          result.ForcedToQueue();
        }
        catch (Exception)
        {
          result.ErrorPostingToQueue();
        }
      }
      return result;
    }


    #endregion

  }
}
