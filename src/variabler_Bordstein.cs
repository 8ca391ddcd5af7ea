/*
 * Builds and loads a separately compiled proxy library, then forwards four parameterless calls to
 * one object created from it. The static constructor runs once before first use: it fills a source
 * template with fixed names, compiles it to a library next to this assembly when needed, loads
 * that library and caches the proxy instance and its method handles in static fields. Every public
 * method relies on that cached state. Any failure in loading or compiling escapes the static
 * constructor, which leaves the class unusable.
 */
namespace Subassembly
{
  using _Math = System.Math;
  using _String = System.String;
  using _Char = System.Char;
  
  using _Array = System.Array;
  using _Activator = System.Activator;
  
  using _MethodInfo = System.Reflection.MethodInfo;
  using _IDisposable = System.IDisposable;
  using _Exception = System.Exception;
  using _ApplicationException = System.ApplicationException;
  
  using _CodeDom_Compiler_CompilerError = System.CodeDom.Compiler.CompilerError;
  using _CodeDom_Compiler_CompilerErrorCollection = System.CodeDom.Compiler.CompilerErrorCollection;
  using _CodeDom_Compiler_CompilerParameters = System.CodeDom.Compiler.CompilerParameters;
  using _CodeDom_Compiler_CompilerResults = System.CodeDom.Compiler.CompilerResults;

  using _System = System;
  using _Windows_Forms = System.Windows.Forms;
  using _Collections = System.Collections;
  using _Collections_Generic = System.Collections.Generic;

  internal class variabler_Bordstein
  {
    /// <summary>
    /// Single proxy object shared by every instance of this class; the public methods invoke their
    /// cached methods on it.
    /// </summary>
    private static object _subassemblyProxy;
    
    private static _MethodInfo _DrawMethod;
    private static _MethodInfo _GetLogicalNamesMethod;
    private static _MethodInfo _GetInputParametersMethod;
    private static _MethodInfo _GetOutputParametersMethod;

    static variabler_Bordstein()
    {
      _subassemblyProxy = null;
      
      _DrawMethod = null;
      _GetLogicalNamesMethod = null;
      _GetInputParametersMethod = null;
      _GetOutputParametersMethod = null;

      // The proxy library is kept beside this assembly, while the template is read from the folder
      // of the running executable.
      string assembliesDir = _System.IO.Path.GetDirectoryName(_System.Reflection.Assembly.GetExecutingAssembly().Location);
      string dllFile = _System.IO.Path.Combine(assembliesDir, "607afc54c60d4d059c8013e729c25e7d_Proxy.dll");

      string toolsDir = _System.IO.Path.GetDirectoryName(_Windows_Forms.Application.ExecutablePath);
      string templateFile = _System.IO.Path.Combine(toolsDir, "ProxyDllTemplate.tpl");

      bool shouldCompile = false;
      // Compile when the library is missing, or when the template is newer than it. If the library
      // exists but the template does not, the library is loaded as it is.
      if (!_System.IO.File.Exists(dllFile))
        shouldCompile = true;
      else
      {
        if (_System.IO.File.Exists(templateFile))
        {
          _System.DateTime dllFileTime = _System.IO.File.GetLastWriteTime(dllFile);
          _System.DateTime templateFileTime = _System.IO.File.GetLastWriteTime(templateFile);
          // A library last written before the template was changed is stale and gets rebuilt;
          // equal timestamps do not trigger a rebuild.
          if (dllFileTime < templateFileTime)
            shouldCompile = true;
        }
      }

      if (shouldCompile)
      {
        string finalSources = _System.IO.File.ReadAllText(templateFile);
        finalSources = finalSources.Replace("%SubassemblyClassName_Proxy%", "variabler_Bordstein");
        finalSources = finalSources.Replace("%XamlFileName_Proxy%", "607afc54c60d4d059c8013e729c25e7d");
        finalSources = finalSources.Replace("%Version_Proxy%", "12.0.588.0");

        string windows_Forms = "System.Windows.Forms.dll";
        string microsoft_CSharp = "Microsoft.CSharp.dll";
        string system = "System.dll";
        
        string[] assembliesReferenced = { windows_Forms, microsoft_CSharp, system };

        // Removing the old library first means a compile that throws leaves no library behind, so
        // the next load compiles again instead of loading the outdated one.
        if (_System.IO.File.Exists(dllFile))
          _System.IO.File.Delete(dllFile);

        CompileCodes(finalSources, assembliesReferenced, dllFile);
      }
      
      InitializeMethods(dllFile);
    }

    private static void InitializeMethods(string dllFile)
    {
      try
      {
        _System.Reflection.Assembly assembly = _System.Reflection.Assembly.LoadFrom(dllFile);
        // Passing true makes a missing type throw here, so the catch below reports it instead of a
        // null type failing later.
        _System.Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.variabler_Bordstein", true);
        
        // Methods are looked up by name among the proxy type's public members; each handle is
        // later invoked with no arguments.
        _DrawMethod = type.GetMethod("Draw");
        _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
        _GetInputParametersMethod = type.GetMethod("GetInputParameters");
        _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

        _subassemblyProxy = _Activator.CreateInstance(type); // instantiate our proxy type
      }
      catch (_Exception e)
      {
        // Thrown out of the static constructor with the real cause inside, like a failed compile.
        throw new _ApplicationException("Failed to load proxy from " + dllFile, e);
      }
    }

    private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
    {
      // The third argument asks for debug information; the referenced assemblies are the three
      // names built by the static constructor.
      _CodeDom_Compiler_CompilerParameters compileParams = new _CodeDom_Compiler_CompilerParameters(assembliesReferenced, outputDLLPath, true);
      // Produces a library rather than an executable, so the loader can later read a type from it.
      compileParams.GenerateExecutable = false;

      using (Microsoft.CSharp.CSharpCodeProvider cSharpCodeProvider = new Microsoft.CSharp.CSharpCodeProvider())
      {
        _CodeDom_Compiler_CompilerResults compileResults = cSharpCodeProvider.CompileAssemblyFromSource(compileParams, sourceCodes);
        if (compileResults.Errors.HasErrors)
        {
          string errors = "";
          // All compiler errors are gathered, one per line, so the exception message lists every
          // error rather than just the first.
          foreach (_CodeDom_Compiler_CompilerError error in compileResults.Errors)
            errors += _System.Environment.NewLine + error.ToString();
          throw new _ApplicationException("Failed to compile assembly from source!" + errors);
        }
      }
    }

    /// <summary>
    /// Each public method forwards to the matching proxy method on the shared proxy object.
    /// </summary>
    public void Draw() { _DrawMethod.Invoke(_subassemblyProxy, null); }
    public void GetLogicalNames() { _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null); }
    public void GetOutputParameters() { _GetOutputParametersMethod.Invoke(_subassemblyProxy, null); }
    public void GetInputParameters() { _GetInputParametersMethod.Invoke(_subassemblyProxy, null); }
  }
}
