/*
 * Wraps the contractor signup endpoints: registering a contractor, submitting a verification code
 * and reading verification status. Each public call pairs with a WS method that builds the request
 * and calls the base class's HttpPost or HttpGet. The outer method parses the reply and turns any
 * exception into a logged null, so callers see null for every failure. Replies to the POST calls
 * are read as XML with DTD processing prohibited and no resolver, so a reply carrying a DOCTYPE
 * throws and ends as null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using MelsaTix.Model;

namespace MelsaTix.Services
{
    public class SignupService : DraviLin.Services.BaseService
    {
        /// <summary>
        /// Created on the first read of Instance and reused afterwards; the constructor is private,
        /// so Instance is the only way to get one.
        /// </summary>
        private static SignupService instance = null;
        public static SignupService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SignupService();
                }
                return instance;
            }
        }

        private SignupService()
        {
        }

        public async Task<NewContractorRegistration> CreateNewUserAsync(NewContractorRegistration newContractorRegistration)
        {
            try
            {
                var result = await WSCreateNewUserAsync(newContractorRegistration);

                // Deserializes the response stream into a NewContractorRegistration; an empty or
                // malformed body throws and is caught below.
                var serializer = new XmlSerializer(typeof(NewContractorRegistration));
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                var userDetails = serializer.Deserialize(XmlReader.Create(await result.ReadAsStreamAsync(), readerSettings));
                if (userDetails != null)
                {
                    return userDetails as NewContractorRegistration;
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return null;
            }

        }
        public async Task<NewContractorVerification> VerifyNewUserAsync(NewContractorVerification newContractorVerification)
        {
            try
            {
                // Follows the same flow as registration, posting the verification object to the
                // ContractorVerification endpoint.
                var result = await WSVerifyNewUserAsync(newContractorVerification);
                var serializer = new XmlSerializer(typeof(NewContractorVerification));
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                var verificationStatus = serializer.Deserialize(XmlReader.Create(await result.ReadAsStreamAsync(), readerSettings));
                if (verificationStatus != null)
                {
                    return verificationStatus as NewContractorVerification;
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return null;
            }
        }
        /// <summary>
        /// Returns the status object from WSGetContractorVerificationStatus, or null when that
        /// returns null or throws.
        /// </summary>
        public async Task<NewContractorVerification> GetContractorVerificationStatus(int RegistrationId)
        {
            try
            {
                var result = await WSGetContractorVerificationStatus(RegistrationId);
                if (result != null)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            return null;
        }
        public async Task<HttpContent> WSCreateNewUserAsync(NewContractorRegistration newContractorRegistration)
        {
            // The registration is serialized to XML bytes and labelled application/xml before
            // posting.
            HttpContent xmlDataContent = new ByteArrayContent(XmlSerializeObjectToBytes(newContractorRegistration));
            xmlDataContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
            return await HttpPost("/loginservice/login.xml/ContractorRegistration", xmlDataContent);
        }
        public async Task<HttpContent> WSVerifyNewUserAsync(NewContractorVerification newContractorVerification)
        {
            HttpContent xmlDataContent = new ByteArrayContent(XmlSerializeObjectToBytes(newContractorVerification));
            xmlDataContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml");
            return await HttpPost("/loginservice/login.xml/ContractorVerification", xmlDataContent);
        }
        public async Task<NewContractorVerification> WSGetContractorVerificationStatus(int RegistrationId)
        {
            // For example, RegistrationId 42 requests the path ending in
            // GetContractorVerificationStatus?id=42.
            string getUrl = $"/loginservice/login.xml/ContractorRegistration/GetContractorVerificationStatus?id={RegistrationId}";

            // Parsing is left to the base class's HttpGet here, unlike the POST replies above.
            return await HttpGet<NewContractorVerification>(getUrl, false);
        }
    }
}
