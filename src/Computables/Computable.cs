/*
 * Declares the contract a function class implements and the attribute giving its name and the
 * argument counts it is registered under, read by reflection when the plugin loads.
 */
using System;

namespace Computables
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComputableAttribute : Attribute
    {
        public string Text { get; } = "";

        public int[] Arguments { get; } = new int[0];

        public ComputableAttribute(string text, params int[] arguments)
        {
            Text = text;
            // A count of zero registers a constant instead of a function.
            Arguments = arguments;
        }
    }

    public interface IComputable
    {
        SMath.Manager.TermInfo GetTermInfo(SMath.Manager.Term term, string lang);
        bool TryEvaluateExpression(SMath.Manager.Entry value, SMath.Math.Store context, ref SMath.Manager.Entry result);
        bool NumericEvaluation(SMath.Manager.Term value, SMath.Math.Numeric.TNumber[] args, ref SMath.Math.Numeric.TNumber result);
    }
}
