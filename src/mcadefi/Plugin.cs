/*
 * Exposes functions from libraries loaded by СEFIManager to SMath as handled terms and routes
 * their numeric evaluation back to that manager. Initialize loads the libraries and copies every
 * entry of TermInfoFuncN except the last into termInfo, and Dispose frees the libraries. The
 * evaluation methods match incoming function terms against that same table.
 */
using System;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Resources;
using SMath.Math;
using SMath.Math.Symbolic;


namespace mcadefi
{
    public class Plugin : IPluginLowLevelEvaluation, IPluginMathNumericEvaluation
    {
        TermInfo[] termInfo;
        TermInfo[] IPluginHandleEvaluation.TermsHandled { get { return termInfo; } }

        AssemblyInfo[] dependences;
        AssemblyInfo[] IPlugin.Dependences { get { return dependences; } }

        void IPlugin.Initialize()
        {
           dependences = new AssemblyInfo[] {new AssemblyInfo("SMath Studio", new System.Version(0,95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))};            
            MathcadEFI.СEFIManager.LoadLibraries();

            // The last table entry is left out, so a table of 5 entries yields 4 handled terms.
            int n = MathcadEFI.СEFIManager.TermInfoFuncN.GetLength(0) - 1;
            termInfo = new TermInfo[n];

            for (int j = 0; j < n; ++j)
            {
                termInfo[j] = MathcadEFI.СEFIManager.TermInfoFuncN[j];
            }

        }

        void IDisposable.Dispose()
        {
            MathcadEFI.СEFIManager.FreeLibraries();
        }


        bool IPluginLowLevelEvaluation.ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {            
            // Only function terms can match, so any other term type is declined at once.
            if (root.Type != TermType.FUNCN)
                return false;

            int n = MathcadEFI.СEFIManager.TermInfoFuncN.GetLength(0) - 1;
            for (int j = 0; j < n; ++j)              
            {
                // Only the name is compared here, so any argument count is accepted.
                if (root.Text == MathcadEFI.СEFIManager.TermInfoFuncN[j].Text)
                    return true;
            }
                        
            return false;
        }

        bool IPluginMathNumericEvaluation.NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {                        
            if (value.Type != TermType.FUNCN)
                return false;

            int n = MathcadEFI.СEFIManager.TermInfoFuncN.GetLength(0) - 1;
            for (int j = 0; j < n; ++j)
            {
                // Both the name and the argument count must match, and the first matching entry
                // wins.
                if ((value.Text == MathcadEFI.СEFIManager.TermInfoFuncN[j].Text) && (value.ChildCount == MathcadEFI.СEFIManager.TermInfoFuncN[j].ChildCount))
                {
                    // The table index j tells the manager which function to run.
                    return MathcadEFI.СEFIManager.NumericEvaluation(j, value, args, ref result);
                }
            }

            return false;
        }


    }


}
