internal class Module1 {
    internal static void AttachResolver() {
        DriverAssemblyResolver.FusionAssemblyResolve.PrecacheAssemblies();
        // PrecacheAssemblies must run before the handler is attached, so that m_assemblyList is
        // filled before ResolveAssembly first searches it.
        System.AppDomain.CurrentDomain.AssemblyResolve += new System.ResolveEventHandler(DriverAssemblyResolver.FusionAssemblyResolve.ResolveAssembly);
    }
    
    internal static void Dereference(int instance) {
        DriverAssemblyResolver.ReflectionFacade.Dereference(instance);
        // Collect and then wait for finalizers, so the released driver object is finalized before
        // control goes back to the native caller.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }
}

namespace DriverAssemblyResolver {
    
    public class FusionAssemblyResolve {
        private static System.Collections.Generic.List<string> m_assemblyList;
        
        static FusionAssemblyResolve() {
        }
        
        public static void PrecacheAssemblies() {
            // System32 driver folder
            string architecture = "w32x86";
            // Subfolders are searched too. GetFiles throws if this folder does not exist.
            string driversPath = System.Environment.ExpandEnvironmentVariables(@"%WINDIR%\System32\spool\drivers\" + architecture + @"\3\");
            // Add list of managed assemblies
            m_assemblyList = new System.Collections.Generic.List<string>(System.IO.Directory.GetFiles(driversPath, "*.dll", System.IO.SearchOption.AllDirectories));
        }
        
        public static System.Reflection.Assembly ResolveAssembly(object sender, System.ResolveEventArgs args) {
            string assemblyPath;
            System.Reflection.AssemblyName name = new System.Reflection.AssemblyName(args.Name);
            // try to resolve assembly by assembly name
            assemblyPath = ContainsAssembly(ResolveResourceCulture(name));
            // The English fallback looks for "<name>.en.dll", for example
            // "Driver.resources.en.dll".
            if ((name.Name.EndsWith("resources") && (assemblyPath == null)))
            {
                // If we couldn't find one with our current locale, attempt to default to English.
                assemblyPath = ContainsAssembly(name.Name + ".en");
            }
            // Bail if we couldn't find the assembly.
            if ((assemblyPath == null)) {
                // Returning null lets the runtime continue and report the load failure itself.
                return null;
            }
            return System.Reflection.Assembly.LoadFrom(assemblyPath);
        }
        
        private static string GetDriversFolder() {
            string architecture = "w32x86";
            return  System.Environment.ExpandEnvironmentVariables(@"%WINDIR%\System32\spool\drivers\" + architecture + @"\3\");
        }
        
        private static string ContainsAssembly(string assembly) {
            for (int i=0; i < m_assemblyList.Count; i++) {
                // A file named exactly "<assembly>.dll" matches, including ones in subfolders. The
                // first match in the GetFiles order wins.
                if (System.IO.Path.GetFileName(m_assemblyList[i]).Equals(assembly + ".dll")) {
                    return m_assemblyList[i];
                }
            }
            return null;
        }
        
        private static string ResolveResourceCulture(System.Reflection.AssemblyName name) {
            if (name.Name.EndsWith("resources"))
            {
                // splits culture into two parts CultureInfo.Name; en-US into cultureInfo[0]="en" and cultureInfo[1]="US"
                System.Collections.Generic.List<string> cultureInfo = new System.Collections.Generic.List<string>(name.CultureInfo.Name.Split(new char[]{'-'}));
                string culture = name.CultureInfo.Name;
                // Chinese keeps its full culture name (e.g. zh-CN, zh-TW); all others use the two-letter code.
                if ((!cultureInfo[0].Equals("zh")))
                {
                    culture = cultureInfo[0];
                }
                
                // For example, "Driver.resources" with culture fr-FR gives "Driver.resources.fr",
                // and with zh-TW gives "Driver.resources.zh-tw".
                return name.Name + "." + culture.ToLowerInvariant();
            }
            return name.Name;
        }
    }
    public partial class ReflectionFacade {
        // Targets where we store all driver instances
        private static System.Collections.Generic.Dictionary<int, InstanceEntry> Instances = new System.Collections.Generic.Dictionary<int, InstanceEntry>();
        
        public static System.Reflection.Assembly LoadAssembly(string assemblyName) {
            System.Reflection.Assembly assembly;
            try {
                System.Reflection.AssemblyName name = new System.Reflection.AssemblyName(assemblyName);
                // With the current UI culture set, Load asks for the culture-specific assembly, so
                // satellite lookups can reach ResolveAssembly.
                name.CultureInfo = System.Globalization.CultureInfo.CurrentUICulture;
                assembly = System.Reflection.Assembly.Load(name);
            }
            catch (System.Exception e) {
                // Failures are reported through MarshalException, and the caller receives null
                // instead of an exception.
                MarshalException(e);
                return null;
            }
            
            return assembly;
        }
        
        public static unsafe void BuildObject(System.Reflection.Assembly assembly, string typeName, object[] args, int* instance) {
            System.Type type;
            object value;
            System.Reflection.AssemblyName assemblyName = assembly.GetName();
            
            try {
                // The type is expected in a namespace named after its assembly
                type = assembly.GetType(assemblyName.Name + "." + typeName, true);
                
                if ((args == null)) {
                    value = System.Activator.CreateInstance(type);
                }
                else {
                    // The constructor is chosen by matching the runtime types of args, and the
                    // assembly's culture is used for argument conversion.
                    value = System.Activator.CreateInstance(type, System.Reflection.BindingFlags.CreateInstance | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, args, assemblyName.CultureInfo, null);
                }
                
                *instance = FindFirstSlot();
                InstanceEntry wrapper = new InstanceEntry(type, value);
                
                // Add throws if the slot is already a key; the exception is passed to
                // MarshalException and the object is not stored.
                Instances.Add(*instance, wrapper);
            }
            catch (System.Exception e) {
                MarshalException(e);
            }
        }
        
        public static object Invoke(int instance, string methodName, object[] args) {
            System.Reflection.MethodInfo methodInfo = null;
            object value;
            
            try {
                // A handle that is not present throws KeyNotFoundException. Overloaded method
                // names make GetMethod throw. Either exception is marshalled and null is returned.
                methodInfo = Instances[instance].Type.GetMethod(methodName);
                
                // An unknown method name is not an error; it simply yields null.
                if ((methodInfo == null)) {
                    value = null;
                }
                else {
                    if ((args == null)) {
                        value = methodInfo.Invoke(Instances[instance].Target, null);
                    }
                    else {
                        value = methodInfo.Invoke(Instances[instance].Target, args);
                    }
                }
                
                return value;
            }
            catch (System.Exception e) {
                MarshalException(e);
            }
            
            return null;
        }
        
        public static void Dereference(int instance) {
            // The key stays in Instances with a null entry, so a later Invoke on this handle
            // throws and goes through MarshalException, returning null.
            Instances[instance].Target = null;
            Instances[instance] = null;
        }
    }
    
    internal class InstanceEntry {
        public System.Type Type;
        
        public object Target;
        
        public InstanceEntry(System.Type type, object target) {
            Type = type;
            Target = target;
        }
    }
}
