using SendTandCAcceptance_RunTime;
using Xunit;

namespace PluginTests
{
    public class SendAcceptanceTests
    {
        const string UnusedState = "{\"PolicyPostURL\": \"http://127.0.0.1:9/acceptance\", \"PolicyUserName\": \"u\", \"PolicyPassword\": \"p\"}";

        // Mono maps a function pointer back to the first delegate made for its method, so each
        // plug-in's callback type gets a method of its own.
        static bool Progress(int smartPosition, string text) => Host.Record(smartPosition, text);

        static Host.Result Send(string variables, string stateJson, bool withCallback = true)
        {
            return Host.Run(new pluginclass().RunTimeExecute, withCallback ? new RunTimeCallback(Progress) : null, variables, stateJson);
        }

        [Fact]
        public void WithoutCallbackTheVariablesComeBackUnchanged()
        {
            const string variables = "IKN,123-456-7822,ZALNEVEL_POLICYURL,http://127.0.0.1:9/documents/terms.rtf";
            var result = Send(variables, UnusedState, withCallback: false);
            Assert.Equal(variables, result.Variables);
            Assert.Equal(variables.Length, result.Length);
        }

        [Fact]
        public void APolicyUrlThatIsNotAbsoluteReplacesTheStatusWithError()
        {
            var result = Send("ZALNEVEL_RETURNSTATUS,CONTINUE,ZALNEVEL_POLICYURL,terms.rtf", UnusedState);
            Assert.Equal("ZALNEVEL_RETURNSTATUS,ERROR,ZALNEVEL_POLICYURL,terms.rtf", result.Variables);
            Assert.Equal(result.Variables.Length, result.Length);
            Assert.Equal(new[] { 0, 100 }, result.Progress);
        }
    }
}
