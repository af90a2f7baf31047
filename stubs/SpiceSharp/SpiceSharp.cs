// Replacement for SpiceSharp: modified nodal analysis of R, C, L, V and I elements over complex
// numbers, with DC sweep, AC and fixed-step backward-Euler transient simulations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SpiceSharp
{
    // One element between the unknowns V(a) and V(b); Value is its R, C or L, or a source's DC value.
    internal class Component
    {
        public string Name, A, B;
        public double Value, Ac;

        public char Kind => Name[0];

        // The unknown of the branch current of a V or L element; others have none, as ground.
        public string Branch => Kind == 'v' || Kind == 'l' ? "i(" + Name + ")" : "v(0)";

        // PULSE(v1 v2 td tr tf pw per), or null.
        public double[] Pulse;

        // The source's value at a time of the transient.
        public double At(double time)
        {
            var p = Pulse;
            if (p == null)
            {
                return Value;
            }
            if (time < p[2])
            {
                return p[0];
            }
            var t = (time - p[2]) % p[6];
            return t < p[3] ? p[0] + (p[1] - p[0]) * t / p[3]
                : t < p[3] + p[5] ? p[1]
                : t < p[3] + p[5] + p[4] ? p[1] + (p[0] - p[1]) * (t - p[3] - p[5]) / p[4]
                : p[0];
        }
    }

    public class Circuit
    {
        private readonly List<Component> _components = new List<Component>();

        // Index of each unknown by its export name: "v(node)", or "i(name)" for the branch current
        // of a V or L element.
        internal Dictionary<string, int> Unknowns { get; } = new Dictionary<string, int>();

        // The last solved point, and whether it is an AC point.
        internal Complex[] Solution { get; private set; }
        internal bool Ac { get; set; }

        internal void Add(Component component)
        {
            _components.Add(component);
            Index(component.A);
            Index(component.B);
            Index(component.Branch);
        }

        // Node 0 is ground, which has no unknown.
        private int Index(string name)
        {
            return name == "v(0)" ? -1 : Unknowns.TryGetValue(name, out var index) ? index : Unknowns[name] = Unknowns.Count;
        }

        // Solves one point. Source gives each source's value, omega is the AC angular frequency
        // and step the backward-Euler step from the previous Solution; both are 0 for DC.
        internal void Solve(Func<Component, double> source, double omega, double step)
        {
            // The right-hand side is the last column.
            var n = Unknowns.Count;
            var m = Enumerable.Range(0, n).Select(i => new Complex[n + 1]).ToArray();
            void Stamp(int row, int column, Complex value)
            {
                if (row >= 0 && column >= 0)
                {
                    m[row][column] += value;
                }
            }
            Complex Previous(int i) => i < 0 ? Complex.Zero : Solution[i];

            foreach (var c in _components)
            {
                int a = Index(c.A), b = Index(c.B), k = Index(c.Branch);
                // y is the admittance between a and b, e the current injected into a, or for a
                // branch the voltage in V(a) - V(b) - z·I = e.
                Complex y = 0, z = 0, e = 0;
                switch (c.Kind)
                {
                    case 'r':
                        y = 1 / c.Value;
                        break;
                    case 'c':
                        y = new Complex(step > 0 ? c.Value / step : 0, omega * c.Value);
                        e = step > 0 ? y * (Previous(a) - Previous(b)) : 0;
                        break;
                    case 'l':
                        z = new Complex(step > 0 ? c.Value / step : 0, omega * c.Value);
                        e = step > 0 ? -z * Previous(k) : 0;
                        break;
                    case 'v':
                        e = source(c);
                        break;
                    default:
                        // A current source drives its current from n+ through itself to n-.
                        e = -source(c);
                        break;
                }
                // Node a enters with +1, node b with -1.
                foreach (var (node, sign) in new[] { (a, 1.0), (b, -1.0) })
                {
                    Stamp(node, a, sign * y);
                    Stamp(node, b, -sign * y);
                    Stamp(node, k, sign);
                    Stamp(k, node, sign);
                    Stamp(node, n, k < 0 ? sign * e : 0);
                }
                Stamp(k, k, -z);
                Stamp(k, n, e);
            }

            // Gauss-Jordan elimination with partial pivoting.
            for (var column = 0; column < n; column++)
            {
                var pivot = Enumerable.Range(column, n - column).OrderByDescending(r => m[r][column].Magnitude).First();
                if (m[pivot][column] == Complex.Zero)
                {
                    throw new InvalidOperationException("The circuit's matrix is singular.");
                }
                (m[column], m[pivot]) = (m[pivot], m[column]);
                for (var r = 0; r < n; r++)
                {
                    var factor = r == column ? 0 : m[r][column] / m[column][column];
                    for (var j = column; j <= n; j++)
                    {
                        m[r][j] -= factor * m[column][j];
                    }
                }
            }
            Solution = Enumerable.Range(0, n).Select(i => m[i][n] / m[i][i]).ToArray();
        }
    }
}

