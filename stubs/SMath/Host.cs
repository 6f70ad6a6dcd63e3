// Stand-in for the SMath Studio host: what the plug-in and mcaduser call, and the start.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    public interface IPlugin : IDisposable
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
    }

    public interface IPluginHandleEvaluation : IPlugin { TermInfo[] TermsHandled { get; } }

    public interface IPluginLowLevelEvaluation : IPluginHandleEvaluation
    {
        bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
    }

    public interface IPluginMathNumericEvaluation : IPluginHandleEvaluation
    {
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }

    public class AssemblyInfo { public AssemblyInfo(string name, Version version, Guid guid) { } }

    public enum TermType { Function }

    public class Term
    {
        public string Text { get; }
        public TermType Type { get; }
        public int ChildCount { get; }

        public Term(string text, TermType type, int childCount)
        {
            Text = text;
            Type = type;
            ChildCount = childCount;
        }

        public override bool Equals(object obj) => obj is Term t && t.Text == Text && t.Type == Type && t.ChildCount == ChildCount;

        public override int GetHashCode() => (Text, Type, ChildCount).GetHashCode();
    }

    public class TermInfo : Term { public TermInfo(string text, TermType type, int childCount) : base(text, type, childCount) { } }

    static class Program
    {
        // SMath plug-in.dll [function argument…]
        static void Main(string[] args)
        {
            Type type = Assembly.LoadFrom(args[0]).GetTypes().First(typeof(IPlugin).IsAssignableFrom);
            var plugin = (IPluginMathNumericEvaluation)Activator.CreateInstance(type);
            plugin.Initialize();
            foreach (TermInfo info in plugin.TermsHandled)
                Console.WriteLine($"{info.Text}({info.ChildCount})");
            if (args.Length > 1)
            {
                TNumber[] values = args.Skip(2).Select(Parse).ToArray();
                Term root = new Term(args[1], TermType.Function, values.Length);
                Store context = new Store();
                Term[] terms = null;
                TNumber result = null;
                Console.Write($"{args[1]}({string.Join<TNumber>(", ", values)})");
                if (!((IPluginLowLevelEvaluation)plugin).ExpressionEvaluation(root, new Term[values.Length][], ref context, ref terms))
                    Console.WriteLine(" is not defined");
                else if (!plugin.NumericEvaluation(root, values, ref result))
                    Console.WriteLine(" was not evaluated");
                else
                    Console.WriteLine($" = {result}");
            }
            plugin.Dispose();
        }

        // A number, a matrix (1,2;3,4: rows by ';', columns by ','), or else a string
        static TNumber Parse(string text)
        {
            string[][] cells = text.Split(';').Select(row => row.Split(',')).ToArray();
            TNumber[,] matrix = new TNumber[cells.Length, cells[0].Length];
            for (int i = 0; i < cells.Length; i++)
                for (int j = 0; j < cells[0].Length; j++)
                    if (double.TryParse(cells[i][j], NumberStyles.Float, CultureInfo.InvariantCulture, out double x))
                        matrix[i, j] = new TNumber(x, 0);
                    else
                        return new TNumber(text);
            return matrix.Length == 1 ? matrix[0, 0] : new TNumber(matrix);
        }
    }
}

namespace SMath.Math { public class Store { } }

namespace SMath.Math.Numeric
{
    public class TNumber
    {
        public double Real, Imag;
        public TNumber[,] Matrix;
        public string Text;

        public TNumber(double real, double imag) { Real = real; Imag = imag; }
        public TNumber(TNumber[,] matrix) { Matrix = matrix; }
        public TNumber(string text) { Text = text; }

        public override string ToString()
        {
            if (Text != null)
                return $"\"{Text}\"";
            if (Matrix != null)
                return "[" + string.Join("; ", Enumerable.Range(0, Matrix.GetLength(0)).Select(i =>
                    string.Join<TNumber>(", ", Enumerable.Range(0, Matrix.GetLength(1)).Select(j => Matrix[i, j])))) + "]";
            return string.Format(CultureInfo.InvariantCulture, Imag == 0 ? "{0}" : Imag < 0 ? "{0}{1}i" : "{0}+{1}i", Real, Imag);
        }
    }
}
