/*
 * Data holder for the service reply, holding the document URL.
 */
namespace RetrieveTermsAndConditionsFile_RunTime
{
    class AWSTermsAndConditionsGetResponseDTO
    {
        public string PolicyURL { get; set; }
    }
}
