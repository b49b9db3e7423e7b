/*
 * Fetches a terms-and-conditions document for an installer step and reports the outcome back
 * through the variables string. The host first calls RunTimeExecute with firstiteration true.
 * HandleInputValues decodes the Base64 JSON state into request settings, fills $NAME$ placeholders
 * from the name/value pairs, and records the support directory, target directory and any IKN.
 * FindIKN may then derive an IKN from a config file. Two HTTP GETs follow: the first gets a JSON
 * reply, the second gets the document whose URL that reply holds. A later call with firstiteration
 * false hands back the updated variables kept in _newValue.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace RetrieveTermsAndConditionsFile_RunTime
{
    /// <summary>
    /// Exposed to COM under a fixed GUID. Instance fields carry state between calls, so the second
    /// call returns what the first stored only when both calls use the same instance.
    /// </summary>
    [ComVisible(true), Guid("9C7B484A-EFE1-45B2-ADE6-042601741914")]
    public class pluginclass
    {
        /// <summary>
        /// Result of the first call, read back on the second call; it is empty until the first call
        /// has run.
        /// </summary>
        private string _newValue = "";
        /// <summary>
        /// IKN value supplied in the input pairs. Empty means none was given, which lets FindIKN
        /// look in the config file.
        /// </summary>
        string oldIKN = "";
        /// <summary>
        /// IKN built by FindIKN as key plus checksum, with dashes. It stays empty when no key is
        /// found.
        /// </summary>
        string foundIKN = "";
        /// <summary>
        /// Folder where license.rtf is written. If it is still empty after input handling, no
        /// request is made and ERROR is returned.
        /// </summary>
        string supportDirectory = "";
        string targetDirectory = "";
        /// <summary>
        /// Request settings decoded from state, with placeholders already filled by
        /// HandleInputValues.
        /// </summary>
        AWSTermsAndConditionsGetDTO dtoAWS;
        /// <summary>
        /// Work happens only on the first call and only when a callback pointer is given; with
        /// callback 0 the variables pass through unchanged. The first call sets returnVal to 0 and
        /// returns the length of the resulting string. The next call copies that string to newval
        /// and returns 0.
        /// </summary>
        public int RunTimeExecute(int window, string variables, string state, int callback, ref int returnVal, ref string newval, Boolean firstiteration)
        {
            if (firstiteration)
            {
                if (callback != 0)
                {
                    // The int is a native function pointer wrapped as a RunTimeCallback. It
                    // receives progress values 0, 50 and 100, each with a message.
                    RunTimeCallback cb = (RunTimeCallback)Marshal.GetDelegateForFunctionPointer(new IntPtr(callback), typeof(RunTimeCallback));
                    cb(0, "Contacting Zalnevel Terms and Conditions Service...");
                    try
                    {
                        // Must run first: it fills dtoAWS, the directories and the IKN used
                        // below.
                        HandleInputValues(variables, state);
                        if (supportDirectory != "")
                        {
                            // Sets TLS 1.2 as the protocol for connections made after this point
                            // in the process.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            var handler = new HttpClientHandler();
                            String rawJSON = "";

                            #region Grab JSON from Policy URL

                            // Code page 0 selects the default encoding, which is used to read both
                            // response bodies.
                            Int32 characterSet = 0;
                            // The calls below block on .Result, so this method waits up to the
                            // two-minute timeout for each request.
                            using (var client = new HttpClient(handler)
                            {
                                BaseAddress = new System.Uri(dtoAWS.PolicyURL),
                                Timeout = new TimeSpan(0, 2, 0)
                            })
                            {
                                client.DefaultRequestHeaders.Add("ContentType", "application/json");
                                // Basic authentication sends UTF-8 bytes of user:password in
                                // Base64; user a with password b gives "Basic YTpi".
                                client.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(dtoAWS.PolicyUserName + ":" + dtoAWS.PolicyPassword)));
                                using (StreamReader r = new StreamReader(client.GetAsync(dtoAWS.PolicyURL).Result.Content.ReadAsStreamAsync().Result, Encoding.GetEncoding(characterSet)))
                                {
                                    rawJSON = r.ReadToEnd();
                                }
                            }

                            #endregion

                            #region Grab RTF from URL located in JSON
                            cb(50, "Retrieving Terms and Conditions...");
                            // Only the reply's PolicyURL field is used; other JSON fields are
                            // ignored by the deserializer.
                            var rootWS = (AWSTermsAndConditionsGetResponseDTO)JsonConvert.DeserializeObject(rawJSON, typeof(AWSTermsAndConditionsGetResponseDTO));
                            Uri uriResult;
                            // Only an absolute URL goes on to the second request; otherwise an
                            // error is logged and the status becomes ERROR.
                            bool isRTFadd = Uri.TryCreate(rootWS.PolicyURL, UriKind.Absolute, out uriResult);
                            if (isRTFadd)
                            {
                                // The second request sends no credentials.
                                var handlerRTF = new HttpClientHandler();
                                String rawRTF = "";
                                using (var client = new HttpClient(handlerRTF)
                                {
                                    BaseAddress = uriResult,
                                    Timeout = new TimeSpan(0, 2, 0)
                                })
                                {
                                    client.DefaultRequestHeaders.Add("ContentType", "text/html; charset=UTF-8");
                                    using (StreamReader r = new StreamReader(client.GetAsync(uriResult.AbsoluteUri, HttpCompletionOption.ResponseContentRead).Result.Content.ReadAsStreamAsync().Result, Encoding.GetEncoding(characterSet)))
                                    {
                                        rawRTF = r.ReadToEnd();
                                        // A bare HTML fragment, one containing "<div" but not
                                        // "html", is wrapped in a doctype and html element. Both
                                        // tests are case-sensitive.
                                        if (!rawRTF.Contains("html") && rawRTF.Contains("<div"))
                                        {
                                            rawRTF = "<!DOCTYPE HTML PUBLIC \" -//W3C//DTD HTML 3.2 Final//EN\"><html>" + "\n" + rawRTF + "\n" + "</html>";
                                        }
                                    }
                                }

                                #endregion

                                #region Write file to support dir area for usage later in the installer
                                string newText = "";
                                string targetPath = "";

                                // Only a body containing the RTF header {\rtf is saved as
                                // license.rtf; every other body, wrapped HTML included, goes to
                                // the else branch.
                                if (rawRTF.Contains("{\\rtf"))
                                {
                                    newText = rawRTF;
                                    targetPath = supportDirectory + "\\" + "license.rtf";
                                }
                                else
                                {
                                    // The unusable body is kept as temp.txt in the support
                                    // directory, and the status becomes ERROR.
                                    File.WriteAllText(supportDirectory + "\\temp.txt", rawRTF);
                                    newText = "";
                                    EventLog.WriteEntry("Zalnevel Installer", "The AWS service did not return a valid RTF page.", EventLogEntryType.Error);
                                    variables = SetReturnVariable(ReturnStatus.Error, variables);
                                }
                                //Only complete this step if the string is filled
                                if (!String.IsNullOrWhiteSpace(newText) && !String.IsNullOrWhiteSpace(targetPath))
                                {
                                    File.WriteAllText(targetPath, newText);
                                    // On success the status becomes CONTINUE and the document URL
                                    // is written into the variables.
                                    variables = SetReturnVariable(ReturnStatus.Continue, variables);
                                    // An old URL in the input is replaced in place.
                                    variables = InsertOrUpdateVariable(variables, "ZALNEVEL_POLICYURL", uriResult.AbsoluteUri);
                                    // A key found in the config is added only when none was
                                    // supplied.
                                    if (oldIKN.Length <= 0 && foundIKN.Length > 0)
                                    {
                                        variables = InsertOrUpdateVariable(variables, "IKN", foundIKN);
                                    }
                                }
                                #endregion
                            }
                            else
                            {
                                EventLog.WriteEntry("Zalnevel Installer", "Unable to parse URL returned from service.", EventLogEntryType.Error);
                                variables = SetReturnVariable(ReturnStatus.Error, variables);
                            }
                        }
                        else
                        {
                            EventLog.WriteEntry("Zalnevel Installer", "No Support Directory found.", EventLogEntryType.Error);
                            variables = SetReturnVariable(ReturnStatus.Error, variables);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception above is logged with its stack and inner exception, and
                        // the status becomes ERROR. This covers HTTP, JSON, Base64, placeholder
                        // and file errors. The callback still receives its final 100 below.
                        EventLog.WriteEntry("Zalnevel Installer", "Error retrieving Terms and Conditions\n" + e.Message + "\n" + e.StackTrace + "\n" + (e.InnerException == null ? "" : e.InnerException.ToString()), EventLogEntryType.Error);
                        variables = SetReturnVariable(ReturnStatus.Error, variables);
                    }
                    // Runs on every path inside the callback branch, success or failure.
                    cb(100, "Finalize");
                }
                // Stored even when callback was 0, so the next call returns the input unchanged.
                _newValue = variables;
                returnVal = 0;
                // The first call returns the length of the stored string, not a status.
                return _newValue.Length;
            }

            newval = _newValue;

            return 0;
        }

        /// <summary>
        /// Writes CONTINUE for Continue and ERROR for every other status under the return status
        /// variable.
        /// </summary>
        private string SetReturnVariable(ReturnStatus status, string variables)
        {
            string stringStatus = "";
            switch (status)
            {
                case ReturnStatus.Continue:
                    stringStatus = "CONTINUE";
                    break;
                default:
                    stringStatus = "ERROR";
                    break;
            }

            // A status already in the input is replaced in place.
            return InsertOrUpdateVariable(variables, "ZALNEVEL_RETURNSTATUS", stringStatus);
        }

        /// <summary>
        /// variables is a flat "NAME,value,NAME,value" list. An existing entry is found as the
        /// first case-insensitive match of NAME followed by a comma. Its old value, as it stands in
        /// the input with any quotes and spaces, runs to the next delimiter outside quotes and is
        /// replaced with the new value. Absent names are appended, e.g. "A,1" becomes
        /// "A,1,IKN,123-456-7822".
        /// </summary>
        private string InsertOrUpdateVariable(string variables, string variablename, string variablevalue)
        {
            // The name is upper-cased here, so an appended entry is always upper-case.
            variablename = variablename.ToUpper();

            Int32 existingvariableindex = variables.IndexOf(variablename + ",", StringComparison.OrdinalIgnoreCase);
            if (existingvariableindex >= 0)
            {
                Int32 valuestart = existingvariableindex + (variablename + ",").Length;
                Int32 valueend = valuestart;
                bool insidequote = false;
                for (; valueend < variables.Length && (insidequote || variables[valueend] != ','); valueend++)
                {
                    if (variables[valueend] == '"')
                        insidequote = !insidequote;
                }
                variables = variables.Remove(valuestart, valueend - valuestart);
                variables = variables.Insert(valuestart, variablevalue);
            }
            else
            {
                // The leading comma is always added, so an empty input becomes ",NAME,value".
                variables = variables.Insert(variables.Length, ("," + variablename + "," + variablevalue));
            }
            return variables;
        }

        /// <summary>
        /// Must run before any request. It splits variables into alternating name and value words,
        /// then decodes state into dtoAWS; state must be Base64 of UTF-8 JSON. FindIKN runs last
        /// because it depends on both oldIKN and targetDirectory being set.
        /// </summary>
        private void HandleInputValues(string variables, string state)
        {
            string[] words = SplitRow(variables, ",", "\"", false);
            dtoAWS = (AWSTermsAndConditionsGetDTO)JsonConvert.DeserializeObject(UTF8Encoding.UTF8.GetString(Convert.FromBase64String(state)), typeof(AWSTermsAndConditionsGetDTO));

            string varname = "";
            string searchstring = "";
            string replacementstring = "";

            // Each pair replaces $NAME$, with the name upper-cased, in the URL, user name and
            // password. For example, password "$IKN$" with the pair ikn,123-456-7822 becomes
            // "123-456-7822". Replace is case-sensitive, so placeholders in state must be
            // upper-case. A later pair with the same name overrides an earlier one.
            for (Int32 i = 0; i < words.Length; i += 2)
            {
                if (i % 2 == 0)
                {
                    varname = words[i];
                    searchstring = "$" + varname.ToUpper() + "$";
                    replacementstring = words[i + 1];
                }

                dtoAWS.PolicyPassword = dtoAWS.PolicyPassword.Replace(searchstring, replacementstring);
                dtoAWS.PolicyURL = dtoAWS.PolicyURL.Replace(searchstring, replacementstring);
                dtoAWS.PolicyUserName = dtoAWS.PolicyUserName.Replace(searchstring, replacementstring);

                if (varname.Equals("IKN", StringComparison.OrdinalIgnoreCase))
                {
                    oldIKN = replacementstring;
                }
                if (varname.Equals("TARGETDIR", StringComparison.OrdinalIgnoreCase))
                {
                    targetDirectory = replacementstring;
                }
                if (varname.Equals("SUPPORTDIR", StringComparison.OrdinalIgnoreCase))
                {
                    supportDirectory = replacementstring;
                }
            }
            FindIKN();
        }

        /// <summary>
        /// Looks for the install key only when no IKN was passed and a target directory is known.
        /// </summary>
        private void FindIKN()
        {
            if (oldIKN.Length <= 0 && targetDirectory.Length > 0)
            {
                String configFilePath = targetDirectory + @"\Client\Zalnevel.exe.config";
                // Collapses doubled backslashes, so a target directory ending in a backslash still
                // gives a single separator.
                configFilePath = configFilePath.Replace(@"\\", @"\");
                if (File.Exists(configFilePath))
                {
                    XmlDocument doc = new XmlDocument();
                    try
                    {
                        doc.Load(configFilePath);
                        // Selects the first add element anywhere in the file whose key attribute
                        // is InstallKey.
                        XmlNode node = doc.SelectSingleNode("//add[@key='InstallKey']");
                        if (node != null)
                        {
                            foreach (XmlAttribute item in node.Attributes)
                            {
                                // Any attribute whose name contains "value" qualifies; if several
                                // do, the last one wins.
                                if (item.Name.Contains("value"))
                                {
                                    // The key gets a two-digit checksum, then dashes after the
                                    // third and sixth characters. Key 12345678 gives checksum 22,
                                    // so "1234567822" becomes "123-4567822" and then
                                    // "123-456-7822".
                                    foundIKN = item.Value + InstallationKeyChecksum(item.Value);
                                    foundIKN = foundIKN.Insert(3, "-").Insert(7, "-");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures here, including checksum exceptions, are only logged; foundIKN
                        // keeps whatever it held before.
                        EventLog.WriteEntry("Zalnevel Installer", "Error retrieving IKN from \n" + e.Message + "\n" + e.StackTrace + "\n" + e.InnerException, EventLogEntryType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Uses a fixed digit seed as the weights for the install key checksum.
        /// </summary>
        private string InstallationKeyChecksum(string installKey)
        {
            return GenericSeededChecksum(installKey, "37937937");
        }

        /// <summary>
        /// Multiplies the numeric value of each of value's first seed.Length characters by the
        /// matching seed digit, sums the products, and returns the last two characters of the
        /// invariant-culture sum. Value 12345678 with seed 37937937 gives 3+14+27+12+35+54+21+56 =
        /// 222, so the result is "22". An empty value or seed throws ArgumentNullException.
        /// </summary>
        private string GenericSeededChecksum(string value, string seed)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value");
            }
            if (string.IsNullOrEmpty(seed))
            {
                throw new ArgumentNullException("seed");
            }
            double sum = 0;

            for (int i = 0; i < seed.Length; i++)
            {
                sum += Char.GetNumericValue(value[i]) * Char.GetNumericValue(seed[i]);
            }
            string sumString = sum.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return sumString.Substring(sumString.Length - 2, 2);
        }

        /// <summary>
        /// Splits a record into fields, honouring a quote character. Only the first character of
        /// delimiter and of qualifier is used. For example, A,"x,y" gives A and x,y. When trimData
        /// is set, each field is trimmed.
        /// </summary>
        private String[] SplitRow(String record, String delimiter, String qualifier, bool trimData)
        {
            // Returns the index of the first non-whitespace character at or after startIndex, or
            // -1 if there is none.
            Func<string, int, int> findNextInterestingCharacter = (
                string source, int startIndex) =>
            {
                if (startIndex >= 0 && source != null)
                {
                    for (int i = startIndex; i < source.Length; ++i)
                    {
                        if (!char.IsWhiteSpace(source[i]))
                        {
                            return i;
                        }
                    }
                }
                return -1;
            };

            System.Collections.Generic.List<String> words = new System.Collections.Generic.List<String>();
            System.Text.StringBuilder nextWord = new System.Text.StringBuilder();
            bool stringPhraseMode = false;
            bool trimEndPending = false;

            // The extra trailing delimiter makes the loop emit the last field.
            record = record + delimiter;
            for (int index = 0; index < record.Length; ++index)
            {
                // A delimiter ends the field only outside quotes; inside quotes it is kept as
                // text.
                if (record[index] == delimiter[0])
                {
                    if (!stringPhraseMode)
                    {
                        words.Add(trimData ? nextWord.ToString().Trim() : nextWord.ToString());
                        nextWord.Clear();
                        trimEndPending = false;
                    }
                    else
                    {
                        nextWord.Append(record[index]);
                    }
                }
                else if (record[index] == ' ')
                {
                    // Outside quotes, spaces are dropped until the field has a non-space
                    // character. So leading spaces vanish, while inner and trailing spaces stay.
                    if (stringPhraseMode || trimEndPending)
                    {
                        nextWord.Append(record[index]);
                    }
                }
                else if (record[index] == qualifier[0])
                {
                    // Inside quotes, a quote closes the phrase only when the next non-whitespace
                    // character is the delimiter; otherwise it is stored as a literal character.
                    // Opening and closing quotes are never stored. A quote met outside phrase
                    // mode, even mid-field, starts phrase mode.
                    if (stringPhraseMode
                        && record[findNextInterestingCharacter(record, index + 1)] == delimiter[0])
                    {
                        stringPhraseMode = false;
                    }
                    else if (!stringPhraseMode)
                    {
                        stringPhraseMode = true;
                    }
                    else
                    {
                        trimEndPending = true;
                        nextWord.Append(record[index]);
                    }
                }
                else
                {
                    nextWord.Append(record[index]);
                    trimEndPending = true;
                }
            }

            return words.ToArray();
        }
    }
    /// <summary>
    /// Progress callback received as a function pointer. RunTimeExecute calls it with positions 0,
    /// 50 and 100, each with a status text.
    /// </summary>
    [ComVisible(true), Guid("AD7144BF-3730-46F5-A5B6-DDA760575C61")]
    public delegate bool RunTimeCallback(int smartPosition, string text);

    /// <summary>
    /// Outcome of the run, turned into the return status text by SetReturnVariable.
    /// </summary>
    public enum ReturnStatus
    {
        Continue = 0,
        Error = 1
    }
}
