/*
 * Carries a contractor's sign-up details to the signup service and back, serialized as XML.
 */
namespace MelsaTix.Model
{
    public class NewContractorRegistration
    {
        public int UserRegistrationId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string VehicleType { get; set; }
        public string Email { get; set; }
        public string MobileNumber { get; set; }
        public string ContractorPassword { get; set; }
        public bool IsVerified { get; set; }
        public string ContractorId { get; set; }

        /// <summary>
        /// Every string property except VehicleType starts empty instead of null; VehicleType, the
        /// id and IsVerified keep their defaults.
        /// </summary>
        public NewContractorRegistration()
        {
            FirstName = "";
            LastName = "";
            Email = "";
            MobileNumber = "";
            ContractorPassword = "";
            ContractorId = "";
        }
    }
}
