using System;
using System.Reflection;
using System.Runtime.Loader;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

// upgrade friendly namespace
namespace ValvaVio.OboeManaged
{
  /// <summary>
  /// This is an optional alternative to linking oboe.managed. It enables a lighter-weight
  /// installation option for users that don't want to modify any application packages,
  /// or are concerned about having the correct instrumentation dependencies packed
  /// and bundled correctly for production/deployment.
  /// This alternative dynamically loads "oboe.managed.core" (and any missing dependency assemblies)
  /// from this (or another) directory.
  /// </summary>
  public class DynamicLoader
  {
    // upgrade friendly Assembly info
    internal static readonly string ASSEMBLY_INFO = ", Version=5.3.5.0, Culture=neutral, PublicKeyToken=0f268bfac2721a2c";
    internal static readonly string OBOE_MANAGED_ASSEMBLY = "oboe.managed.core" + 
      ASSEMBLY_INFO;
    internal static readonly string ASPNET_CORE_ASSEMBLY = "ValvaVio.InstrumentersAspNetCore" +
      ASSEMBLY_INFO;
    private const string AO_PACKAGE_FOLDER = "ValvaVio";
    private const string NH_PACKAGE_FOLDER = "ValteMex"; // legacy for ValvaVio.OboeManaged.DynamicLoader NuGet Package
    private const string NH_PACKAGE_FOLDER_2 = "ValteMexAPM";
    private const string AO_ASSEMBLY_PREFIX = "ValvaVio";
    private const string NH_ASSEMBLY_PREFIX = "ValteMex";
    internal static readonly string NETCOREAPP31_DIR = "netcoreapp3.1";
    internal static readonly string NETSTANDARD20_DIR = "netstandard2.0";
    internal static string OboeManagedDirectory { get; }
    /// <summary>
    /// Order matters: the load context and directory must exist before the resolve handler can use
    /// them, and the handler must be registered before the first Assembly.Load.
    /// </summary>
    static DynamicLoader()
    {
      DependencyLoadContext = new OboeManagedAssemblyLoadContext();
      OboeManagedDirectory = GetOboeManagedDirectory();
      AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve_OboeManagedDependencies;
      LoadOboeManagedAssembly();
    }
    private static void LoadOboeManagedAssembly()
    {
      // We have not yet included any deterministic method to configure the assumption that oboe.managed.core.dll is a
      // direct (child) sibling to the ValvaVio.OboeManaged.DynamicLoader.dll.
      // Instead - we're going to dynamically load the first instance of "oboe.managed.core" that we can find.

      try
      {
        // This uses the AssemblyResolve_OboeManagedDependencies() event to resolve dependencies if:
        // we can't resolve oboe.managed.core by this "FullName"
        Assembly oboeManagedAssembly = Assembly.Load(OBOE_MANAGED_ASSEMBLY); // "oboe.managed.core, Version=5.3.5.0, Culture=neutral, PublicKeyToken=0f268bfac2721a2c"
        // Any exception below, including a failed bind or an error thrown by Initialize, is caught
        // and only printed, so type initialization never fails.
        if (oboeManagedAssembly != null)
        {
          Type? coreType = oboeManagedAssembly.GetType("ValvaVio.Agent.OboeInit", false);
          MethodInfo? initialize = coreType?.GetRuntimeMethod("Initialize", new Type[0]);
          // A missing OboeInit type or Initialize method is skipped silently, because GetType is
          // called with throwOnError false.
          if (initialize == null) return; // nop
          initialize.Invoke(null, null);
          Assembly.Load(ASPNET_CORE_ASSEMBLY); // its [Instrumenter] classes and middleware
        }
      }
      catch (Exception e)
      {
        // The write is guarded again because this can run inside a resolve event, where console
        // output itself may throw.
        try
        {
          Console.WriteLine("Exception: {0}", e.Message);
        }
        catch { } // an error was encountered inside of an event handler
      }
    }

    internal static AssemblyLoadContext DependencyLoadContext { get; }

