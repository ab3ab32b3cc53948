/*
 * Carries post-trip review and repair-verification flags together with the reviewer's signature
 * bytes.
 */
namespace DraviLin.Model
{
    public class InspectionPostTripVerify
    {
        public bool LastPostTripReviewed { get; set; }

        public bool LastPostTripRepairsVerified { get; set; }

        public byte[] LastPostTripReviewedSignature { get; set; }
    }
}
