/*
 * Holds one inspection checklist line (IDs, name and pass flag). The default constructor sets the
 * IDs to -1, and the copy constructor is used when an Inspection is cloned.
 */
namespace DraviLin.Model
{
    public class InspectionDetailItem
    {
        public InspectionDetailItem()
        {
            Id = -1;
            InspectionId = -1;
            InspectionDetailId = -1;
            ItemName = string.Empty;
            this.Passed = false;
        }

        public InspectionDetailItem(InspectionDetailItem other)
        {
            // Copies every property; all of them are value types or immutable strings, so the
            // clone shares no mutable state with its source.
            Id = other.Id;
            InspectionDetailId = other.InspectionDetailId;
            InspectionId = other.InspectionId;
            InspectionItemId = other.InspectionItemId;
            ItemName = other.ItemName;
            Passed = other.Passed;
        }

        public int Id { get; set; }
        public int InspectionDetailId { get; set; }
        public int InspectionId { get; set; }
        public int InspectionItemId { get; set; }
        public string ItemName { get; set; }
        public bool Passed { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, {1} ", ItemName, Passed);
        }
    }
}
