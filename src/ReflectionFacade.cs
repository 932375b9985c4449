namespace DriverAssemblyResolver {
    
    public partial class ReflectionFacade {
        
        // The lowest handle from 0 up that is not a key of Instances. A released handle keeps its
        // key, so it is never handed out again.
        private static int FindFirstSlot() {
            int slot = 0;
            while (Instances.ContainsKey(slot)) {
                slot++;
            }
            return slot;
        }
        
        // Hands the failure to the native caller as interop does: the last error is set to the
        // exception's HRESULT, which the caller reads with Marshal.GetLastPInvokeError().
        private static void MarshalException(System.Exception exception) {
            System.Runtime.InteropServices.Marshal.SetLastPInvokeError(System.Runtime.InteropServices.Marshal.GetHRForException(exception));
        }
    }
}
