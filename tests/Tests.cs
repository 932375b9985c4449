using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using DriverAssemblyResolver;
using Xunit;

// The resolver and the facade keep static state, so all tests stand in this one class, which xunit
// runs one test at a time. The driver folder stand-in is made once, and the host's start run on it.
public unsafe class Tests {
    private static readonly string Drivers;
    
    static Tests() {
        string windir = Path.Combine(AppContext.BaseDirectory, "win");
        // The trailing backslash makes the prefix check in FindsDriverAssembly match only files
        // inside this folder.
        Drivers = windir + @"\System32\spool\drivers\w32x86\3\";
        string built = Path.Combine(AppContext.BaseDirectory, "driver");
        Directory.CreateDirectory(Path.Combine(Drivers, "fr"));
        File.Copy(Path.Combine(built, "SampleDriver.dll"), Path.Combine(Drivers, "SampleDriver.dll"), true);
        // Copied under a name that carries the culture; ReadsFrenchResourceInSubfolder depends on
        // it.
        File.Copy(Path.Combine(built, "fr", "SampleDriver.resources.dll"), Path.Combine(Drivers, "fr", "SampleDriver.resources.fr.dll"), true);
        // Empty files: loading one throws a BadImageFormatException that names the file chosen.
        File.WriteAllText(Path.Combine(Drivers, "fr", "Zh.resources.zh-tw.dll"), "");
        File.WriteAllText(Path.Combine(Drivers, "Fr.resources.en.dll"), "");
        // AttachResolver reads WINDIR, so it must be set first; if the folder is absent,
        // AttachResolver throws DirectoryNotFoundException.
        Environment.SetEnvironmentVariable("WINDIR", windir);
        Module1.AttachResolver();
    }
    
    private static int Build(object[] args, string typeName = "Printer") {
        // Stays -1 when BuildObject fails, which FailedBuildLeavesHandle checks.
        int handle = -1;
        ReflectionFacade.BuildObject(ReflectionFacade.LoadAssembly("SampleDriver"), typeName, args, &handle);
        return handle;
    }
    
    private static void AssertReported(Exception expected) {
        Assert.Equal(expected.HResult, Marshal.GetLastPInvokeError());
        // Cleared so a later check does not see this failure's code.
        Marshal.SetLastPInvokeError(0);
    }
    
    [Fact]
    public void FindsDriverAssembly() {
        Assert.StartsWith(Drivers, Assembly.Load("SampleDriver").Location);
    }
    
    [Fact]
    public void MissingDriverFolderThrows() {
        string windir = Environment.GetEnvironmentVariable("WINDIR");
        Environment.SetEnvironmentVariable("WINDIR", windir + "-missing");
        try {
            Assert.Throws<DirectoryNotFoundException>(Module1.AttachResolver);
        }
        finally {
            // Restored in finally so a failed assertion does not leave later tests pointing at the
            // missing folder.
            Environment.SetEnvironmentVariable("WINDIR", windir);
        }
    }
    
    [Fact]
    public void ReadsFrenchResourceInSubfolder() {
        int handle = Build(null);
        CultureInfo culture = CultureInfo.CurrentUICulture;
        // Set after Build so only the Describe call runs under fr-FR, and restored in finally so
        // later tests keep the old culture.
        CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
        try {
            Assert.Equal("Printer: papier A4", ReflectionFacade.Invoke(handle, "Describe", new object[] { "A4" }));
        }
        finally {
            CultureInfo.CurrentUICulture = culture;
        }
    }
    
    [Theory]
    [InlineData("Zh.resources, Culture=zh-TW", "/fr/Zh.resources.zh-tw.dll'")]
    [InlineData("Fr.resources, Culture=fr-FR", "/Fr.resources.en.dll'")]
    public void ChoosesResourceFile(string name, string file) {
        Assert.Contains(file, Assert.Throws<BadImageFormatException>(() => FusionAssemblyResolve.ResolveAssembly(null, new ResolveEventArgs(name))).Message);
    }
    
    [Fact]
    public void ResolvesNothingWithoutFile() {
        Assert.Null(FusionAssemblyResolve.ResolveAssembly(null, new ResolveEventArgs("Missing")));
        // "Driver" is only a suffix of SampleDriver.dll's name.
        Assert.Null(FusionAssemblyResolve.ResolveAssembly(null, new ResolveEventArgs("Driver")));
        Assert.Null(FusionAssemblyResolve.ResolveAssembly(null, new ResolveEventArgs("None.resources, Culture=fr-FR")));
    }
    
    [Fact]
    public void LoadsAssemblyByName() {
        Assert.Equal("SampleDriver", ReflectionFacade.LoadAssembly("SampleDriver").GetName().Name);
    }
    
    [Fact]
    public void ReportsFailureToCaller() {
        Marshal.SetLastPInvokeError(0);
        Assert.Null(ReflectionFacade.LoadAssembly("Missing"));
        AssertReported(new FileNotFoundException());
    }
    
    [Fact]
    public void BuildsObjectsInNextSlots() {
        int first = Build(null);
        int second = Build(new object[] { "Laser" });
        Assert.Equal(first + 1, second);
        Assert.Equal("Laser: paper A4", ReflectionFacade.Invoke(second, "Describe", new object[] { "A4" }));
    }
    
    [Fact]
    public void FailedBuildLeavesHandle() {
        Assert.Equal(-1, Build(new object[] { 1 }));
        AssertReported(new MissingMethodException());
        Assert.Equal(-1, Build(null, "Scanner"));
        AssertReported(new TypeLoadException());
    }
    
    [Fact]
    public void InvokesMethod() {
        Assert.Equal("Printer: paper Letter", ReflectionFacade.Invoke(Build(null), "Describe", new object[] { "Letter" }));
    }
    
    [Fact]
    public void InvokeFailures() {
        int handle = Build(null);
        Marshal.SetLastPInvokeError(0);
        Assert.Null(ReflectionFacade.Invoke(handle, "Print", null));
        // A null result from Print is not a failure, so no error code is set.
        Assert.Equal(0, Marshal.GetLastPInvokeError());
        Assert.Null(ReflectionFacade.Invoke(handle, "Feed", null));
        AssertReported(new AmbiguousMatchException());
        Assert.Null(ReflectionFacade.Invoke(int.MaxValue, "Describe", null));
        AssertReported(new System.Collections.Generic.KeyNotFoundException());
    }
    
    [Fact]
    public void ReleasesObject() {
        int handle = Build(null);
        Module1.Dereference(handle);
        Assert.Null(ReflectionFacade.Invoke(handle, "Describe", new object[] { "A4" }));
        // The released handle fails with NullReferenceException, while a handle that was never
        // built fails with KeyNotFoundException.
        AssertReported(new NullReferenceException());
        // A released slot is not reused: the next build still takes the following number.
        Assert.Equal(handle + 1, Build(null));
    }
}
