/*
 * Declares the fixed choices the model shares. These cover colour roles for manifest rows and
 * dialogs, photo kinds, inspection timing, hands-free mode, manifest layout and sort, and manifest
 * download actions.
 */
namespace DraviLin.Model
{
    public enum AppColors
    {
        Background,
        ManifestNotification,
        ManifestNewNotificationHeader,
        ManifestLateDelivery,
        ManifestAlmostDue,
        ManifestNormal,
        DragHighlight,
        DialogRequiredField,
        DialogOptionalField,
        OrderStatusOPN,
        OrderStatusACC,
        OrderSpecialInstructionsColor,
        OrderNextStopBackColor,
        OrderNextStopTextColor
    }

    public enum ImageType
    {
        PickupPhoto,
        PickupBolPhoto,
        DeliveryPhoto,
        DeliveryBolPhoto,
        DeliveryCodPhoto,
        NoDeliveryPhoto
    }

    public enum InspectionType
    {
        PreTrip,
        PostTrip
    }

    public enum HandsFreeSetting
    {
        /// <summary>
        /// Off is the zero value, so an unset HandsFreeSetting field is Off; Settings starts its
        /// own field at WhenDriving instead.
        /// </summary>
        Off,
        WhenDriving,
        AlwaysOn
    }

    public enum ManifestType
    {
        Order,
        Stops,
        Location
    }

    public enum ManifestSort
    {
        Stop,
        /// <summary>
        /// StopAsc is a second name for Stop (both 0), so StopDesc is 1 and Due is 2; a switch
        /// cannot list both Stop and StopAsc as cases.
        /// </summary>
        StopAsc = Stop,
        StopDesc,
        Due,
        City,
        Driver,
        Distance
    }

    public enum ManifestDownLoadTask
    {
        DonwnloadNone,
        DownloadIfNeeded,
        DownloadRefresh,
        DownloadOptimize,
        DownloadResequence,
        DownloadAcceptAll
    }
}
