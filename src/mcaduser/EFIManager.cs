// MathcadEFI.СEFIManager: loads Mathcad user function libraries (native EFI libraries) and calls
// their functions. The plug-in calls its members by reflection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SMath.Manager;
using SMath.Math.Numeric;

namespace MathcadEFI
{
    /// <summary>
    /// Loads each .dll in a folder with dlopen after first opening libmcaduser.so, then enters it
    /// with reason 1. Functions and message tables reach this class only through the two callbacks
    /// given to libmcaduser.so. Those callbacks fill shared static lists, and NumericEvaluation
    /// looks functions up in them by index. FreeLibraries empties the lists but keeps the manager
    /// open.
    /// </summary>
    public static class СEFIManager
    {
        /// <summary>
        /// Any type code other than COMPLEX_SCALAR or COMPLEX_ARRAY is handled as a string.
        /// RTLD_NOW resolves every symbol at open, and RTLD_GLOBAL makes the manager's symbols
        /// available to libraries opened later.
        /// </summary>
        const int COMPLEX_SCALAR = 1, COMPLEX_ARRAY = 2, RTLD_NOW = 2, RTLD_GLOBAL = 0x100;

        // The registered functions, in the order of registration
        public static List<TermInfo> TermInfoFuncN = new List<TermInfo>();

        /// <summary>
        /// Entry i matches TermInfoFuncN[i], because createFunction appends to both and
        /// FreeLibraries clears both. The Library handle is the key into messages when a call
        /// fails.
        /// </summary>
        static readonly List<(IntPtr Library, UserFunction Call, int ReturnType, IntPtr[] ArgTypes)> functions =
            new List<(IntPtr, UserFunction, int, IntPtr[])>();
        /// <summary>
        /// Holds handles in load order; FreeLibraries enters each with reason 0 and then closes it.
        /// </summary>
        static readonly List<IntPtr> libraries = new List<IntPtr>();
        /// <summary>
        /// Holds one table per library handle; if a library registers a table a second time, the
        /// new one replaces the old.
        /// </summary>
        static readonly Dictionary<IntPtr, string[]> messages = new Dictionary<IntPtr, string[]>();
        /// <summary>
        /// Stays zero until the first LoadLibraries; FreeLibraries never closes it, so later loads
        /// skip reopening it.
        /// </summary>
        static IntPtr manager;
        static Free mathcadFree, mathcadArrayFree;

        // Handed to libmcaduser.so; these fields keep them from the collector.
        static CreateFunction createFunction = (library, name, count, function, returnType, argTypes) =>
        {
            // Argument type codes arrive as count pointer-sized values and are cast to int only
            // when NumericEvaluation uses them.
            functions.Add((library, Marshal.GetDelegateForFunctionPointer<UserFunction>(function), (int)returnType, ReadAll(argTypes, count)));
            TermInfoFuncN.Add(new TermInfo(name, TermType.Function, (int)count));
            // Returns the new 1-based count, so the first function gets 1 and the value is never
            // zero.
            return (IntPtr)functions.Count;
        };
        static CreateTable createTable = (library, count, table) =>
        {
            // Copies the count ANSI strings into managed strings during the call itself.
            messages[library] = ReadAll(table, count).Select(p => Marshal.PtrToStringAnsi(p)).ToArray();
            return 1;
        };

        delegate IntPtr CreateFunction(IntPtr library, string name, uint count, IntPtr function, IntPtr returnType, IntPtr argTypes);
        delegate int CreateTable(IntPtr library, uint count, IntPtr table);
        delegate void SetManager(CreateFunction createFunction, CreateTable createTable);
        delegate int EntryPoint(IntPtr library, int reason, IntPtr reserved);
        delegate void Free(IntPtr address);
        // Every argument is a pointer, so the result and ten arguments serve every count.
        delegate IntPtr UserFunction(IntPtr result, IntPtr a0, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6, IntPtr a7, IntPtr a8, IntPtr a9);

        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")] static extern int dlclose(IntPtr handle);
        [DllImport("libdl.so.2")] static extern IntPtr dlerror();

