/*
 * Records acceptance of terms and conditions for a host that loads this class through COM. On the
 * first call, it decodes a Base64 JSON state into post settings. It then reads name,value pairs
 * from the comma-separated variables string, substitutes $NAME$ placeholders in those settings,
 * and posts a JSON acceptance record with Basic authentication. The outcome goes back into the
 * variables string as a return-status entry of CONTINUE or ERROR. That string is kept in a field
 * and its length returned, and a later call without the first-iteration flag hands the string
 * itself to the host.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SendTandCAcceptance_RunTime
{
	/// <summary>
	/// JSON body of the acceptance post, filled in SendAcceptanceRecord from the parsed variables
	/// and the current local time.
	/// </summary>
	[Serializable]
	[JsonObject]
	class AWSTermsAndConditionsAcceptanceDTO
    {
		public string IKN { get; set; }
		public DateTime AgreementDateTime { get; set; }
		public string AgreementURL { get; set; }
		public string AgreementLocation { get; set; }
    }

	/// <summary>
	/// Post settings decoded from the state argument; their text may hold $NAME$ placeholders that
	/// HandleInputValues replaces before the post.
	/// </summary>
	[Serializable]
	[JsonObject]
	class AWSTermsAndConditionsPostURLDTO
    {
		public string PolicyUserName { get; set; }
		public string PolicyPassword { get; set; }
		public string PolicyPostURL { get; set; }
    }

    /// <summary>
    /// This attribute may control visibility of a class through COM \ Scripting
    /// </summary>
    [ComVisible(true)]
    /// <summary>
    /// This attribute may customize the guid of a class through COM \ Scripting

    /// </summary>
    [Guid("4ba932a3-6b0f-47d6-8b06-82085f3e77e1")]
    public class pluginclass
    {
        /// <summary>
        /// Carries the result string from the first call to the next one, which copies it into
        /// newval.
        /// </summary>
        private string _newValue = "";

        private string variablePolicyURL = "";
        private string variableIKN = "";
        /// <summary>
        /// Used as the agreement location unless a TITLE pair overrides it; being a field, an
        /// override stays on this instance for later calls.
        /// </summary>
        private string variableAgreementLocation = "Zalnevel";

        /// <summary>
        /// Assigned by HandleInputValues, so it is only valid after that call has succeeded.
        /// </summary>
        private AWSTermsAndConditionsPostURLDTO dtoAWS;

        public pluginclass()
        {
        }

        /// <summary>
        /// Two-phase protocol: the first call does the work and returns the result length, and the
        /// next call returns the stored string through newval. When callback is 0, nothing is sent
        /// and the variables come back unchanged.
        /// </summary>
        public int RunTimeExecute(int window, string variables, string state, int callback, ref int returnVal, ref string newval, bool firstiteration)
        {
            if (firstiteration)
            {
                if (callback != 0)
                {
                    // The host passes a function pointer as an int; it is wrapped as a
                    // RunTimeCallback so progress text can be reported.
                    var del = (RunTimeCallback)Marshal.GetDelegateForFunctionPointer(new IntPtr(callback), typeof(RunTimeCallback));
                    del(0, "Collecting information...");
                    Uri uriPolicyURL;
                    // This is a process-wide ServicePointManager setting, so it also applies to
                    // other connections the process opens.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    try
                    {
                        HandleInputValues(variables, state);

                        // The policy URL is only checked for being absolute and recorded in the
                        // body; the request goes to PolicyPostURL.
                        if(Uri.TryCreate(variablePolicyURL, UriKind.Absolute, out uriPolicyURL))
                            variables = SetReturnVariable(SendAcceptanceRecord(uriPolicyURL, variableIKN, dtoAWS, variableAgreementLocation), variables);
                        else
                            variables = SetReturnVariable(ReturnStatus.Error, variables);
                    }
                    catch (Exception e)
                    {
                        // A state that is not Base64 JSON with all three settings ends as ERROR
                        // instead of escaping to the host.
                        System.Diagnostics.EventLog.WriteEntry("Zalnevel Installer", $"Error Reading Terms and Conditions Settings {e.Message}\nStackTrace {e.StackTrace}", System.Diagnostics.EventLogEntryType.Error);
                        variables = SetReturnVariable(ReturnStatus.Error, variables);
                    }

					// Reached on success and on error alike, because the catch above swallows the
					// exception.
					del(100, "Done collecting information.");
                }
                _newValue = variables;
                returnVal = 0;
                return _newValue.Length;
            }
            else
            {
                newval = _newValue;
                return 0;
            }
        }
        /// <summary>
        /// Returns Continue only if the endpoint's body is exactly "Received Successfully."; any
        /// other body, an unparsable post URL or an exception gives Error.
        /// </summary>
        private ReturnStatus SendAcceptanceRecord(Uri TermsAndConditionsURI, string ikn, AWSTermsAndConditionsPostURLDTO dtoAWS, string agreementlocation)
        {
            ReturnStatus retVal = ReturnStatus.Continue;
            try
            {
                string JSONPost = JsonConvert.SerializeObject(new AWSTermsAndConditionsAcceptanceDTO
                {
                    AgreementDateTime = DateTime.Now,
                    IKN = ikn,
                    AgreementURL = TermsAndConditionsURI.AbsoluteUri,
                    AgreementLocation = agreementlocation
                });

                Uri PostURI;
                if (Uri.TryCreate(dtoAWS.PolicyPostURL, UriKind.Absolute, out PostURI))
                {
                    // Result blocks until the post finishes, and a failure surfaces as an
                    // AggregateException, which is why the catch below logs InnerException.
                    if (PostStreamAsync(JSONPost, PostURI, dtoAWS).Result != "Received Successfully.")
                    {
                        retVal = ReturnStatus.Error;
                    }
                }
                else
                {
                    System.Diagnostics.EventLog.WriteEntry("Zalnevel Installer", $"Unable to parse Terms and Conditions Post URL", System.Diagnostics.EventLogEntryType.Warning);
                    retVal = ReturnStatus.Error;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.EventLog.WriteEntry("Zalnevel Installer", $"Error Sending Terms and Conditions Acceptance {e.Message}\nInnerException {e.InnerException?.Message}\nStackTrace {e.StackTrace}" , System.Diagnostics.EventLogEntryType.Error);
                retVal = ReturnStatus.Error;
            }

            return retVal;

        }
        /// <summary>
        /// Builds a new HttpClient for each post, then returns the response body whatever the
        /// status code is. The caller judges success only by the body text.
        /// </summary>
        private async Task<string> PostStreamAsync(string JSONPost, Uri PostURI, AWSTermsAndConditionsPostURLDTO dtoAWS)
        {
            string PolicyEndpointPostResponse = null;
            using (HttpClient AWSPostClient = new HttpClient())
            using (StringContent content = new StringContent(JSONPost, Encoding.UTF8, "application/json"))
            {
                AWSPostClient.DefaultRequestHeaders.Add("ContentType", "application/json");
                // Basic credentials are the UTF-8 bytes of "user:password" in Base64; user "a" and
                // password "b" encode the text "a:b".
                AWSPostClient.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(dtoAWS.PolicyUserName + ":" + dtoAWS.PolicyPassword)));

                using (HttpResponseMessage response = await AWSPostClient.PostAsync(PostURI, content).ConfigureAwait(false))
                {
                    // The body is read even for an error status, so an error page simply fails the
                    // text comparison.
                    PolicyEndpointPostResponse = response.Content.ReadAsStringAsync().Result;

                }

            }
            return PolicyEndpointPostResponse;
        }
        #region mainProcessing

        /// <summary>
        /// Any status other than Continue is written as ERROR.
        /// </summary>
        private string SetReturnVariable(ReturnStatus status, string variables)
        {
            string returnStatus = "";

            if (status == ReturnStatus.Continue)
                returnStatus = "CONTINUE";
            else
                returnStatus = "ERROR";

            // The value already in the input is replaced in place. For example,
            // "ZALNEVEL_RETURNSTATUS,ERROR" becomes "ZALNEVEL_RETURNSTATUS,CONTINUE".
            return InsertOrUpdateVariable(variables, "ZALNEVEL_RETURNSTATUS", returnStatus);
        }

        /// <summary>
        /// Finds the first "NAME," match, ignoring case, and replaces its old value as it stands in
        /// the input, quotes and spaces included, up to the next delimiter outside quotes. If the
        /// name is absent, ",NAME,value" is appended at the end.
        /// </summary>
        private string InsertOrUpdateVariable(string variables, string variablename, string variablevalue)
        {
            // Upper-casing only affects the name written when it is appended; the search itself
            // ignores case.
            variablename = variablename.ToUpper();
            int intVariableNamePosition = variables.IndexOf(variablename + ",", StringComparison.OrdinalIgnoreCase);
            if (intVariableNamePosition >= 0)
            {
                int valueStart = intVariableNamePosition + (variablename + ",").Length;
                int valueEnd = valueStart;
                bool insideQuote = false;
                // Scans to the next comma outside quotes. For example, with name A in A,"x,y",B,1
                // the comma inside the quotes is skipped, the scan stops before B, and "x,y" is
                // removed with its quotes.
                for (; valueEnd < variables.Length && (insideQuote || variables[valueEnd] != ','); valueEnd++)
                {
                    if (variables[valueEnd] == '"')
                        insideQuote = !insideQuote;
                }
                variables = variables.Remove(valueStart, valueEnd - valueStart);
                variables = variables.Insert(valueStart, variablevalue);
            }
            else
            {
                // For IKN,5 the result is IKN,5,ZALNEVEL_RETURNSTATUS,ERROR; an empty input gives
                // a leading comma.
                variables = variables.Insert(variables.Length, "," + variablename + "," + variablevalue);
            }

            return variables;
        }


        /// <summary>
        /// A state that is not valid Base64 or JSON throws here, and RunTimeExecute turns that into
        /// ERROR.
        /// </summary>
        private void HandleInputValues(string variables, string state)
        {
            string[] rowValues = SplitRow(variables, ",", "\"", false);

            dtoAWS = (AWSTermsAndConditionsPostURLDTO)JsonConvert.DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(state)), typeof(AWSTermsAndConditionsPostURLDTO));

            //decode state variable and replace all $Variable Names$ with the value
            string variableName = "";
            string variableNamePlusDollarSigns = "";
            string variableData = "";

            // Elements are taken in name/value pairs. For IKN,123,TITLE,Home, $IKN$ becomes 123
            // and $TITLE$ becomes Home in the URL, user name and password. Names are upper-cased
            // before matching and Replace is case-sensitive, so placeholders must be written in
            // upper case.
            for (int x = 0; x < rowValues.Length; x += 2)
            {
                if (x % 2 == 0)
				{
                    variableName = rowValues[x];
                    variableNamePlusDollarSigns = "$" + variableName.ToUpper() + "$";
                    variableData = rowValues[x + 1];
                }
                // Each pair works on the text left by the earlier ones, so a value that itself
                // holds a $NAME$ can be replaced by a later pair.
                dtoAWS.PolicyPostURL = dtoAWS.PolicyPostURL.Replace(variableNamePlusDollarSigns, variableData);
                dtoAWS.PolicyPassword = dtoAWS.PolicyPassword.Replace(variableNamePlusDollarSigns, variableData);
                dtoAWS.PolicyUserName = dtoAWS.PolicyUserName.Replace(variableNamePlusDollarSigns, variableData);

                // If a name repeats, the last pair wins.
                if (variableName.Equals("ZALNEVEL_POLICYURL", StringComparison.OrdinalIgnoreCase))
                {
                    variablePolicyURL = variableData;
                }

                if (variableName.Equals("IKN", StringComparison.OrdinalIgnoreCase))
                {
                    variableIKN = variableData;
                }

                if (variableName.Equals("TITLE", StringComparison.OrdinalIgnoreCase))
                {
                    variableAgreementLocation = variableData;
                }

            }
        }

        /// <summary>
        /// Splits on the first character of delimiter and treats the first character of qualifier
        /// as a quote. Quote marks that open or close a field are dropped, and leading spaces are
        /// skipped.
        /// </summary>
        private string[] SplitRow(string record, string delimiter, string qualifier, bool trimData)
        {
            Func<string, int, int> findNextChar = (source, startIndex) =>
            {
                if (startIndex >= 0 && source != null)
                {
                    for (int x = startIndex; x < source.Length; x++)
                    {
                        if (!char.IsWhiteSpace(source[x])) { return x; }
                    }
                }
                return -1;
            };

            var elements = new System.Collections.Generic.List<string>();
            var buffer = new System.Text.StringBuilder();
            bool insideQuote = false;
            bool hasData = false;

            // The extra delimiter makes the final field flush through the same branch as the
            // others.
            var strData = record + delimiter;

            for (int i = 0; i < strData.Length; i++)
            {

                if (strData[i] == delimiter[0])
                {
                    if (!insideQuote)
                    {
                        //If not inside the a qualifier
                        elements.Add(trimData ? buffer.ToString().Trim() : buffer.ToString());
                        buffer.Clear();
                        hasData = false;
                    }
                    else
                    {
                        //else represent the delimiter being used inside qualified areas an actual data
                        buffer.Append(strData[i]);
                    }
                    continue;

                }
                else if (strData[i] == ' ')
                {
                    // For "a, b" the space after the comma is skipped because nothing has been
                    // buffered yet, giving ["a","b"]; a space after data is kept.
                    if (insideQuote || hasData)
                    //space inside a quote or not at the begining of the data  is counted, but not position
                    { buffer.Append(strData[i]); }
                    continue;
                }

                else if (strData[i] == qualifier[0])
                {
                    // Because the record ends with the appended delimiter, a non-space character
                    // always follows a quote here.
                    int buffIndex = findNextChar(strData, i + 1);
                    // A quote closes the field only when the next non-space character is the
                    // delimiter. In "a"b",c the middle quote is followed by b, so it is kept as
                    // data, and the first element is a"b.
                    if (insideQuote
                        && strData[buffIndex] == delimiter[0])
                    {
                        //This condition happens when the qualifier is the last value in the item.
                        //ex) "8" in the following: ey, "ab7`v3`g2`c2`m16`s1", "EM", "159", "SUB", "100*\"8\"" -> at this location *\" is found which indicates the end of insideQuote
                        insideQuote = false;
                    }
                    else if (!insideQuote)
                    {
                        insideQuote = true; //Entering qualified area.
                    }
                    else
                    {
                        hasData = true;
                        buffer.Append(strData[i]); ///we are in the middle of the qualifier, therefore buffer it.
                    }
                    continue;

                }
                else
                {
                    buffer.Append(strData[i]);
                    hasData = true; //update with every buffer update to use for outside the quote evaluation.
                    continue;

                }


            }
            // Empty fields between adjacent delimiters come back as empty strings.
            return elements.ToArray();
        }
        #endregion
    }

    /// <summary>
    /// Only Continue maps to CONTINUE in SetReturnVariable; every other value reads as ERROR.
    /// </summary>
    public enum ReturnStatus
    {
        Continue = 0,
        Error = 1
    }

    /// <summary>
    /// This attribute may control visibility of a class through COM \ Scripting
    /// </summary>

    /// <summary>
    /// This attribute may customize the guid of a class through COM \ Scripting
    /// </summary>
    [ComVisible(true)]
    [Guid("5f459f90-82d8-4c60-b80f-5f562d8f0834")]
    public delegate bool RunTimeCallback(int smartPosition, string text);
}
