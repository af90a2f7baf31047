// Replacement for SpiceSharpParser: reads the netlist subset that the README lists into a
// circuit, its simulations and its exports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SpiceSharp;
using SpiceSharp.Simulations;
using SpiceSharpParser.Common;
using SpiceSharpParser.ModelReaders.Netlist.Spice;

namespace SpiceSharpParser.Common
{
    /// <summary>
    /// The statements of a netlist, without title, comments, blank lines and what follows .END.
    /// </summary>
    public class SpiceNetlist
    {
        public List<string> Statements { get; } = new List<string>();
    }
}

namespace SpiceSharpParser.ModelReaders.Netlist.Spice
{
    public class SpiceSharpModel
    {
        public Circuit Circuit { get; } = new Circuit();
        public List<Simulation> Simulations { get; } = new List<Simulation>();
        public List<Export> Exports { get; } = new List<Export>();
    }

    /// <summary>
    /// V(node) or I(Vname) at the circuit's last solved point.
    /// </summary>
    public class Export
    {
        private readonly Circuit _circuit;

        public Export(string name, Circuit circuit)
        {
            Name = name;
            _circuit = circuit;
        }

        public string Name { get; }

        /// <summary>
        /// The value; for .AC its magnitude.
        /// </summary>
        public double Extract()
        {
            var value = _circuit.Solution[_circuit.Unknowns[Name.ToLower()]];
            return _circuit.Ac ? value.Magnitude : value.Real;
        }
    }
}

namespace SpiceSharpParser
{
    public class SpiceNetlistParseResult
    {
        public SpiceNetlist FinalModel { get; } = new SpiceNetlist();
    }

    public class SpiceNetlistParser
    {
        public SpiceNetlistParseResult ParseNetlist(string text)
        {
            var result = new SpiceNetlistParseResult();
            // The first line is the title.
            result.FinalModel.Statements.AddRange(text.Split('\n').Skip(1).Select(l => l.Trim())
                .TakeWhile(l => l.ToLower() != ".end").Where(l => l != "" && !l.StartsWith("*")));
            return result;
        }
    }

    public class SpiceSharpReader
    {
        private static readonly Dictionary<string, int> Scales = new Dictionary<string, int>
        {
            ["f"] = -15, ["p"] = -12, ["n"] = -9, ["u"] = -6, ["m"] = -3, ["k"] = 3, ["meg"] = 6, ["g"] = 9, ["t"] = 12
        };

        // A number with an optional scale suffix; letters after it, such as units, are ignored.
        internal static double Number(string text)
        {
            var match = Regex.Match(text.ToLower(), @"^([-+]?(\d+\.?\d*|\.\d+)(e[-+]?\d+)?)(meg|[fpnumkgt])?");
            var scale = match.Groups[4].Value;
            return double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * (scale == "" ? 1 : Math.Pow(10, Scales[scale]));
        }

        public SpiceSharpModel Read(SpiceNetlist netlist)
        {
            var model = new SpiceSharpModel();
            foreach (var statement in netlist.Statements)
            {
                var t = statement.Split(new[] { ' ', '\t', '(', ')', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (t[0][0] != '.')
                {
                    model.Circuit.Add(Component(t));
                    continue;
                }
                var numbers = t.Skip(1).Where(s => !char.IsLetter(s[0])).Select(Number).ToArray();
                switch (t[0].ToLower())
                {
                    case ".dc":
                        model.Simulations.Add(new DC(t.Where((s, i) => i % 4 == 1).Select(s => s.ToLower()).ToArray(), numbers));
                        break;
                    case ".ac":
                        model.Simulations.Add(new AC(t[1].ToLower(), numbers[0], numbers[1], numbers[2]));
                        break;
                    case ".tran":
                        model.Simulations.Add(new Transient(numbers[0], numbers[1]));
                        break;
                    case ".save":
                        // Names are kept as written.
                        model.Exports.AddRange(Regex.Matches(statement, @"[vi]\([^)]*\)", RegexOptions.IgnoreCase)
                            .Cast<Match>().Select(m => new Export(m.Value, model.Circuit)));
                        break;
                    default:
                        // Any other dot statement throws in this stub, including .OP, .PARAM,
                        // .MODEL and .SUBCKT, all of which SpiceSharpParser reads.
                        throw new NotSupportedException("Not supported: " + statement);
                }
            }
            return model;
        }

        private static Component Component(string[] t)
        {
            var component = new Component { Name = t[0].ToLower(), A = "v(" + t[1].ToLower() + ")", B = "v(" + t[2].ToLower() + ")" };
            if ("rclvi".IndexOf(component.Kind) < 0)
            {
                throw new NotSupportedException("Not supported: " + string.Join(" ", t));
            }
            for (var i = 3; i < t.Length; i++)
            {
                switch (t[i].ToLower())
                {
                    case "dc":
                        component.Value = Number(t[++i]);
                        break;
                    case "ac":
                        component.Ac = Number(t[++i]);
                        break;
                    case "pulse":
                        var values = t.Skip(i + 1).TakeWhile(s => !char.IsLetter(s[0])).Take(7).Select(Number).ToArray();
                        // Missing delays and times are 0; a missing width or period never ends.
                        component.Pulse = values.Concat(new[] { 0, 0, 0, 0, 0, double.PositiveInfinity, double.PositiveInfinity }.Skip(values.Length)).ToArray();
                        i += values.Length;
                        break;
                    default:
                        // A source's DC value, or the value of R, C or L.
                        component.Value = Number(t[i]);
                        break;
                }
            }
            return component;
        }
    }
}
