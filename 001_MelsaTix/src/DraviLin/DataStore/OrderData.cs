/*
 * Holds one order as a flat SQLite row: the order's own fields, then an origin group and a
 * destination group. Each group has the same layout of address, contact, coordinates, business
 * type and scheduled and actual times. OrderNumber is the table key, so each order number can
 * appear only once in the table.
 */
using SQLite;
using System;

namespace DraviLin.DataStore
{
    public class OrderData
    {
        /// <summary>
        /// Pkey is not the table key, because it carries no attribute. It is an ordinary int
        /// column, and two rows may hold the same value.
        /// </summary>
        public int Pkey { get; set; }

        /// <summary>
        /// The primary key is the string OrderNumber. Inserting a second row with the same number
        /// is a key conflict.
        /// </summary>
        [PrimaryKey]
        public string OrderNumber { get; set; }

        public string MasterOrderNumber { get; set; }

        public string StatusDescription { get; set; }

        public string Reference { get; set; }

        public string PriorityDescription { get; set; }

        public string VehTypeDescription { get; set; }

        public string BoxTypeDescription { get; set; }

        public string CustomerId { get; set; }

        public string CustomerName { get; set; }

        public int Pieces { get; set; }

        public int Weight { get; set; }

        public int WaitTime { get; set; }

        public decimal TotalAmountForSettlement { get; set; }

        public decimal DriverSettlement { get; set; }

        public string ContractorId { get; set; }

        public string EtaToDrop { get; set; }

        public string EtaToPick { get; set; }

        public decimal CodAmount { get; set; }

        public bool CollectCod { get; set; }

        /// <summary>
        /// The Original_ and Ultimate_ columns are stored separately from the Origin and Dest
        /// groups below, and nothing in this class keeps the two sets in step.
        /// </summary>
        public string Original_PickupId { get; set; }

        public string Original_PickupName { get; set; }

        public string Ultimate_DestId { get; set; }

        public string Ultimate_DestName { get; set; }

        public int AddOnScanRules { get; set; }

        public string InstructionsForAccept { get; set; }

        public string InstructionsForDelivery { get; set; }

        public string InstructionsForPickup { get; set; }

        public string CustomerDriverInstructions { get; set; }

        public bool BolRequiredOnDelivery { get; set; }

        public bool BolRequiredOnPickup { get; set; }

        public string BolDeliveryLabel { get; set; }

        public string BolPickupLabel { get; set; }

        public int Sequence { get; set; }

        public bool PendingVaultOutTransfer { get; set; }

        public string OriginId { get; set; }

        public string OriginName { get; set; }

        public string OriginAddr1 { get; set; }

        public string OriginAddr2 { get; set; }

        public string OriginCity { get; set; }

        public string OriginState { get; set; }

        public string OriginZip { get; set; }

        /// <summary>
        /// The actual and scheduled times are non-nullable DateTime, so a stop with no time set
        /// holds DateTime.MinValue.
        /// </summary>
        public DateTime OriginActualTime { get; set; }

        public string OriginBusinessType { get; set; }

        public string OriginComments { get; set; }

        public string OriginContactName { get; set; }

        public string OriginContactPhone { get; set; }

        public decimal OriginLatitude { get; set; }

        public decimal OriginLongitude { get; set; }

        public DateTime OriginScheduledTime { get; set; }

        public string DestId { get; set; }

        public string DestName { get; set; }

        public string DestAddr1 { get; set; }

        public string DestAddr2 { get; set; }

        public string DestCity { get; set; }

        public string DestState { get; set; }

        public string DestZip { get; set; }

        public DateTime DestActualTime { get; set; }

        public string DestBusinessType { get; set; }

        public string DestComments { get; set; }

        public string DestContactName { get; set; }

        public string DestContactPhone { get; set; }

        public decimal DestLatitude { get; set; }

        public decimal DestLongitude { get; set; }

        public DateTime DestScheduledTime { get; set; }

        public bool HasAttachments { get; set; }

        public bool NeedsAcceptConfirmation { get; set; }

        public bool RequirePodOnDelivery { get; set; }

        public bool RequireSignatureOnDelivery { get; set; }

        public bool ExceptionRequiredOnDelivery { get; set; }

        /// <summary>
        /// HourlyRate is a double, while every other amount in this row is decimal, so mixing them
        /// in arithmetic needs a conversion.
        /// </summary>
        public double HourlyRate { get; set; }

        /// <summary>
        /// Waiting start times also default to DateTime.MinValue when they are not set.
        /// </summary>
        public DateTime StartWaitingAtPick { get; set; }

        public DateTime StartWaitingAtDrop { get; set; }
    }
}
