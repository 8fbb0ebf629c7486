/*
 * Checks that declared user functions are compiled by ScriptFunctions and ReplaySrcGen into a
 * wrapper type and that calls reach the web app with typed arguments. The manual tests call
 * InitUserFunctions, then AddUserFunction, then an optional AddUserFunctionArgument, then
 * GenerateUserFunctions. The argument attaches to the function added just before it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace WebControlLib.Tests
{
    public class UserFunctionTests
    {
        [Fact]
        public void DeclaredFunctionsCompileAndACallReachesTheWebAppWithTypedArguments()
        {
            Host host = new Host();
            // The default Host already declares SetVolume, whose compiled parameters come out as
            // int and bool.
            Assert.Equal(new[] { typeof(int), typeof(bool) }, host.Controller.userFunctionsType.GetMethod("SetVolume").GetParameters().Select(p => p.ParameterType));
            Assert.IsType(host.Controller.userFunctionsType, host.Controller.GetWrapper(host.Get(host.Device, "UserFunctions", "UserFunctions")));
            host.Run("UserFunctions", "SetVolume", 3, true);
            Assert.Equal(0u, host.Controller.LastStatus);
            // The report pairs each declared argument name with its value, showing 3 and true
            // arrived typed.
            Assert.Equal("SetVolume(level=3, mute=true)", host.Controller.LastReportDetails);
            Assert.Equal("/functions/device/setVolume.js", host.Controller.LastFunctionPath);
        }

        [Fact]
        public void CompileErrorIsLogged()
        {
            Controller controller = new Host(false).Controller;
            ScriptFunctions external = new ScriptFunctions(controller);
            external.InitUserFunctions();
            external.AddUserFunction("not a name", 0);
            // Only text appended after this length is checked, so earlier log content cannot
            // satisfy the assertions. The Substring uses the file's byte length as a character
            // offset.
            long before = new FileInfo(controller.Logger.FilePath).Length;
            // The failing compile may throw, so Record.Exception absorbs it and the test checks
            // only the log.
            Record.Exception(() => external.GenerateUserFunctions());
            string added = File.ReadAllText(controller.Logger.FilePath).Substring((int)before);
            Assert.Contains("There were 5 error while compiling class UserFunctions", added);
            Assert.Contains("First error: ", added);
        }

        [Fact]
        public void FunctionAndArgumentNamedLikeCSharpKeywordsCompile()
        {
            Controller controller = new Host(false).Controller;
            ScriptFunctions external = new ScriptFunctions(controller);
            external.InitUserFunctions();
            external.AddUserFunction("lock", 1);
            external.AddUserFunctionArgument("params", "String");
            external.GenerateUserFunctions();
            // Keyword names compile, and reflection still reports the parameter under the plain
            // name params.
            Assert.Equal("params", controller.userFunctionsType.GetMethod("lock").GetParameters()[0].Name);
        }

        [Fact]
        public void SourceWithoutANamespaceCompiles()
        {
            // An empty method list still yields a compilable class, found by its bare name
            // "UserFunctions" with no namespace prefix.
            ReplaySrcGen generator = new ReplaySrcGen(new List<ReplayMethodInfo>(), "UserFunctions", typeof(Controller).Assembly, null, new Logger(Path.GetTempFileName(), false));
            generator.CreateSrc();
            Assert.True(typeof(DispatchWrapper).IsAssignableFrom(generator.Compile().GetType("UserFunctions")));
        }
    }
}
