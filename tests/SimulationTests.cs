/*
 * Runs small netlists through spice#(netlist, output) and compares the returned matrix with values
 * worked out by hand. The cases are a resistive divider under DC sweeps, an RC low-pass under AC
 * and under a pulse step, scale suffixes, nested sweeps, a source current, and netlists with no
 * simulation or two. Simulate turns the returned mat entry into (x, value) rows, relying on the
 * stub's layout: elements row by row, then the row and column counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Math;
using Xunit;

namespace Tests
{
    public class SimulationTests
    {
        /// <summary>
        /// V1 into 1k over 3k gives V(out) = 0.75·Vin and a loop current of Vin/4k.
        /// </summary>
        private const string Divider = "Divider\nV1 in 0 0\nR1 in out 1k\nR2 out 0 3k\n.SAVE V(out) I(V1)\n";
        /// <summary>
        /// 1k with 1u gives RC = 1 ms, so the corner is 1/(2π·1 ms) ≈ 159.15 Hz; each test adds its
        /// own source and analysis.
        /// </summary>
        private const string LowPass = "RC low-pass, RC = 1 ms\nR1 in out 1k\nC1 out 0 1u\n.save v(out)\n";

        /// <summary>
        /// The rows (x, value) of spice#(netlist, output).
        /// </summary>
        private static List<double[]> Simulate(string netlist, string output)
        {
            Assert.True(Host.Plugin.TryEvaluateExpression(Host.Call(netlist, output), new Store(), out var result));
            var values = result.Items.Select(e => double.Parse(e.Text, CultureInfo.InvariantCulture)).ToArray();
            // The row count is the second-to-last value; with two columns, row r sits at 2r and 2r
            // + 1.
            return Enumerable.Range(0, (int)values[values.Length - 2]).Select(r => new[] { values[2 * r], values[2 * r + 1] }).ToList();
        }

        [Fact]
        public void DC_Divider_GivesVinR2OverR1PlusR2AtEachPoint()
        {
            // What follows .END is not read.
            var rows = Simulate(Divider + ".DC V1 0 10 2\n.END\nR3 out 0 1", "V(out)");

            Assert.Equal(new double[] { 0, 2, 4, 6, 8, 10 }, rows.Select(r => r[0]));
            // For example, Vin = 8 gives 8 · 3 / 4 = 6 V.
            Assert.All(rows, r => Assert.Equal(r[0] * 3 / 4, r[1], 1e-12));
        }

        [Fact]
        public void AC_LowPass_IsOneOverRootTwoAtTheCorner()
        {
            // Two decades at 10 points each give 21 points, and point 10 is 15.9154943 ·
            // 10^(10/10), the corner frequency.
            var rows = Simulate(LowPass + "V1 in 0 AC 1\n.ac dec 10 15.9154943 1591.54943", "V(OUT)");

            Assert.Equal(21, rows.Count);
            Assert.Equal(1 / (2 * Math.PI * 1e-3), rows[10][0], 1e-5);
            Assert.Equal(1 / Math.Sqrt(2), rows[10][1], 1e-6);
        }

        [Fact]
        public void Transient_RcStep_FollowsOneMinusExpWithinBackwardEulersError()
        {
            // The pulse rises to 1 V within 1 ns and holds for 1 s, so over 1 ms it acts as a 1 V
            // step; the parser drops the comment and blank lines.
            var rows = Simulate(LowPass + "* a 1 V step\nV1 in 0 PULSE(0 1 0 1n 1n 1 2)\n\n.TRAN 10u 1m", "v(out)");

            // Steps of 10 µs up to 1 ms give points 0 through 100.
            Assert.Equal(101, rows.Count);
            for (var i = 0; i < rows.Count; i++)
            {
                Assert.Equal(i * 1e-5, rows[i][0], 1e-12);
                // Backward Euler's error stays below tstep / RC.
                Assert.Equal(1 - Math.Exp(-rows[i][0] / 1e-3), rows[i][1], 0.01);
            }
        }

        [Theory]
        [InlineData("4.7k", 4.7e3)]
        [InlineData("1MEG", 1e6)]
        [InlineData("10u", 1e-5)]
        public void Numbers_TakeScaleSuffixes(string text, double value)
        {
            // One step of the value from 0 ends at the value; I1 0 out drives that current into
            // out, and 1 ohm makes V(out) equal to it.
            var last = Simulate("Source into 1 ohm\nI1 0 out 0\nR1 out 0 1\n.DC I1 0 " + text + " " + text + "\n.SAVE V(out)", "V(out)").Last();

            // The tolerances scale with the value because the cases span 1e-5 to 1e6.
            Assert.Equal(value, last[0], value * 1e-12);
            Assert.Equal(value, last[1], value * 1e-9);
        }

        [Fact]
        public void DC_NestedSweep_FirstSourceIsFastestAndIsX()
        {
            // Equal resistors make V(out) the mean of the two sources: V1 = 2 and V2 = 10 give 6.
            var rows = Simulate("Two sources\nV1 a 0 0\nV2 b 0 0\nR1 a out 1k\nR2 b out 1k\n.DC V1 0 2 1 V2 0 10 10\n.SAVE V(out)", "V(out)");

            // V1 takes 0, 1 and 2 for each V2 of 0 and 10, and the x column holds V1.
            Assert.Equal(new double[] { 0, 1, 2, 0, 1, 2 }, rows.Select(r => r[0]));
            // Rounding to 9 places removes floating-point residue before the exact comparison.
            Assert.Equal(new double[] { 0, 0.5, 1, 5, 5.5, 6 }, rows.Select(r => Math.Round(r[1], 9)));
        }

        [Fact]
        public void Export_CurrentThroughVoltageSource_FlowsIntoItsPositiveNode()
        {
            var rows = Simulate(Divider + ".DC V1 0 10 2", "I(V1)");

            // Vin/4k leaves V1's positive node through the divider, so I(V1) is its negative: Vin
            // = 4 gives -1 mA.
            Assert.All(rows, r => Assert.Equal(-r[0] / 4e3, r[1], 1e-12));
            // The netlist has no V2, so asking for I(V2) is expected to throw.
            Assert.Throws<InvalidOperationException>(() => Simulate(Divider + ".DC V1 0 10 2", "I(V2)"));
        }

        [Theory]
        [InlineData("")]
        [InlineData(".TRAN 1 1\n.DC V1 0 1 1")]
        public void Netlist_WithoutExactlyOneSimulation_Throws(string simulations)
        {
            // The empty case adds no analysis, and the other case adds two.
            Assert.Throws<InvalidOperationException>(() => Simulate(Divider + simulations, "V(out)"));
        }
    }
}
