using Newtonsoft.Json.Linq;
using SendTandCAcceptance_RunTime;
using System.IO;
using System.Linq;
using Xunit;

namespace PluginTests
{
    public class SendAcceptanceTests : IClassFixture<TermsServiceFixture>
    {
        const string UnusedState = "{\"PolicyPostURL\": \"http://127.0.0.1:9/acceptance\", \"PolicyUserName\": \"u\", \"PolicyPassword\": \"p\"}";
        /// <summary>
        /// This URL is never fetched. It only travels in the record as AgreementURL, and being
        /// absolute lets it pass the URL check.
        /// </summary>
        const string PolicyUrl = "http://127.0.0.1:9/documents/terms.rtf";

        readonly TermsServiceFixture service;

        public SendAcceptanceTests(TermsServiceFixture service)
        {
            this.service = service;
        }

        // Mono maps a function pointer back to the first delegate made for its method, so each
        // plug-in's callback type gets a method of its own.
        static bool Progress(int smartPosition, string text) => Host.Record(smartPosition, text);

        static Host.Result Send(string variables, string stateJson, bool withCallback = true)
        {
            return Host.Run(new pluginclass().RunTimeExecute, withCallback ? new RunTimeCallback(Progress) : null, variables, stateJson);
        }

        string State(string password = "secret")
        {
            return "{\"PolicyPostURL\": \"" + service.Service.Prefix + "acceptance\", \"PolicyUserName\": \"$USER$\", \"PolicyPassword\": \"" + password + "\"}";
        }

        string[] Recorded()
        {
            return File.Exists(service.Acceptances) ? File.ReadAllLines(service.Acceptances) : new string[0];
        }

        [Fact]
        public void WithoutCallbackTheVariablesComeBackUnchanged()
        {
            const string variables = "IKN,123-456-7822,ZALNEVEL_POLICYURL," + PolicyUrl;
            var result = Send(variables, UnusedState, withCallback: false);
            Assert.Equal(variables, result.Variables);
            Assert.Equal(variables.Length, result.Length);
        }

        [Fact]
        public void UrlsThatAreNotAbsoluteGiveError()
        {
            // The relative ZALNEVEL_POLICYURL "terms.rtf" is expected to turn CONTINUE into ERROR
            // in place, with progress 0 and 100 only.
            var result = Send("ZALNEVEL_RETURNSTATUS,CONTINUE,ZALNEVEL_POLICYURL,terms.rtf", UnusedState);
            Assert.Equal("ZALNEVEL_RETURNSTATUS,ERROR,ZALNEVEL_POLICYURL,terms.rtf", result.Variables);
            Assert.Equal(result.Variables.Length, result.Length);
            Assert.Equal(new[] { 0, 100 }, result.Progress);

            string unparsablePostUrl = "{\"PolicyPostURL\": \"acceptance\", \"PolicyUserName\": \"u\", \"PolicyPassword\": \"p\"}";
            // With no status in the variables, the ERROR pair caused by the relative PolicyPostURL
            // is appended at the end instead.
            Assert.EndsWith(",ZALNEVEL_RETURNSTATUS,ERROR", Send("ZALNEVEL_POLICYURL," + PolicyUrl, unparsablePostUrl).Variables);

            // A quoted old status is replaced whole, quotes and spaces included.
            Assert.Equal("ZALNEVEL_RETURNSTATUS,ERROR,ZALNEVEL_POLICYURL,terms.rtf", Send("ZALNEVEL_RETURNSTATUS, \"CONTINUE\",ZALNEVEL_POLICYURL,terms.rtf", UnusedState).Variables);
        }

        [Fact]
        public void AStateWithoutAUserNameGivesError()
        {
            string noUserName = "{\"PolicyPostURL\": \"" + service.Service.Prefix + "acceptance\", \"PolicyPassword\": \"secret\"}";
            // With the user name missing from the state, the existing status is still replaced in
            // place and only positions 0 and 100 are reported.
            var result = Send("ZALNEVEL_RETURNSTATUS,CONTINUE,ZALNEVEL_POLICYURL," + PolicyUrl, noUserName);

            Assert.Equal("ZALNEVEL_RETURNSTATUS,ERROR,ZALNEVEL_POLICYURL," + PolicyUrl, result.Variables);
            Assert.Equal(new[] { 0, 100 }, result.Progress);
        }

        [Fact]
        public void TheAcceptanceRecordIsSent()
        {
            string variables = "IKN,123-456-7822,TITLE,\"Zalnevel, Inc.\",ZALNEVEL_POLICYURL," + PolicyUrl + ",USER,user";
            var result = Send(variables, State());

            // The CONTINUE pair is appended because no status was passed.
            Assert.Equal(variables + ",ZALNEVEL_RETURNSTATUS,CONTINUE", result.Variables);
            Assert.Equal(result.Variables.Length, result.Length);
            JObject record = JObject.Parse(Recorded().Last());
            Assert.Equal("123-456-7822", (string)record["IKN"]);
            Assert.Equal(PolicyUrl, (string)record["AgreementURL"]);
            // The quoted TITLE is expected without its quotes, comma kept.
            Assert.Equal("Zalnevel, Inc.", (string)record["AgreementLocation"]);

            Send("IKN,123-456-7822,ZALNEVEL_POLICYURL," + PolicyUrl + ",USER,user", State());
            // Without TITLE, the test expects this fixed AgreementLocation.
            Assert.Equal("Zalnevel", (string)JObject.Parse(Recorded().Last())["AgreementLocation"]);
        }

        [Fact]
        public void AWrongPasswordGivesErrorAndRecordsNothing()
        {
            int before = Recorded().Length;
            var result = Send("IKN,123-456-7822,ZALNEVEL_POLICYURL," + PolicyUrl + ",USER,user", State(password: "wrong"));

            Assert.EndsWith(",ZALNEVEL_RETURNSTATUS,ERROR", result.Variables);
            Assert.Equal(before, Recorded().Length);
        }
    }
}