        /// <summary>
        /// Reads count consecutive pointer-sized values; a count of 0 gives an empty array.
        /// </summary>
        static IntPtr[] ReadAll(IntPtr array, uint count) =>
            Enumerable.Range(0, (int)count).Select(i => Marshal.ReadIntPtr(array, i * IntPtr.Size)).ToArray();

        /// <summary>
        /// Reinterprets the 64 bits as a double without numeric conversion.
        /// </summary>
        static double ReadDouble(IntPtr pointer, int offset) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(pointer, offset));

        static IntPtr Open(string file, int mode)
        {
            IntPtr handle = dlopen(file, mode);
            // dlerror's text becomes the exception message. With RTLD_NOW this also covers imports
            // that fail to resolve, not only missing files.
            if (handle == IntPtr.Zero)
                throw new DllNotFoundException(Marshal.PtrToStringAnsi(dlerror()));
            return handle;
        }

        static T Get<T>(IntPtr library, string name) => Marshal.GetDelegateForFunctionPointer<T>(dlsym(library, name));

        // DLL_PROCESS_ATTACH is 1, DLL_PROCESS_DETACH 0
        static void Enter(IntPtr library, int reason) => Get<EntryPoint>(library, "DllEntryPoint")(library, reason, IntPtr.Zero);

        public static void LoadLibraries(string folder)
        {
            // Runs only on the first call. SetManager must be given the callbacks before any
            // library is entered, and Read needs both free functions.
            if (manager == IntPtr.Zero)
            {
                // libmcaduser.so, beside this assembly, serves the libraries' imports.
                string directory = Path.GetDirectoryName(new Uri(typeof(СEFIManager).Assembly.CodeBase).LocalPath);
                // Must be opened before any library: the libraries are opened with RTLD_NOW and
                // can resolve imports from it only because of RTLD_GLOBAL.
                manager = Open(Path.Combine(directory, "libmcaduser.so"), RTLD_NOW | RTLD_GLOBAL);
                Get<SetManager>(manager, "SetManager")(createFunction, createTable);
                mathcadFree = Get<Free>(manager, "MathcadFree");
                mathcadArrayFree = Get<Free>(manager, "MathcadArrayFree");
            }
            // Backslashes become slashes so a Windows-style path works with dlopen.
            // Directory.GetFiles does not guarantee an order, so function indices follow whatever
            // order it returns.
            foreach (string file in Directory.GetFiles(folder.Replace('\\', '/'), "*.dll"))
            {
                // If Open throws, libraries loaded earlier in the loop stay loaded and registered.
                libraries.Add(Open(file, RTLD_NOW));
                Enter(libraries.Last(), 1);
            }
        }

        public static void FreeLibraries()
        {
            foreach (IntPtr library in libraries)
            {
                Enter(library, 0);
                dlclose(library);
            }
            // Indices held from before become invalid here, because functions and TermInfoFuncN
            // are emptied together.
            libraries.Clear();
            functions.Clear();
            messages.Clear();
            TermInfoFuncN.Clear();
        }

