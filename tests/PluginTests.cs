/*
 * Drives Plugin the way the host does: Start creates and initializes it, Claims asks
 * ExpressionEvaluation about a name and argument count, and Evaluate gives null whenever
 * NumericEvaluation returns false. The tests check registration order and Dispose withdrawing
 * claims, results for scalars, arrays and strings, an error turned into null, and failures written
 * to a log that Dispose deletes.
 */
using System.IO;
using System.Linq;
using MathcadEFIPlugin;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

// The plug-in as the host drives it, with the library of efitest.c in userefi.
public class PluginTests
{
    static Plugin Start()
    {
        Plugin plugin = new Plugin();
        plugin.Initialize();
        return plugin;
    }

    static bool Claims(Plugin plugin, string name, int count)
    {
        Store context = new Store();
        Term[] result = null;
        return plugin.ExpressionEvaluation(new Term(name, TermType.Function, count), new Term[count][], ref context, ref result);
    }

    static TNumber Evaluate(Plugin plugin, string name, params TNumber[] args)
    {
        TNumber result = null;
        return plugin.NumericEvaluation(new Term(name, TermType.Function, args.Length), args, ref result) ? result : null;
    }

    [Fact]
    public void InitializeUnpacksMcaduserAndRegisters_DisposeFrees()
    {
        Plugin plugin = Start();
        // Names with their argument counts, in registration order.
        Assert.Equal(new[] { "recip1", "transp1", "concat2" }, plugin.TermsHandled.Select(t => t.Text + t.ChildCount));
        Assert.True(Claims(plugin, "recip", 1));
        Assert.False(Claims(plugin, "recip", 2));
        plugin.Dispose();
        // Dispose withdraws the claim that held just before.
        Assert.False(Claims(plugin, "recip", 1));
    }

    [Fact]
    public void NumericEvaluationOfScalarsArraysStringsAndErrors()
    {
        using (Plugin plugin = Start())
        {
            TNumber z = Evaluate(plugin, "recip", new TNumber(1, 1));
            // 1/(1+i) = (1−i)/2, which is 0.5−0.5i.
            Assert.Equal((0.5, -0.5), (z.Real, z.Imag));
            TNumber[,] m = Evaluate(plugin, "transp", new TNumber(new[,] {
                { new TNumber(1, 0), new TNumber(2, 3), new TNumber(4, 0) },
                { new TNumber(5, 0), new TNumber(6, 0), new TNumber(7, 0) } })).Matrix;
            // Cast enumerates rows first, so the 3×2 result reads (1,5), (2+3i,6), (4,7). This
            // shows both the transposition and the surviving imaginary part.
            Assert.Equal(new double[] { 1, 0, 5, 0, 2, 3, 6, 0, 4, 0, 7, 0 }, m.Cast<TNumber>().SelectMany(n => new[] { n.Real, n.Imag }));
            Assert.Equal("abcd", Evaluate(plugin, "concat", new TNumber("ab"), new TNumber("cd")).Text);
            // The reciprocal of zero makes NumericEvaluation return false, so Evaluate gives null.
            Assert.Null(Evaluate(plugin, "recip", new TNumber(0, 0)));
        }
    }

    [Fact]
    public void UnpackingAndLoadingErrorsAreLogged_DisposeDeletesTheLog()
    {
        string junk = Path.Combine(Plugin.AssemblyDirectory, "userefi", "junk.dll");
        string log = Path.Combine(Plugin.AssemblyDirectory, "userefi", "efi.txt");
        string pdb = Path.Combine(Plugin.AssemblyDirectory, "mcaduser.pdb");
        File.Delete(pdb);
        // A directory standing where mcaduser.pdb would be written makes unpacking fail, so its
        // path must appear in the log.
        Directory.CreateDirectory(pdb);
        using (Start())
            Assert.Contains(pdb, File.ReadAllText(log));
        Directory.Delete(pdb);
        // A .dll that is not a library makes loading fail, which must log "[Error]".
        File.WriteAllText(junk, "no library");
        Plugin plugin = Start();
        File.Delete(junk);
        Assert.Contains("[Error]", File.ReadAllText(log));
        plugin.Dispose();
        Assert.False(File.Exists(log));
    }
}
