/*
 * Holds one registration's ids, verification code and verified flag, as exchanged with the signup
 * service.
 */
namespace MelsaTix.Model
{
    public class NewContractorVerification
    {
        public int RegistrationId { get; set; }
        public string ContractorId { get; set; }
        public string VerificationCode { get; set; }
        public bool Verified { get; set; }
        public NewContractorVerification()
        {
        }
    }
}
