/*
 * Checks the plug-in through one shared Host: the log that Initialize writes, the term
 * descriptions per session language with English as fallback, the help command, calls that stay
 * unevaluated, which terms NumericEvaluation accepts, and that Dispose removes the log. Every test
 * except GetTermInfo_UnknownLanguageFallsBackToEnglish goes through Host.Plugin, so those tests
 * share one initialized instance. Host.Log is a copy of the log file's text, taken when Host is
 * first used, so it stays readable after the file is deleted.
 */
using System;
using System.IO;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SpiceSharp.SMath;
using SpiceSharp.SMath.Functions;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        [Fact]
        public void Initialize_LogsHostAssemblyAndEachTerm()
        {
            // The expected title is the one GlobalProfile.Info gives in the host stub.
            Assert.Contains("[Plugin.Initialize()] SMath stand-in ", Host.Log);
            Assert.Contains("OS: ", Host.Log);
            Assert.Contains(".Net: ", Host.Log);
            // Each of the two spice# forms is expected as text(argument count) - English
            // description, the same line format that example/Program.cs prints.
            Assert.Contains("spice#(1) - (cmd) returns results of simulation", Host.Log);
            Assert.Contains("spice#(2) - (netlist, f(x)) returns results of simulation", Host.Log);
            Assert.Contains("Successfully. 2 function(s) loaded.", Host.Log);
            // The build time is read back from the wildcard version, so it is not in 2000.
            Assert.Matches(@"SpiceSharp\.SMath, version 1\.0\.\d+\.\d+, \d\d-\S+-20[1-9]\d ", Host.Log);
        }

        [Fact]
        public void GetTermsHandled_DescribesBothFormsInTheSessionLanguage()
        {
            // RUS selects the Russian descriptions, and the order of the two forms (one argument,
            // then two) is also checked.
            var terms = Host.Plugin.GetTermsHandled(new SessionProfile("RUS"));

            Assert.Equal(new[] { "spice#(1) (cmd) возвращает результат симуляции", "spice#(2) (netlist, f(x)) возвращает результат симуляции" },
                terms.Select(t => t.Text + "(" + t.ArgsCount + ") " + t.Description));
        }

        [Fact]
        public void GetTermInfo_UnknownLanguageFallsBackToEnglish()
        {
            // Calls GetTermInfo directly on a fresh spicesharp instance without Initialize; DEU is
            // expected to give the English text.
            var info = new spicesharp().GetTermInfo(new Term("spice#", TermType.FUNCTION, 1), "DEU");

            Assert.Equal("(cmd) returns results of simulation", info.Description);
        }

        [Theory]
        [InlineData("help")]
        [InlineData("?")]
        [InlineData(" HeLp ")]
        public void Help_ReturnsBothCallForms(string command)
        {
            // Surrounding spaces and letter case are expected not to matter, and "?" is expected
            // to act as help.
            Assert.True(Host.Plugin.TryEvaluateExpression(Host.Call(command), new Store(), out var result));

            // The result is a single string constant: both call forms inside quotes, separated by
            // the platform's newline.
            Assert.Equal("\"spice#(cmd)" + Environment.NewLine + "spice#(netlist,f(x))\"", result.Text);
        }

        [Fact]
        public void SingleArgument_OtherThanHelp_StaysUnevaluated()
        {
            // Entry.Create pops the zero-argument function f as spice#'s only item, so spice#
            // receives a function rather than a string constant.
            var function = Entry.Create(new[] { new Term("f", TermType.FUNCTION, 0), new Term("spice#", TermType.FUNCTION, 1) });

            // A near miss of help and a non-string argument are both expected to return false and
            // leave the expression unevaluated.
            Assert.False(Host.Plugin.TryEvaluateExpression(Host.Call("helps"), new Store(), out _));
            Assert.False(Host.Plugin.TryEvaluateExpression(function, new Store(), out _));
        }

        [Fact]
        public void Find_UnregisteredArgumentCount_StillReachesTheComputable()
        {
            TNumber result = null;

            // Three arguments match neither registered form, yet NumericEvaluation is expected to
            // return true even with null arguments; an unknown name gives false.
            Assert.True(Host.Plugin.NumericEvaluation(new Term("spice#", TermType.FUNCTION, 3), null, ref result));
            Assert.False(Host.Plugin.NumericEvaluation(new Term("other#", TermType.FUNCTION, 1), null, ref result));
        }

        [Fact]
        public void Dispose_DeletesTheLog()
        {
            // This disposes the shared Plugin, which the other tests also use.
            Host.Plugin.Dispose();

            Assert.False(File.Exists(Host.LogFile));
        }
    }

    /// <summary>
    /// The host's part: one Plugin, initialized once for all tests, since its registry is static.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// The log is expected next to the plug-in assembly, with the .log extension.
        /// </summary>
        public static readonly string LogFile = Path.ChangeExtension(typeof(Plugin).Assembly.Location, ".log");
        public static readonly Plugin Plugin = new Plugin();

        /// <summary>
        /// The log as Initialize left it.
        /// </summary>
        public static readonly string Log = Start();

        private static string Start()
        {
            // Static field initializers run in textual order, so LogFile and Plugin are already
            // set when this runs to initialize Log.
            Plugin.Initialize();
            return File.ReadAllText(LogFile);
        }

        /// <summary>
        /// spice# applied to string constants.
        /// </summary>
        public static Entry Call(params string[] args)
        {
            // Each argument becomes a quoted string constant, and the final spice# term takes
            // args.Length of them, so Entry.Create pops them back as its items in their original
            // order.
            return Entry.Create(args.Select(a => new Term("\"" + a + "\"", TermType.CONSTANT, 0))
                .Append(new Term("spice#", TermType.FUNCTION, args.Length)));
        }
    }
}
