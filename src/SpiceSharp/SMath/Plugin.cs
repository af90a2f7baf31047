/*
 * Exposes this assembly's computable functions to SMath. Initialize finds each class that
 * implements IComputable and carries ComputableAttribute, then creates one instance per declared
 * argument count and stores the term and instance pairs in a static list. GetTermsHandled reports
 * their descriptions. TryEvaluateExpression and NumericEvaluation look up the matching instance
 * with Find and delegate to it, returning false when nothing matches. Progress and errors are
 * appended to a log file beside the assembly, and Dispose deletes that file.
 */
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SpiceSharp.SMath
{
    public class Plugin : IPluginLowLevelEvaluationFast, IPluginHandleEvaluation, IDisposable, IPluginMathNumericEvaluation
    {
        /// <summary>
        /// Prefixes a local timestamp and appends one line to LogFile; write failures are swallowed
        /// so logging cannot make loading or evaluation fail.
        /// </summary>
        private void Log(string text)
        {
            text = string.Format("{0:dd.MM.yyyy HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine);
            try
            {
                File.AppendAllText(LogFile, text, Encoding.UTF8);
            }
            catch { }
        }

        private void Log(string format, params object[] list)
        {
            Log(string.Format(format, list));
        }

        /// <summary>
        /// Narrows to entries with the same name and term type, then prefers an entry equal to the
        /// term. Failing that, it takes the first same-named entry in registration order.
        /// </summary>
        private Computables.IComputable Find(Term term)
        {
            var list = _functions.Where(f => f.Key.Text.Equals(term.Text) && f.Key.Type == term.Type).ToList();
            var pair = list.Find(p => p.Key.Equals(term));
            // KeyValuePair is a struct, so List.Find signals a miss by returning the default pair,
            // which is detected by comparison.
            if (!pair.Equals(default(KeyValuePair<Term, Computables.IComputable>)))
            {
                return pair.Value;
            }
            pair = list.Find(p => p.Key.Text.Equals(term.Text));
            if (!pair.Equals(default(KeyValuePair<Term, Computables.IComputable>)))
            {
                return pair.Value;
            }
            return null;
        }

        internal void LogInfo(string text)
        {
            Log("[INFO ] " + text);
        }
        internal void LogInfo(string format, params object[] list)
        {
            Log("[INFO ] " + format, list);
        }

        internal void LogError(string text)
        {
            Log("[ERROR] " + text);
        }
        internal void LogError(string format, params object[] list)
        {
            Log("[ERROR] " + format, list);
        }

        /// <summary>
        /// Gets the supported functions.
        /// </summary>
        /// <returns>An array of <see cref="T:SMath.Manager.TermInfo" />.</returns>
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            // Cached in a static field on the first call, so the language of that first session
            // profile fixes the descriptions returned afterwards.
            return _terms ?? (_terms = _functions.Select(f => f.Value.GetTermInfo(f.Key, sessionProfile.CurrentLanguage.Abbr)).ToArray());
        }

        private static TermInfo[] _terms;
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // A pointer size of 8 bytes means a 64-bit process.
            var isX64 = Marshal.SizeOf(typeof(IntPtr)) == 8;
            var version = typeof(Plugin).Assembly.GetName().Version;
            // Build counts days and Revision counts two-second units from a fixed base; for
            // example, Build 10 and Revision 1800 give 10 days plus one hour after the base.
            var buildTime = new DateTime(2000, 01, 01).AddDays(version.Build).AddSeconds(version.Revision * 2);

            var meta = new[] {
                string.Format("{0} {1}-bit {2}", GlobalProfile.Info.Title, isX64 ? "64" : "32", GlobalProfile.Info.Version),
                string.Format("{0}, version {1}, {2:dd-MMM-yyyy HH:mm:ss}", AssemblyTitle, version, buildTime),
                string.Format("OS: {0}", Environment.OSVersion),
                string.Format(".Net: {0}", Environment.Version),
            };

            var prefix = "[Plugin.Initialize()]";
            foreach (var text in meta)
            {
                LogInfo(prefix + " " + text);
            }

            // Scans only this assembly; classes without ComputableAttribute are skipped below.
            var computables = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsClass && typeof(Computables.IComputable).IsAssignableFrom(t)).ToArray();
            foreach (var type in computables)
            {
                var attribute = type.GetCustomAttributes(false).OfType<Computables.ComputableAttribute>().FirstOrDefault();
                if (attribute != null)
                {
                    try
                    {
                        // Pairs are collected first and added together, so a constructor throw
                        // adds none of that type's terms.
                        List<KeyValuePair<Term, Computables.IComputable>> list = new List<KeyValuePair<Term, Computables.IComputable>>();
                        foreach (int argsCount in attribute.Arguments)
                        {
                            // Argument count 0 makes a constant and any other count a function of
                            // that arity; each term gets a separate instance.
                            var term = new Term(attribute.Text, argsCount == 0 ? TermType.CONSTANT : TermType.FUNCTION, argsCount);
                            var computable = (Computables.IComputable)Activator.CreateInstance(type);
                            list.Add(new KeyValuePair<Term, Computables.IComputable>(term, computable));
                        }
                        _functions.AddRange(list);

                        // Descriptions are logged in English whatever the session language.
                        foreach (var termInfo in list.Select(f => f.Value.GetTermInfo(f.Key, "ENG")))
                        {
                            var suffix = termInfo.Type == TermType.CONSTANT
                                ? ""
                                : string.Format("({0})", termInfo.ArgsCount);

                            LogInfo(prefix + " " + termInfo.Text + suffix + " - " + termInfo.Description);
                        }
                    }
                    catch (Exception err)
                    {
                        // A failing type is logged and skipped; loading continues with the next
                        // type.
                        LogError(prefix + " " + err.Message);
                    }
                }
            }

            // The count is of terms, not classes: spice# alone contributes two.
            LogInfo(string.Format("{0} Successfully. {1} function(s) loaded.", prefix, _functions.Count));
        }

        /// <summary>
        /// Evaluates the expression.
        /// </summary>
        /// <param name="value">The <see cref="T:SMath.Manager.Entry" />.</param>
        /// <param name="context">The <see cref="T:SMath.Math.Store" />.</param>
        /// <param name="result">The result <see cref="T:SMath.Manager.Entry" />.</param>
        /// <returns>
        ///   <c>true</c> if the argument is evaluated; otherwise <c>false</c>.
        /// </returns>
        public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
        {
            // Assigned up front so the out parameter is set even when no function matches.
            result = null;

            var computable = Find(value.ToTerm());
            return computable?.TryEvaluateExpression(value, context, ref result) ?? false;
        }



        /// <summary>
        /// Static, so registrations are shared by every Plugin instance and read by Find and
        /// GetTermsHandled.
        /// </summary>
        static List<KeyValuePair<Term, Computables.IComputable>> _functions = new List<KeyValuePair<Term, Computables.IComputable>>();

        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            var computable = Find(value);
            return computable?.NumericEvaluation(value, args, ref result) ?? false;
        }

        public void Dispose()
        {
            
            // Removes the log file on dispose, and any failure to delete is ignored.
            try
            {
                if (File.Exists(LogFile))
                {
                    File.Delete(LogFile);
                }
            }
            catch { }
        }

        internal static string LocalPath
        {
            get
            {
                // CodeBase is a file URI; Uri converts it into a local file-system path.
                return new Uri(typeof(Plugin).Assembly.CodeBase).LocalPath;
            }
        }
        internal static string LogFile
        {
            get
            {
                // Example: folder\A.dll logs to folder\A.log.
                return Path.ChangeExtension(LocalPath, ".log");
            }
        }
        internal static string AssemblyTitle
        {
            get
            {
                // Falls back to the assembly's file name without extension when no title attribute
                // is present.
                return typeof(Plugin).Assembly.GetCustomAttributes(false)
                    .OfType<AssemblyTitleAttribute>().FirstOrDefault()?.Title ?? Path.GetFileNameWithoutExtension(LocalPath);
            }
        }
    }
}
