/*
 * Declares the contracts between the manifest, line-item and map models and the code that shows
 * them. An IManifest keeps a current position and a last refresh time, and hands back its
 * IManifestItem rows in a chosen ManifestSort order. Each row exposes display lines, times, place,
 * distance, state flags and an AppColors role. IModelWithLineItems pairs line items with the
 * scanned items of a pickup request and of a delivery request; IMapModel declares nothing.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Model
{
    public interface IManifest
    {
        GeoLocation CurrentPosition { get; set; }
        DateTime LastRefreshed { get; }
        List<IManifestItem> GetManifestList(ManifestSort sort);
    }

    public interface IManifestItem
    {
        string KeyValue { get; }
        string KeyValue2 { get; }
        string ManifestLine1 { get; }
        string ManifestLine2 { get; }
        string ManifestLine3 { get; }
        string ManifestStatus { get; }
        DateTime ManifestStopTime { get; }
        DateTime Due { get; }
        string City { get; }
        string ContractorId { get; }
        decimal Latitude { get; }
        decimal Longitude { get; }
        decimal DistanceToDriver { get; }
        /// <summary>
        /// The one row member with a setter; every other member of a row is read-only.
        /// </summary>
        int Sequence { get; set; }
        bool NextStop { get; }
        bool IsPick { get; }
        bool IsDrop { get; }
        bool IsLate { get; }
        bool IsAlmostDue { get; }
        bool IsWaiting { get; }
        bool IsTextMessage { get; }
        AppColors Color { get; }
        string ErrorMessage { get; }
    }

    public interface IModelWithLineItems
    {
        IList<LineItem> LineItemsInterface { get; }
        IModelWithLineItems_PickupRequest PickupRequestInterface { get; }
        IModelWithLineItems_DeliveryRequest DeliveryRequestInterface { get; }
    }

    public interface IModelWithLineItems_PickupRequest
    {
        IList<ItemScanned> ScannedItemsInterface { get; }
    }

    public interface IModelWithLineItems_DeliveryRequest
    {
        IList<ItemScanned> ScannedItemsInterface { get; }
    }

    public interface IMapModel
    {
    }
}