namespace SpiceSharp.Simulations
{
    public abstract class Simulation
    {
        public event EventHandler EventExportData;

        protected Circuit Circuit { get; private set; }

        /// <summary>
        /// One item per solved point; lazy, so nothing is simulated until it is enumerated.
        /// </summary>
        public IEnumerable<int> Run(Circuit circuit)
        {
            Circuit = circuit;
            circuit.Ac = this is AC;
            return Points();
        }

        protected abstract IEnumerable<int> Points();

        /// <summary>
        /// Raises EventExportData for each point as it passes.
        /// </summary>
        public IEnumerable<int> InvokeEvents(IEnumerable<int> events)
        {
            foreach (var point in events)
            {
                EventExportData?.Invoke(this, EventArgs.Empty);
                yield return point;
            }
        }
    }

    /// <summary>
    /// .DC source start stop step [source2 start2 stop2 step2]; the first source varies fastest.
    /// </summary>
    public class DC : Simulation
    {
        private readonly string[] _sources;
        private readonly double[] _sweeps, _current;

        public DC(string[] sources, double[] sweeps)
        {
            _sources = sources;
            _sweeps = sweeps;
            _current = new double[sources.Length];
        }

        /// <summary>
        /// The current sweep values, the fastest last.
        /// </summary>
        public double[] GetCurrentSweepValue()
        {
            return _current.Reverse().ToArray();
        }

        protected override IEnumerable<int> Points()
        {
            return Sweep(_sources.Length - 1);
        }

        private IEnumerable<int> Sweep(int level)
        {
            if (level < 0)
            {
                Circuit.Solve(c =>
                {
                    var i = Array.IndexOf(_sources, c.Name);
                    return i < 0 ? c.Value : _current[i];
                }, 0, 0);
                yield return 0;
                yield break;
            }
            double start = _sweeps[3 * level], stop = _sweeps[3 * level + 1], step = _sweeps[3 * level + 2];
            for (var i = 0; i <= (stop - start) / step + 1e-9; i++)
            {
                _current[level] = start + i * step;
                foreach (var point in Sweep(level - 1))
                {
                    yield return point;
                }
            }
        }
    }

    /// <summary>
    /// .AC DEC|OCT|LIN points fstart fstop.
    /// </summary>
    public class AC : Simulation
    {
        private readonly double _base, _points, _start, _stop;

        public AC(string type, double points, double start, double stop)
        {
            // LIN has no base.
            _base = type == "dec" ? 10 : type == "oct" ? 2 : 0;
            _points = points;
            _start = start;
            _stop = stop;
        }

        public double Frequency { get; private set; }

        protected override IEnumerable<int> Points()
        {
            var count = _base == 0 ? _points : Math.Floor(_points * Math.Log(_stop / _start, _base) + 1e-9) + 1;
            for (var i = 0; i < count; i++)
            {
                Frequency = _base == 0 ? _start + i * (_stop - _start) / Math.Max(count - 1, 1) : _start * Math.Pow(_base, i / _points);
                Circuit.Solve(c => c.Ac, 2 * Math.PI * Frequency, 0);
                yield return i;
            }
        }
    }

    /// <summary>
    /// .TRAN tstep tstop: from the operating point at t = 0, fixed steps of tstep up to tstop.
    /// </summary>
    public class Transient : Simulation
    {
        private readonly double _step, _stop;

        public Transient(double step, double stop)
        {
            _step = step;
            _stop = stop;
        }

        public double Time { get; private set; }

        protected override IEnumerable<int> Points()
        {
            for (var i = 0; i * _step <= _stop * (1 + 1e-9); i++)
            {
                Time = i * _step;
                Circuit.Solve(c => c.At(Time), 0, i == 0 ? 0 : _step);
                yield return i;
            }
        }
    }
}
