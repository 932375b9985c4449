// Plays the native printer driver's part: ASSEMBLY TYPE METHOD [ARGUMENT...]
internal class Program {
    
    private static unsafe int Main(string[] argv) {
        Module1.AttachResolver();
        // Clearing the last error before each call means Failed sees only an error set by that
        // call.
        System.Runtime.InteropServices.Marshal.SetLastPInvokeError(0);
        System.Reflection.Assembly assembly = DriverAssemblyResolver.ReflectionFacade.LoadAssembly(argv[0]);
        if (Failed(assembly == null)) {
            return 1;
        }
        // The handle starts at -1 because handles from FindFirstSlot start at 0, so a -1 left
        // unchanged means no object was stored.
        int handle = -1;
        System.Runtime.InteropServices.Marshal.SetLastPInvokeError(0);
        DriverAssemblyResolver.ReflectionFacade.BuildObject(assembly, argv[1], null, &handle);
        if (Failed(handle == -1)) {
            return 1;
        }
        object[] args = null;
        // Only the strings after the method name are passed on, and with none, args stays null.
        if (argv.Length > 3) {
            args = argv[3..];
        }
        System.Runtime.InteropServices.Marshal.SetLastPInvokeError(0);
        object value = DriverAssemblyResolver.ReflectionFacade.Invoke(handle, argv[2], args);
        // A null result with the last error at 0, as from a void method, is not a failure, so
        // WriteLine prints an empty line.
        if (Failed(value == null)) {
            return 1;
        }
        System.Console.WriteLine(value);
        System.Runtime.InteropServices.Marshal.SetLastPInvokeError(0);
        Module1.Dereference(handle);
        return 0;
    }
    
    // A call that gives nothing has failed when the last error is set: it is written as an HRESULT.
    private static bool Failed(bool nothing) {
        int error = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
        // For example, an error of -1 prints "error 0xFFFFFFFF".
        if (nothing && (error != 0)) {
            System.Console.Error.WriteLine("error 0x" + error.ToString("X8"));
            return true;
        }
        return false;
    }
}
