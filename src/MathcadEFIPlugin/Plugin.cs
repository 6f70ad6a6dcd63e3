/*
 * Connects SMath Studio to user EFI libraries through a helper assembly, mcaduser.dll, which is
 * reached only by reflection. Initialize first unpacks an embedded zip next to the plugin
 * assembly. If the userefi folder then holds any DLLs, it has the helper load them and copies the
 * helper's static TermInfoFuncN list into TermsHandled. During evaluation, both evaluation methods
 * read that list again: ExpressionEvaluation only claims matching function terms, and
 * NumericEvaluation forwards the call to the helper with the function's list index. Dispose asks
 * the helper to free the libraries and then removes the error log that Initialize writes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using System.IO;

using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using MathcadEFIPlugin.Properties;

namespace MathcadEFIPlugin
{
    public class Plugin : IPluginLowLevelEvaluation, IPluginHandleEvaluation, IPluginMathNumericEvaluation
    {
        /// <summary>
        /// Stays empty unless Initialize reaches the end of a successful load, and the host reads
        /// it through TermsHandled.
        /// </summary>
        TermInfo[] termInfo;
        public TermInfo[] TermsHandled => termInfo;

        /// <summary>
        /// Lists SMath Studio as the one required host assembly, and is set before any step in
        /// Initialize that can fail.
        /// </summary>
        AssemblyInfo[] dependences;
        public AssemblyInfo[] Dependences => dependences;

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI, so it goes through Uri.LocalPath to become a file path before
                // its directory is taken.
                return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            }
        }

        /// <summary>
        /// Ends with a separator, so the string names the folder itself when it is passed to the
        /// helper.
        /// </summary>
        public static string UserEfiDirectory => Path.Combine(AssemblyDirectory, "userefi\\");

        /// <summary>
        /// Extracts each zip entry held in memory into DestPath, using a SharpZipLib assembly
        /// loaded from a resource and called only through reflection. An entry whose target file
        /// already exists is skipped, so files already on disk are not overwritten.
        /// </summary>
        public static void Unzip(byte[] ByteArray, string DestPath)
        {
            Assembly oAssembly = Assembly.Load(Resources.SharpZipLib);
            Type oZipInputStreamType = oAssembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
            Type oZipEntryType = oAssembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");
            object oZipInputStream = Activator.CreateInstance(oZipInputStreamType, new MemoryStream(ByteArray));
            object oZipEntry;

            // GetNextEntry returns null after the last entry, which ends the loop; otherwise the
            // stream is left at that entry's data, ready for Read.
            while ((oZipEntry = oZipInputStreamType.InvokeMember("GetNextEntry", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, oZipInputStream, null)) != null)
            {
                bool IsFile = (bool)oZipEntryType.GetProperty("IsFile").GetValue(oZipEntry, null);
                bool IsDirectory = (bool)oZipEntryType.GetProperty("IsDirectory").GetValue(oZipEntry, null);
                string EntryFileName = (string)oZipEntryType.GetProperty("Name").GetValue(oZipEntry, null);

                if (!String.IsNullOrEmpty(EntryFileName))
                {
                    EntryFileName = Path.Combine(DestPath, EntryFileName);
                    try
                    {
                        if (IsDirectory)
                        {
                            if (!Directory.Exists(EntryFileName))
                                Directory.CreateDirectory(EntryFileName);
                        }
                        else
                        {
                            if (IsFile && !File.Exists(EntryFileName))
                            {
                                // Starts nonzero so that the loop body runs at least once. Each
                                // pass writes exactly the bytes just read, and the last pass
                                // writes zero bytes when Read returns 0 at the end of the entry.
                                int BytesRead = 2048;
                                byte[] Data = new byte[2048];
                                using (FileStream oFileStream = File.Create(EntryFileName))
                                {
                                    while (BytesRead > 0)
                                    {
                                        BytesRead = (int)oZipInputStreamType.InvokeMember("Read", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, oZipInputStream, new object[] { Data, 0, Data.Length });
                                        oFileStream.Write(Data, 0, BytesRead);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A part-written file would never be replaced.
                        if (!IsDirectory)
                            File.Delete(EntryFileName);
                        // Rethrowing stops extraction of the remaining entries; Initialize catches
                        // the exception and logs its message.
                        throw;
                    }
                }
            }

            oZipInputStreamType.InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, oZipInputStream, null);
        }

        public void Initialize()
        {
            dependences = new AssemblyInfo[] { new AssemblyInfo("SMath Studio", new Version(0, 95), new Guid("a37cba83-b69C-4c71-9992-55ff666763bd")) };

            try
            {
                // Set before any step that can throw, so a failure leaves the host with an empty
                // array rather than null.
                termInfo = new TermInfo[] { };

                Unzip(Resources.userefi, AssemblyDirectory);

                // A folder created just now cannot hold any libraries yet, so loading stops here
                // with no terms.
                if (!Directory.Exists(UserEfiDirectory))
                {
                    Directory.CreateDirectory(UserEfiDirectory);
                    return;
                }

                if (0 == Directory.GetFiles(UserEfiDirectory, "*.dll").Length)
                    return;

                Assembly assembly = Assembly.LoadFile(Path.Combine(AssemblyDirectory, @"mcaduser.dll"));
                Type type = assembly.GetType("MathcadEFI.СEFIManager");

                // After the helper loads the folder's libraries, its static TermInfoFuncN list is
                // read back and copied into an array for TermsHandled.
                type.InvokeMember("LoadLibraries", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, new object[] { UserEfiDirectory });

                List<TermInfo> tinfo = (List<TermInfo>)type.GetField("TermInfoFuncN", BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField).GetValue(null);

                termInfo = tinfo.ToArray();
            }
            catch (Exception e)
            {
                // Any failure, such as a missing helper type or a rethrown extraction error, is
                // appended to efi.txt in the userefi folder as one line with the local date, time
                // and message. The plugin still loads, but with no terms.
                File.AppendAllText(Path.Combine(UserEfiDirectory, @"efi.txt"), string.Format(@"{0} {1} [Error] {2}{3}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), e.Message, Environment.NewLine), System.Text.Encoding.UTF8);
            }
        }

        public void Dispose()
        {
            // Errors are swallowed so that shutdown goes on even when the helper cannot be loaded
            // or called.
            try
            {
                Assembly assembly = Assembly.LoadFile(Path.Combine(AssemblyDirectory, @"mcaduser.dll"));
                Type type = assembly.GetType("MathcadEFI.СEFIManager");

                type.InvokeMember("FreeLibraries", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, null);
                // The error log is removed only after FreeLibraries returns, because any exception
                // jumps straight to the empty catch.
                string path = Path.Combine(UserEfiDirectory, @"efi.txt");
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }
     
        /// <summary>
        /// Returns true when root is a function whose name and argument count match an entry in the
        /// helper's list, and never writes result.
        /// </summary>
        public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            if (root.Type != TermType.Function)
                return false;

            Assembly assembly = Assembly.LoadFile(Path.Combine(AssemblyDirectory, @"mcaduser.dll"));
            Type type = assembly.GetType("MathcadEFI.СEFIManager");

            List<TermInfo> tinfo = (List<TermInfo>)type.GetField("TermInfoFuncN", BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField).GetValue(null);

            foreach (TermInfo ti in tinfo)
            {
                // A Term with the entry's name, function type and child count is built so that
                // Term.Equals can compare it with root.
                Term t = new Term(ti.Text, TermType.Function, ti.ChildCount);
                if (t.Equals(root))
                    return true;
            }

            return false;
        }

        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            if (value.Type != TermType.Function)
                return false;

            Assembly assembly = Assembly.LoadFile(Path.Combine(AssemblyDirectory, @"mcaduser.dll"));
            Type type = assembly.GetType("MathcadEFI.СEFIManager");

            List<TermInfo> tinfo = (List<TermInfo>)type.GetField("TermInfoFuncN", BindingFlags.Public | BindingFlags.Static | BindingFlags.GetField).GetValue(null);

            // Uses an indexed loop because the matching position i is what the helper receives to
            // pick the function.
            for (int i = 0; i < tinfo.Count; i++)
            {
                Term t = new Term(tinfo[i].Text, TermType.Function, tinfo[i].ChildCount);
                if (t.Equals(value))
                {
                    // result sits in slot 3 because InvokeMember copies ref and out values back
                    // into the parameters array, so the updated number is read from there after
                    // the call.
                    object[] parameters = new object[] { i, value, args, result };
                    bool eval = false;
                    try
                    {
                        eval = (bool)type.InvokeMember("NumericEvaluation", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, parameters);
                        result = (TNumber)parameters[3];
                    }
                    catch { }
                    // If the helper or the cast throws, eval keeps whatever value it had at that
                    // point and result keeps its incoming value.
                    return eval;
                }
            }
            // No registered function matched, so the host is told that this plugin did not
            // evaluate the term.
            return false;
        }
    }
}
