using RetrieveTermsAndConditionsFile_RunTime;
using System.IO;
using Xunit;

namespace PluginTests
{
    public class RetrieveTermsTests : IClassFixture<TermsServiceFixture>
    {
        /// <summary>
        /// Nothing listens at this URL. The tests that use it expect their result before any
        /// request succeeds, either because there is no callback or because SUPPORTDIR is missing.
        /// </summary>
        const string UnusedState = "{\"PolicyURL\": \"http://127.0.0.1:9/policy/terms.rtf\", \"PolicyUserName\": \"u\", \"PolicyPassword\": \"p\"}";
        const string Terms = "{\\rtf1\\ansi Terms and Conditions\\par}";
        const string Notice = "<div>The terms are being updated.</div>";

        readonly TermsServiceFixture service;

        public RetrieveTermsTests(TermsServiceFixture service)
        {
            this.service = service;
            File.WriteAllText(Path.Combine(service.Documents, "terms.rtf"), Terms);
            File.WriteAllText(Path.Combine(service.Documents, "notice.html"), Notice);
        }

        // Mono maps a function pointer back to the first delegate made for its method, so each
        // plug-in's callback type gets a method of its own.
        static bool Progress(int smartPosition, string text) => Host.Record(smartPosition, text);

        /// <summary>
        /// A null callback reaches Host.Run as a function pointer of 0.
        /// </summary>
        static Host.Result Retrieve(string variables, string stateJson, bool withCallback = true)
        {
            return Host.Run(new pluginclass().RunTimeExecute, withCallback ? new RunTimeCallback(Progress) : null, variables, stateJson);
        }

        string State(string document, string password = "secret")
        {
            return "{\"PolicyURL\": \"" + service.Service.Prefix + "policy/" + document + "\", \"PolicyUserName\": \"$USER$\", \"PolicyPassword\": \"" + password + "\"}";
        }

        [Fact]
        public void WithoutCallbackTheVariablesComeBackUnchanged()
        {
            // The quoted TITLE value contains a comma, so the test also checks that the plug-in
            // treats it as one value and does not split it.
            const string variables = "SUPPORTDIR,/tmp,TITLE,\"Zalnevel, Inc.\"";
            var result = Retrieve(variables, UnusedState, withCallback: false);
            Assert.Equal(variables, result.Variables);
            Assert.Equal(variables.Length, result.Length);
        }

        [Fact]
        public void WithoutSupportDirTheStatusIsError()
        {
            var result = Retrieve("TITLE,\"Zalnevel, Inc.\"", UnusedState);
            // With no SUPPORTDIR, the plug-in is expected to report only positions 0 and 100 and
            // to append an ERROR status.
            Assert.Equal("TITLE,\"Zalnevel, Inc.\",ZALNEVEL_RETURNSTATUS,ERROR", result.Variables);
            Assert.Equal(result.Variables.Length, result.Length);
            Assert.Equal(new[] { 0, 100 }, result.Progress);
        }

        [Fact]
        public void TheServedDocumentIsWrittenToLicenseRtf()
        {
            string support = service.NewFolder();
            var result = Retrieve("SUPPORTDIR," + support + ",ZALNEVEL_RETURNSTATUS, \"ERROR\",ZALNEVEL_POLICYURL,\"http://old/terms.rtf\",USER,user", State("terms.rtf"));

            Assert.Equal(Terms, File.ReadAllText(Path.Combine(support, "license.rtf")));
            Assert.Equal("SUPPORTDIR," + support + ",ZALNEVEL_RETURNSTATUS,CONTINUE,ZALNEVEL_POLICYURL," + service.Service.Prefix + "documents/terms.rtf,USER,user", result.Variables);
            Assert.Equal(result.Variables.Length, result.Length);
            // Position 50 appears only on a successful download.
            Assert.Equal(new[] { 0, 50, 100 }, result.Progress);
        }

        [Fact]
        public void TheInstallKeyFromTheClientConfigIsAddedOnlyWhenNoIknIsPassed()
        {
            string target = service.NewFolder();
            // TARGETDIR gets a Client folder holding the config, kept apart from the fresh
            // SUPPORTDIR folder.
            Directory.CreateDirectory(Path.Combine(target, "Client"));
            File.WriteAllText(Path.Combine(target, "Client", "Zalnevel.exe.config"),
                "<?xml version=\"1.0\"?><configuration><appSettings><add key=\"InstallKey\" value=\"12345678\"/></appSettings></configuration>");
            string variables = "SUPPORTDIR," + service.NewFolder() + ",TARGETDIR," + target + ",USER,user";

            string served = ",ZALNEVEL_RETURNSTATUS,CONTINUE,ZALNEVEL_POLICYURL," + service.Service.Prefix + "documents/terms.rtf";

            // With no IKN passed, the expected IKN, derived by the plug-in from InstallKey, comes
            // last, after the status and URL pairs.
            Assert.Equal(variables + served + ",IKN,123-456-7822", Retrieve(variables, State("terms.rtf")).Variables);
            // A passed IKN stays first and unchanged, and no second IKN is added.
            Assert.Equal("IKN,999-999-9999," + variables + served, Retrieve("IKN,999-999-9999," + variables, State("terms.rtf")).Variables);
        }

        [Fact]
        public void AnHtmlFragmentIsWrappedIntoTempTxtAndGivesError()
        {
            string support = service.NewFolder();
            var result = Retrieve("SUPPORTDIR," + support + ",USER,user", State("notice.html"));

            // The HTML document is expected in temp.txt with wrapping lines around it, never as
            // license.rtf.
            Assert.Equal("<!DOCTYPE HTML PUBLIC \" -//W3C//DTD HTML 3.2 Final//EN\"><html>\n" + Notice + "\n</html>", File.ReadAllText(Path.Combine(support, "temp.txt")));
            Assert.False(File.Exists(Path.Combine(support, "license.rtf")));
            Assert.Equal("SUPPORTDIR," + support + ",USER,user,ZALNEVEL_RETURNSTATUS,ERROR", result.Variables);
        }

        [Fact]
        public void AWrongPasswordGivesError()
        {
            string support = service.NewFolder();
            var result = Retrieve("SUPPORTDIR," + support + ",USER,user", State("terms.rtf", password: "wrong"));

            Assert.Equal("SUPPORTDIR," + support + ",USER,user,ZALNEVEL_RETURNSTATUS,ERROR", result.Variables);
            Assert.Empty(Directory.GetFiles(support));
        }
    }
}
