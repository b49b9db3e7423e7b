/*
 * Data holder for the request settings: policy URL and Basic-auth credentials.
 */
namespace RetrieveTermsAndConditionsFile_RunTime
{
    class AWSTermsAndConditionsGetDTO
    {
        public string PolicyURL { get; set; }
        public string PolicyUserName { get; set; }
        public string PolicyPassword { get; set; }
    }
}
