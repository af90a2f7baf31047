/*
 * Implements the spice# function: given a SPICE netlist string and an export name, it parses the
 * netlist, runs its one simulation and returns an n×2 matrix of the sweep variable against the
 * exported value. TryEvaluateExpression dispatches by argument count. Two arguments go to
 * Calculate, while a single constant "?" or "help" returns usage text. GetTermInfo supplies the
 * matching description and argument kinds for each registered form.
 */
using SMath.Math.Numeric;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace SpiceSharp.SMath.Functions
{
    using Computables;
    using System;
    using SpiceSharpParser;
    using SpiceSharpParser.Common;
    using SpiceSharpParser.ModelReaders.Netlist.Spice;

    /// <summary>
    /// Registers spice# with one and with two arguments; each count gets its own term and instance.
    /// </summary>
    [Computable("spice#", 1, 2)]
    public class spicesharp : IComputable
    {
        /// <summary>
        /// Reads the netlist and export name, runs the simulation and collects one (x, value) row
        /// per export event.
        /// </summary>
        private bool Calculate(Entry value, Store context, ref Entry result)
        {
            //## spice# { netlist, f(x)}
            var args = value.Items;

            // Both arguments arrive as encoded quoted text, so the quotes are trimmed before
            // decoding into plain strings for the parser and the export lookup.
            var netlistText = TermsConverter.DecodeText(args[0].Text.Trim('\"'));
            var fname = TermsConverter.DecodeText(args[1].Text.Trim('\"'));
            var parser = new SpiceNetlistParser();
            // Only the final model of the parse result is used further.
            var netlist = parser.ParseNetlist(netlistText).FinalModel;
            var reader = new SpiceSharpReader();

            var model = reader.Read(netlist);

            // Single throws unless the netlist defines exactly one simulation, so a netlist with
            // both a transient and an AC analysis fails here.
            var simulation = model.Simulations.Single();
            var exports = model.Exports;

            // Case is ignored, as in SPICE; First throws when no export has the name.
            var export = exports.First(e => string.Equals(e.Name, fname, StringComparison.OrdinalIgnoreCase));

            // Filled by the handler below while the simulation runs, in event order.
            List<(double x, double f)> data = new List<(double x, double f)>();

            // For each export point, x is picked by simulation type: time for transient, frequency
            // for AC, or the last current sweep value for DC. Any other type leaves x at 0.
            simulation.EventExportData += (sender, eventArgs) =>
            {
                double x = 0;

                if (simulation is SpiceSharp.Simulations.Transient transient)
                {
                    x = transient.Time;
                }

                if (simulation is SpiceSharp.Simulations.AC ac)
                {
                    x = ac.Frequency;
                }

                if (simulation is SpiceSharp.Simulations.DC dc)
                {
                    x = dc.GetCurrentSweepValue().Last();
                }

                data.Add((x, export.Extract()));
            };

            // ToArray below enumerates the event sequence, so every export event has been raised
            // and data is complete before it is copied into the matrix.
            var events = simulation.Run(model.Circuit);
            events = simulation.InvokeEvents(events);

            events = events.ToArray();

            // Example: export points (0, 1), (0.001, 2), (0.002, 3) give a 3×2 matrix with x in
            // the first column and the exported value in the second.
            TNumber[,] array = new TNumber[data.Count, 2];
            for (var i = 0; i < data.Count; i++)
            {
                array[i, 0] = data[i].x;
                array[i, 1] = data[i].f;
            }
            result = Entry.Create(new TMatrix(array).ToTerms());


            return true;
        }

        /// <summary>
        /// Gets the <see cref="T:SMath.Manager.TermInfo" /> with format and description of function.
        /// </summary>
        /// <param name="term">The function name.</param>
        /// <param name="lang">The language.</param>
        /// <returns>
        /// The <see cref="T:SMath.Manager.TermInfo" />.
        /// </returns>
        public TermInfo GetTermInfo(Term term, string lang)
        {
            // Any language code missing from the table falls back to English.
            var description = _description.ContainsKey(lang)
                    ? _description[lang]
                    : _description["ENG"];

            var args = new List<ArgumentInfo>();
            // The two-argument form declares a scalar followed by a string; every other count is
            // described as the single-argument (cmd) form.
            if (term.ArgsCount == 2)
            {
                description = "(netlist, f(x)) " + description;
                args.AddRange(new[] {
                    new ArgumentInfo(ArgumentSections.SCALAR),
                    new ArgumentInfo(ArgumentSections.STRING, true) });
                return new TermInfo(term.Text, term.Type, description, FunctionSections.NONE, true, args.ToArray());
            }

            description = "(cmd) " + description;
            args.AddRange(new[] {
                    new ArgumentInfo(ArgumentSections.SCALAR)
                });
            return new TermInfo(term.Text, term.Type, description, FunctionSections.NONE, true, args.ToArray());
        }

        /// <summary>
        /// Keyed by language abbreviation; ENG must stay present because it is the fallback.
        /// </summary>
        Dictionary<string, string> _description = new Dictionary<string, string>
        {
            ["ENG"] = "returns results of simulation",
            ["RUS"] = "возвращает результат симуляции",
            ["UKR"] = "возвращает результат симуляции." ,
            ["BEL"] = "возвращает результат симуляции."
        };

        /// <summary>
        /// Calculate value.
        /// </summary>
        /// <param name="value">Entry.</param>
        /// <param name="context">Context(Substitutions).</param>
        /// <param name="result">Calculated entry.</param>
        /// <returns>
        /// Return true if expression processed, false in another way.
        /// </returns>
        public bool TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {
            // Only one or two arguments are handled.
            if (value.ArgsCount == 2)
            {
                return this.Calculate(value, context, ref result);
            }

            if (value.ArgsCount == 1)
            {
                var term = value.Items[0].ToTerm();
                // Only a constant argument can carry the help command.
                if (term.Type != TermType.CONSTANT) return false;

                // Example: " Help " is decoded, loses its quotes and spaces and is lowercased to
                // "help", so it returns the two usage lines joined by a newline as a quoted
                // string.
                var text = TermsConverter.DecodeText(term.Text).Trim('"').Replace(" ", "").ToLower();
                if (text.Equals("?") || text.Equals("help"))
                {
                    var args = new[] { value.Text + "(cmd)", value.Text + "(netlist,f(x))" };
                    result = Entry.Create(new TDouble("\"" + string.Join(Environment.NewLine, args) + "\"").ToTerms());
                    return true;
                }
            }
            // Any other argument count or command reports the expression as not evaluated.
            return false;
        }

        /// <summary>
        /// Returns value.
        /// </summary>
        /// <param name="value">Term.</param>
        /// <param name="args">Arguments.</param>
        /// <param name="result">Result.</param>
        /// <returns>Result.</returns>
        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            return true;
        }
    }
}
