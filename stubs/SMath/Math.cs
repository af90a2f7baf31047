// Stand-in for the SMath host (SMath.Math, SMath.Math.Numeric): the worksheet's values, as terms.
using System.Globalization;
using System.Linq;
using SMath.Manager;

namespace SMath.Math
{
    /// <summary>
    /// The worksheet's substitutions; the plug-in only passes it on.
    /// </summary>
    public class Store
    {
    }
}

namespace SMath.Math.Numeric
{
    public class TNumber
    {
        private readonly string _text;

        protected TNumber(string text)
        {
            _text = text;
        }

        public static implicit operator TNumber(double value)
        {
            return new TDouble(value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The value as one constant term.
        /// </summary>
        public Term[] ToTerms()
        {
            return new[] { new Term(_text, TermType.CONSTANT, 0) };
        }
    }

    /// <summary>
    /// A number or a quoted string, kept as its text.
    /// </summary>
    public class TDouble : TNumber
    {
        public TDouble(string text) : base(text)
        {
        }
    }

    public class TMatrix
    {
        private readonly TNumber[,] _items;

        public TMatrix(TNumber[,] items)
        {
            _items = items;
        }

        /// <summary>
        /// The elements row by row, then the row and column counts, then a mat function term.
        /// </summary>
        public Term[] ToTerms()
        {
            var terms = _items.Cast<TNumber>().Concat(new TNumber[] { _items.GetLength(0), _items.GetLength(1) })
                .SelectMany(n => n.ToTerms()).ToList();
            terms.Add(new Term("mat", TermType.FUNCTION, _items.Length + 2));
            return terms.ToArray();
        }
    }
}
