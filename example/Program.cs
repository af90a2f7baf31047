// Does the host's part: loads the plug-in, lists its terms, evaluates one spice# call and prints it.
// Usage: example [--lang XXX] help | example [--lang XXX] netlist-file output
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SpiceSharp.SMath;

var list = args.ToList();
var lang = "ENG";
var at = list.IndexOf("--lang");
if (at >= 0)
{
    lang = list[at + 1];
    list.RemoveRange(at, 2);
}

// Each argument is a string constant: the netlist file's text, the output name, or one command.
var terms = (list.Count == 2 ? new[] { File.ReadAllText(list[0]), list[1] } : list.ToArray())
    .Select(a => new Term("\"" + a + "\"", TermType.CONSTANT, 0)).ToList();
terms.Add(new Term("spice#", TermType.FUNCTION, list.Count));

using (var plugin = new Plugin())
{
    plugin.Initialize();
    foreach (var info in plugin.GetTermsHandled(new SessionProfile(lang)))
    {
        Console.WriteLine("{0}({1}) - {2}", info.Text, info.ArgsCount, info.Description);
    }
    try
    {
        if (!plugin.TryEvaluateExpression(Entry.Create(terms), new Store(), out var result))
        {
            Console.WriteLine("not evaluated");
        }
        else if (result.Text == "mat")
        {
            // The elements row by row, then the row and column counts.
            var items = result.Items;
            var columns = int.Parse(items[items.Length - 1].Text);
            for (var row = 0; row < items.Length - 2; row += columns)
            {
                Console.WriteLine(string.Join("\t", items.Skip(row).Take(columns)
                    .Select(e => double.Parse(e.Text, CultureInfo.InvariantCulture).ToString("G6"))));
            }
        }
        else
        {
            Console.WriteLine(result.Text.Trim('"'));
        }
    }
    catch (Exception error)
    {
        Console.WriteLine("Error: " + error.Message);
    }
}