        /// <summary>
        /// index picks the functions entry, and value is not read. Everything allocated through
        /// Alloc is freed in the finally block, whether the call returns or throws.
        /// </summary>
        public static bool NumericEvaluation(int index, Term value, TNumber[] args, ref TNumber result)
        {
            var function = functions[index];
            List<IntPtr> allocated = new List<IntPtr>();
            IntPtr Alloc(int size)
            {
                allocated.Add(Marshal.AllocHGlobal(size));
                return allocated.Last();
            }
            // hReal or hImag
            IntPtr Columns(TNumber[,] matrix, Func<TNumber, double> part)
            {
                // Builds column-major storage: an array of cols pointers, each pointing to rows
                // doubles. For a 2×3 matrix that is 3 pointers, and element [r,c] sits at byte r*8
                // of column c.
                int rows = matrix.GetLength(0), cols = matrix.GetLength(1);
                IntPtr columns = Alloc(cols * IntPtr.Size);
                for (int c = 0; c < cols; c++)
                {
                    IntPtr column = Alloc(rows * sizeof(double));
                    Marshal.Copy(Enumerable.Range(0, rows).Select(r => part(matrix[r, c])).ToArray(), 0, column, rows);
                    Marshal.WriteIntPtr(columns, c * IntPtr.Size, column);
                }
                return columns;
            }
            // Room for a scalar, an array or a string
            IntPtr Value() => Alloc(8 + 2 * IntPtr.Size);
            // The block has room for 8 bytes of two int32 sizes plus two pointers. That is 16
            // bytes on 32-bit and 24 on 64-bit, and a scalar's two doubles take 16.
            IntPtr Write(TNumber arg, int type)
            {
                IntPtr pointer = Value();
                // Matrix is null for scalars and strings; only the array branch reads it.
                TNumber[,] matrix = arg.Matrix;
                if (type == COMPLEX_SCALAR)
                    Marshal.Copy(new[] { arg.Real, arg.Imag }, 0, pointer, 2);
                else if (type == COMPLEX_ARRAY)
                {
                    // Rows go at offset 0, columns at 4, real columns at 8 and imaginary columns
                    // right after. If every imaginary part is zero, as in 1,2;3,4, the imaginary
                    // pointer stays null.
                    Marshal.WriteInt32(pointer, 0, matrix.GetLength(0));
                    Marshal.WriteInt32(pointer, 4, matrix.GetLength(1));
                    Marshal.WriteIntPtr(pointer, 8, Columns(matrix, n => n.Real));
                    bool real = matrix.Cast<TNumber>().All(n => n.Imag == 0);
                    Marshal.WriteIntPtr(pointer, 8 + IntPtr.Size, real ? IntPtr.Zero : Columns(matrix, n => n.Imag));
                }
                else // STRING
                {
                    // The string's pointer goes at offset 0, and its buffer joins allocated so the
                    // finally block frees it.
                    allocated.Add(Marshal.StringToHGlobalAnsi(arg.Text));
                    Marshal.WriteIntPtr(pointer, allocated.Last());
                }
                return pointer;
            }
            try
            {
                // The delegate always takes ten slots; slots past args.Length stay IntPtr.Zero.
                IntPtr[] a = new IntPtr[10];
                for (int i = 0; i < args.Length; i++)
                    a[i] = Write(args[i], (int)function.ArgTypes[i]);
                IntPtr answer = Value();
                // Any nonzero return is an error. For example, 0x00020003 selects message index
                // 3−1=2, the library's third message, and the argument part 2 is not used.
                long error = (long)function.Call(answer, a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9]);
                // The low word is the 1-based number of the library's message, the high word the argument.
                if (error != 0)
                    throw new Exception(messages[function.Library][(error & 0xFFFF) - 1]);
                // Read runs only after a zero return. It frees what the library put inside answer,
                // while the finally block frees the answer block itself.
                result = Read(answer, function.ReturnType);
                return true;
            }
            finally
            {
                allocated.ForEach(Marshal.FreeHGlobal);
            }
        }

        // Reads the result, and frees what the library allocated for it.
        static TNumber Read(IntPtr answer, int type)
        {
            // A scalar is read as the real part at offset 0 and the imaginary part at offset 8.
            if (type == COMPLEX_SCALAR)
                return new TNumber(ReadDouble(answer, 0), ReadDouble(answer, 8));
            if (type == COMPLEX_ARRAY)
            {
                // Uses the same layout as Write. A null imaginary pointer gives 0 for every
                // imaginary part.
                int rows = Marshal.ReadInt32(answer, 0), cols = Marshal.ReadInt32(answer, 4);
                IntPtr real = Marshal.ReadIntPtr(answer, 8), imag = Marshal.ReadIntPtr(answer, 8 + IntPtr.Size);
                double Part(IntPtr columns, int r, int c) =>
                    columns == IntPtr.Zero ? 0 : ReadDouble(Marshal.ReadIntPtr(columns, c * IntPtr.Size), r * sizeof(double));
                TNumber[,] matrix = new TNumber[rows, cols];
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        matrix[r, c] = new TNumber(Part(real, r, c), Part(imag, r, c));
                // Called only after every element has been copied out of the native columns.
                mathcadArrayFree(answer);
                return new TNumber(matrix);
            }
            // Any other type code is a string: its pointer is read from offset 0, and mathcadFree
            // runs only after the string has been copied.
            IntPtr text = Marshal.ReadIntPtr(answer);
            string s = Marshal.PtrToStringAnsi(text);
            mathcadFree(text);
            return new TNumber(s);
        }
    }
}
