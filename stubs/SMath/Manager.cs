// Stand-in for the SMath host (SMath.Manager): only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    public enum TermType
    {
        CONSTANT,
        FUNCTION
    }

    public enum ArgumentSections
    {
        SCALAR,
        STRING
    }

    public enum FunctionSections
    {
        NONE
    }

    /// <summary>
    /// One token of an expression in reverse Polish order; equal by value.
    /// </summary>
    public class Term
    {
        public Term(string text, TermType type, int argsCount)
        {
            Text = text;
            Type = type;
            ArgsCount = argsCount;
        }

        public string Text { get; }
        public TermType Type { get; }
        public int ArgsCount { get; }

        public override bool Equals(object obj)
        {
            return obj is Term term && term.Text == Text && term.Type == Type && term.ArgsCount == ArgsCount;
        }

        public override int GetHashCode()
        {
            return Text.GetHashCode();
        }
    }

    /// <summary>
    /// An expression tree: a term with the entries of its arguments.
    /// </summary>
    public class Entry
    {
        private readonly Term _term;

        private Entry(Term term, Entry[] items)
        {
            _term = term;
            Items = items;
        }

        public Entry[] Items { get; }
        public string Text => _term.Text;
        public int ArgsCount => _term.ArgsCount;

        public Term ToTerm()
        {
            return _term;
        }

        /// <summary>
        /// Builds the tree from terms in reverse Polish order: a function takes its ArgsCount
        /// preceding entries as items.
        /// </summary>
        public static Entry Create(IEnumerable<Term> terms)
        {
            var stack = new Stack<Entry>();
            foreach (var term in terms)
            {
                var items = new Entry[term.Type == TermType.FUNCTION ? term.ArgsCount : 0];
                for (var i = items.Length - 1; i >= 0; i--)
                {
                    items[i] = stack.Pop();
                }
                stack.Push(new Entry(term, items));
            }
            return stack.Pop();
        }
    }

    public class ArgumentInfo
    {
        public ArgumentInfo(ArgumentSections section, bool flag = false)
        {
        }
    }

    /// <summary>
    /// Format and description of a function that a plug-in handles.
    /// </summary>
    public class TermInfo
    {
        public TermInfo(string text, TermType type, string description, FunctionSections section, bool flag, params ArgumentInfo[] args)
        {
            Text = text;
            Type = type;
            Description = description;
            ArgsCount = args.Length;
        }

        public string Text { get; }
        public TermType Type { get; }
        public string Description { get; }
        public int ArgsCount { get; }
    }

    public static class TermsConverter
    {
        /// <summary>
        /// Returns the text as it is: the stand-in encodes no text.
        /// </summary>
        public static string DecodeText(string text)
        {
            return text;
        }
    }

    public class Language
    {
        public Language(string abbr)
        {
            Abbr = abbr;
        }

        public string Abbr { get; }
    }

    public class SessionProfile
    {
        public SessionProfile(string language)
        {
            CurrentLanguage = new Language(language);
        }

        public Language CurrentLanguage { get; }
    }

    public static class GlobalProfile
    {
        public static (string Title, Version Version) Info => ("SMath stand-in", typeof(GlobalProfile).Assembly.GetName().Version);
    }

    /// <summary>
    /// A plug-in that the host creates, initializes and disposes.
    /// </summary>
    public interface IPluginHandleEvaluation : IDisposable
    {
        void Initialize();
        TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
    }

    public interface IPluginLowLevelEvaluationFast : IPluginHandleEvaluation
    {
        bool TryEvaluateExpression(Entry value, Store context, out Entry result);
    }

    public interface IPluginMathNumericEvaluation : IPluginHandleEvaluation
    {
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }
}