    /// <summary>
    /// Gets the "OboeManagedDirectory", to be used for loading ValvaVio.OboeManaged.DynamicLoader-dependent assemblies.
    /// </summary>
    /// <returns>Returns the Directory {string} if found - and string.Empty if not found.</returns>
    /// <summary>
    /// Goes through a series of steps to find the directory that has the actual Oboe (Oboe, Oboe.Managed and dependencies) DLL's for runtime
    /// </summary>
    /// <returns>Directory to Oboe (Oboe, Oboe.Managed and dependencies) DLL's for runtime</returns>
    private static string GetOboeManagedDirectory()
    {
      // Picks the build folder from the runtime version: 3.0 gives netstandard2.0, while 3.1, 5.0
      // and 6.0 give netcoreapp3.1.
      string subFolder = NETSTANDARD20_DIR; // older .NET Core version (<3.1.0)
      Version netcoreVersion = Environment.Version;
      if ((netcoreVersion.Major == 3 && netcoreVersion.Minor >= 1) || netcoreVersion.Major >= 5)
        subFolder = NETCOREAPP31_DIR; // .NET Core 3.1 or .NET 5.0+ version
      #region ValvaVio.Settings.NET_HOME_APM_DOTNET
      // NOTE: this logic will override other environment variable settings when set - it's declared our authoritative identifier for the source of the DLL's this implementation requires
      string overrideDirectoryPath = Environment.GetEnvironmentVariable(ValvaVio.Instrumentation.InstallerConstants.HOME_ENVIRONMENT_VARIABLE) ?? string.Empty;
      // The home variable wins over all other sources, but only if its build subfolder exists;
      // otherwise the search falls through to the profiler paths.
      if (!string.IsNullOrEmpty(overrideDirectoryPath))
      {
        string checkDir = Path.Combine(overrideDirectoryPath, subFolder);
        if (Directory.Exists(checkDir))
          return checkDir;
      }
      #endregion
      #region CORECLR_PROFILER_PATH_## (AppHost DotNet Core 2.1 only)

      // NOTE: below, when the AppHost profiler is used, the AppHost executable will either:
      // [Windows 64 bit] load: CORECLR_PROFILER_PATH_64
      // [Windows 32 bit] load: CORECLR_PROFILER_PATH_32
      // Linux system are both 64 bit:
      // [Linux 64 bit] loads: CORECLR_PROFILER_PATH
      
      string corClrProfilerPath = Environment.GetEnvironmentVariable(
        (IntPtr.Size==8) ? "CORECLR_PROFILER_PATH_64" : "CORECLR_PROFILER_PATH_32")
                              ?? string.Empty;
      // IntPtr.Size is 8 in a 64-bit process, so the variable read matches the process bitness.
      if (!string.IsNullOrEmpty(corClrProfilerPath))
      {
        // The profiler library's folder sits one level below the agent root; for example
        // /opt/agent/bin/lib.so yields /opt/agent/netcoreapp3.1.
        string checkDir = Path.Combine(Directory.GetParent(Path.GetDirectoryName(corClrProfilerPath)).FullName, subFolder);
        if (Directory.Exists(checkDir))
          return checkDir;
      }
      #endregion
      #region CORECLR_PROFILER_PATH
      // CORECLR_PROFILER_PATH environment variable always set when ValvaVio Agent is enabled.
      // Essentially AppHost Dotnet Core Runtime (2.x), and later .NET Runtime (3.0+):
      corClrProfilerPath = Environment.GetEnvironmentVariable("CORECLR_PROFILER_PATH") ?? string.Empty;
      // Checked after the bitness-specific variable, so the _64 or _32 value takes precedence when
      // both are set.
      if (!string.IsNullOrEmpty(corClrProfilerPath))
      {
        string checkDir = Path.Combine(Directory.GetParent(Path.GetDirectoryName(corClrProfilerPath)).FullName, subFolder);
        if (Directory.Exists(checkDir))
          return checkDir;
      }
      #endregion
      #region DynamicLoader local directories (same directory or a 2nd or 3rd level sub-directory)
      // CodeBase is a file URI; converting it to LocalPath gives a usable directory of the loader
      // assembly.
      string dynamicLoaderBinaryDir = Path.GetDirectoryName(new Uri(typeof(DynamicLoader).Assembly.CodeBase).LocalPath);
      // Package folders are probed in a fixed order: ValteMex, then ValteMexAPM, then ValvaVio;
      // the first one holding the build subfolder wins.
      string checkPath = Path.Combine(dynamicLoaderBinaryDir, 
        Path.Combine(NH_PACKAGE_FOLDER, subFolder)); // check: <exe-dir>\{ValteMex}\{package_locator}
      if (Directory.Exists(checkPath))
        return checkPath;
      checkPath = Path.Combine(dynamicLoaderBinaryDir, 
        Path.Combine(NH_PACKAGE_FOLDER_2, subFolder)); // check: <exe-dir>\{ValteMexAPM}\{package_locator}
      if (Directory.Exists(checkPath))
        return checkPath;
      checkPath = Path.Combine(dynamicLoaderBinaryDir, 
        Path.Combine(AO_PACKAGE_FOLDER, subFolder)); // check: <exe-dir>\{ValvaVio}\{package_locator}
      if (Directory.Exists(checkPath))
        return checkPath;
      #endregion
      // When nothing is found, the resolver combines an empty directory with the file name, so its
      // probes become relative to the current working directory.
      return string.Empty;
    }
    /// <summary>
    /// This handles a potential Code/Dependency mismatch:
    /// A specified dependency "FullName" may not match the Expected Code "FullName"
    /// under certain conditions, this event-driven behavior allows us to handle
    /// the dependency resolution in an expedited way.
    /// 
    /// This expands the mitigations the CLR Assembly.Load Binder applies:
    /// Assembly.Load() will not always succeed, particularly for dependent assemblies that are not
    /// located in a one of the (CLR) app base paths.
    /// To mitigate a few CLR/Runtime deficiencies, Assembly.Load(), in certain failure instances,
    /// will internally flag the instantiating AppDomain Context with a reference to the relevant
    /// "Assembly FullName" for use with resolving Code/DLL mismatches; thus, the AssemblyResolve
    /// event is invoked to check whether some more advanced instance matching criteria exists.
    /// We exploit this to detect the most appropriate matching dependency - as per known / expected
    /// development and/or deployment packaging requirements.
    /// Used for locating 'Oboe Managed Dependencies':
    /// * /{oboe}/oboe.managed                                                [1]
    /// * /{app}/bin{/restricted}/{oboe}/oboe.managed                         [2]
    /// * /{app}/bin{/restricted}/{oboe}/(deps)/oboe.managed/*                [3]
    /// * /{app}/bin{/restricted}/{ValvaVio.OboeManaged.CoreLoader}/*        [4]
    /// * {env::ValvaVio.Settings.NET_HOME_APM_DOTNET}/*                      [5]
    /// In cases where there might be conflicting dependency versions, we'll attempt
    /// to cherry-pick the most 'constant'/'convergent' approximations to Directory Location
    /// corresponding with the development/deployment expectations listed above.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    [SuppressMessage("Usage", "CA1801:Review unused parameters")]
    static Assembly? AssemblyResolve_OboeManagedDependencies(object sender, ResolveEventArgs args)
    {
      // args.Name is a full display name; parsing it lets the simple name be compared without
      // version or key.
      AssemblyName checkAssemblyName = new AssemblyName(args.Name);

      #region ASSEMBLY FILTERS
      
      // Satellite resource lookups for core library resources are declined early rather than
      // probed on disk.
      if (string.Equals(checkAssemblyName.Name, "System.Private.CoreLib.resources", StringComparison.OrdinalIgnoreCase))
        return null; // we're not going to try to resolve localization satellite assemblies
      #endregion
      string overrideFilePath = Path.Combine(OboeManagedDirectory, checkAssemblyName.Name + ".dll"); // primary assumed location
      // Agent assemblies go through LoadFrom into the default context, so their types unify with
      // the ones the application references.
      if ((checkAssemblyName.Name.Equals("oboe.managed.core", StringComparison.OrdinalIgnoreCase)
          || checkAssemblyName.Name.StartsWith(NH_ASSEMBLY_PREFIX, StringComparison.OrdinalIgnoreCase)
          || checkAssemblyName.Name.StartsWith(AO_ASSEMBLY_PREFIX, StringComparison.OrdinalIgnoreCase))
          && File.Exists(overrideFilePath)) // check all relevant ValteMex / ValvaVio assemblies path for assemblies
      {
        return Assembly.LoadFrom(overrideFilePath);
      }
      // check all other assemblies directly in the primary assumed location
      if (File.Exists(overrideFilePath))
      {
        // Other dependencies go into the separate context so they do not occupy the default
        // context under the same name.
        return DependencyLoadContext.LoadFromAssemblyPath(overrideFilePath);
      }
      return null; // we found nothing
    }
  }
  /// <summary>
  /// Returning null from Load makes the context defer every reference it cannot satisfy itself to
  /// the default context.
  /// </summary>
  internal class OboeManagedAssemblyLoadContext : AssemblyLoadContext
  {
    protected override Assembly? Load(AssemblyName assemblyName)
    {
      return null;
    }
  }
}
