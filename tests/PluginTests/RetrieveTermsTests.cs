using RetrieveTermsAndConditionsFile_RunTime;
using Xunit;

namespace PluginTests
{
    public class RetrieveTermsTests
    {
        const string UnusedState = "{\"PolicyURL\": \"http://127.0.0.1:9/policy/terms.rtf\", \"PolicyUserName\": \"u\", \"PolicyPassword\": \"p\"}";

        // Mono maps a function pointer back to the first delegate made for its method, so each
        // plug-in's callback type gets a method of its own.
        static bool Progress(int smartPosition, string text) => Host.Record(smartPosition, text);

        static Host.Result Retrieve(string variables, string stateJson, bool withCallback = true)
        {
            return Host.Run(new pluginclass().RunTimeExecute, withCallback ? new RunTimeCallback(Progress) : null, variables, stateJson);
        }

        [Fact]
        public void WithoutCallbackTheVariablesComeBackUnchanged()
        {
            const string variables = "SUPPORTDIR,/tmp,TITLE,\"Zalnevel, Inc.\"";
            var result = Retrieve(variables, UnusedState, withCallback: false);
            Assert.Equal(variables, result.Variables);
            Assert.Equal(variables.Length, result.Length);
        }

        [Fact]
        public void WithoutSupportDirTheStatusIsError()
        {
            var result = Retrieve("TITLE,\"Zalnevel, Inc.\"", UnusedState);
            Assert.Equal("TITLE,\"Zalnevel, Inc.\",ZALNEVEL_RETURNSTATUS,ERROR", result.Variables);
            Assert.Equal(result.Variables.Length, result.Length);
            Assert.Equal(new[] { 0, 100 }, result.Progress);
        }
    }
}
