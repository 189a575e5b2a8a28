/*
 * Compiles script text handed over by a COM client into in-memory assemblies and runs its methods
 * through reflection. RunCode and Test join the code column of a methods array and wrap it in the
 * fixed class InMemoryAssembly.InMemoryClass using C# or VB boilerplate. They compile it through
 * GetCSharpAssembly or GetVBAssembly, then either invoke the named method or check its signature.
 * RunMethodFromFullCode instead compiles a complete C# source whose optional first comment line
 * lists the DLLs to reference. Both paths share one static list of compiled assemblies, keyed by
 * an MD5 digest of the final source, so a successful compile of identical source is reused.
 * Compile errors are mapped from wrapped-source line numbers back to the method row and line they
 * came from.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CSharp;
using Microsoft.VisualBasic;
using SybeLix;

namespace DotNetScript
{
    /// <summary>
    /// Callers pass the language as an int: 0 None, 1 CSharp, 2 VB. Every switch in ScriptEngine
    /// tests only for VB, so 0, 1 and any other value are treated as C#.
    /// </summary>
    [ComVisible(false)]
    public enum LanguageType
    {
        None,
        CSharp,
        VB
    }

    /// <summary>
    /// No class interface is generated, so COM clients call this class through the IDispatch
    /// methods of ICOMMethods.
    /// </summary>
    [GuidAttribute("6EB87316-1449-4F06-8874-6C324552C7CB")]
    [ComSourceInterfaces(typeof(ICOMMethods))]
    [ClassInterface(ClassInterfaceType.None)]
    public class ScriptEngine : ICOMMethods
    {
        // Static reference to an list of all assemblies compiled from Visual FoxPro in this session
        private static readonly List<DotNetAssembly> DotNetAssemblies = new List<DotNetAssembly>();

        /// <summary>
        /// Pre-Code boilerplate text that wraps all script for FoxPro PRGs.
        /// </summary>
        private static string CSharpPreCode
        {
            // Builds nine lines, each ending in '\n', that open the namespace and the class; the
            // script methods become members of InMemoryClass. Adding or removing a line here
            // shifts the error-line mapping done by GetPreCodeLength and GetErrorDetails.
            get
            {
                var sb = new StringBuilder("");
                sb.Append("using System;\n");
                sb.Append("using System.Xml;\n");
                sb.Append("using System.Data;\n");
                sb.Append("using System.Windows.Forms;\n");
                sb.Append("using System.Reflection;\n");
                sb.Append("using System.Text;\n");
                sb.Append("using System.IO;\n");
                sb.Append("namespace InMemoryAssembly{\n");
                sb.Append("public class InMemoryClass{\n");

                return sb.ToString();
            }
        }

        // Post-Code boilerplate text
        private static string CSharpPostCode
        {
            // Adds three private static helpers that script methods inside InMemoryClass can call
            // to invoke a method, read a property or write a property on any object by name
            // through reflection. It then closes the class and the namespace.
            get
            {
                var sb = new StringBuilder("");
                sb.Append("private static object CallMethod(object toObject, string tcMethod, params object[] toParams){\n");
                sb.Append("return toObject.GetType().InvokeMember(tcMethod, BindingFlags.InvokeMethod, null, toObject, toParams);}\n");
                sb.Append("private static object GetProperty(object toObject, string tcProperty){\n");
                sb.Append("return toObject.GetType().InvokeMember(tcProperty, BindingFlags.GetProperty, null, toObject, null);}\n");
                sb.Append("private static void SetProperty(object toObject, string tcProperty, object toParam){\n");
                sb.Append("toObject.GetType().InvokeMember(tcProperty, BindingFlags.SetProperty, null, toObject, new object[]{toParam});}\n");
                sb.Append("}\n\n}\n");
                return sb.ToString();
            }
        }

        // Pre-Code boilerplate text for VB.NET PRGs.
        private static string VBPreCode
        {
            // The VB counterpart of CSharpPreCode is also nine lines, so GetPreCodeLength yields
            // the same value for both languages.
            get
            {
                var sb = new StringBuilder("");
                sb.Append("Imports System\n");
                sb.Append("Imports System.Data\n");
                sb.Append("Imports System.Xml\n");
                sb.Append("Imports System.Windows.Forms\n");
                sb.Append("Imports System.Reflection\n");
                sb.Append("Imports System.Text\n");
                sb.Append("Imports System.IO\n");
                sb.Append("Namespace InMemoryAssembly\n");
                sb.Append("public Class InMemoryClass\n");

                return sb.ToString();
            }
        }

        // Post-Code boilerplate text
        private static string VBPostCode
        {
            // Adds public shared helpers with the same names and purpose as the C# post code, then
            // closes the class and the namespace.
            get
            {
                var sb = new StringBuilder("");
                sb.Append("public shared function CallMethod(toObject as object, tcMethod as String, ByVal ParamArray toParams() as object) as object\n");
                sb.Append("return toObject.GetType().InvokeMember(tcMethod, BindingFlags.InvokeMethod, nothing, toObject, toParams)\n");
                sb.Append("End Function\n");
                sb.Append("public shared function GetProperty(toObject as Object, tcProperty as String) as object\n");
                sb.Append("return toObject.GetType().InvokeMember(tcProperty, BindingFlags.GetProperty, nothing, toObject, nothing)\n");
                sb.Append("End Function\n");
                sb.Append("public shared function SetProperty(toObject as Object, tcProperty as String, toParam as Object)\n");
                sb.Append("Dim args() As Object = {toParam}\n");
                sb.Append("toObject.GetType().InvokeMember(tcProperty, BindingFlags.SetProperty, nothing, toObject, args)\n");
                sb.Append("End Function\n");
                sb.Append("End Class\n");
                sb.Append("End Namespace\n");

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the pre code length.
        /// </summary>
        /// <param name="codeType">Type of the code.</param>
        /// <returns></returns>
        private int GetPreCodeLength(int codeType)
        {
            var preLength = 0;
            var lang = (LanguageType)codeType;

            // GetWordCount counts '\n' characters and adds one, so the nine-line preamble gives
            // 10. That is the 1-based compiler line on which the first script method starts.
            switch (lang)
            {
                case LanguageType.VB:
                    preLength = (int)VFPStrings.GetWordCount(VBPreCode, '\n');
                    break;
                default:
                    preLength = (int)VFPStrings.GetWordCount(CSharpPreCode, '\n');
                    break;
            }

            return preLength;
        }

        /// <summary>
        /// Gets the error details.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="codeType">Type of the code.</param>
        /// <param name="methods">The methods.</param>
        private void GetErrorDetails(ErrorDetails error, int codeType, object[,] methods)
        {
            // preLength holds the first wrapped-source line of the current methods row; it starts
            // just after the preamble and advances row by row.
            var preLength = this.GetPreCodeLength(codeType);
            // If the error line falls in no method range, for example in the wrapper code, the
            // loop ends without a match. The error then keeps ScriptLine 0 and an empty
            // ErrorMethod from the ErrorDetails constructor.
            int lastLine = 0;

            // Get lines added from methods in FoxPro
            for (var row = 0; row < methods.GetLength(0); row++)
            {
                // A method with k '\n' characters spans k+1 lines. The callers append "\r\n" after
                // each row, so the next row starts on the following line. '\r' is not counted, so
                // both line endings give the same count.
                var scriptLines = (int)VFPStrings.GetWordCount((string)methods[row, 1], '\n');
                lastLine = preLength + scriptLines - 1;

                // Got the line where the error is.  Could there be errors outside the methods?
                if (error.Line >= preLength && error.Line <= lastLine)
                {
                    error.ScriptLine = error.Line - preLength + 1;
                    error.ErrorMethod = (string)methods[row, 0];
                    break;
                }

                // The next row starts on the line after this row's last line.
                preLength = lastLine + 1;
            }
        }

        /// <summary>
        /// Gets the error string.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="codeType">Type of the code.</param>
        /// <param name="methods">The methods.</param>
        /// <returns></returns>
        private string GetErrorString(DotNetAssembly assembly, int codeType, object[,] methods)
        {
            var errorString = string.Empty;

            // Formats one line per compiler message, warnings included, so the thrown text names
            // the script method and line for each message.
            for (var j = 0; j < assembly.Errors.Length; j++)
            {
                var error = assembly.Errors[j];
                // Fills ScriptLine and ErrorMethod on the stored ErrorDetails in place before they
                // are formatted.
                this.GetErrorDetails(error, codeType, methods);

                errorString += string.Format("Error on line {0} in script '{1}': {2}", error.ScriptLine.ToString().Trim(), error.ErrorMethod.Trim(), error.ErrorText.Trim());
                errorString += "\n";
            }

            return errorString;
        }


        /// <summary>
        /// Tests the specified method to see if it is D-U-N.
        /// </summary>
        /// <param name="methods">The methods.</param>
        /// <param name="codeType">Type of the code.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="numParameters">The num parameters.</param>
        /// <param name="parameterTypes">The parameter types.</param>
        public bool Test(object[,] methods, int codeType, string methodName, int numParameters, object[] parameterTypes)
        {
            DotNetAssembly loadedAssembly = null;

            var codeString = string.Empty;
            // Joins the code column (index 1) of every row, each followed by "\r\n".
            // GetErrorDetails relies on this exact joining, and RunCode joins the same way.
            for (var i = 0; i < methods.GetLength(0); i++)
            {
                codeString = codeString + (string)methods[i, 1] + "\r\n";
            }

            // Compile the code if not already loaded.
            switch ((LanguageType)codeType)
            {
                case LanguageType.VB:
                    loadedAssembly = ScriptEngine.GetVBAssembly(codeString);
                    break;
                default:
                    loadedAssembly = ScriptEngine.GetCSharpAssembly(codeString);
                    break;
            }

            // If we have errors, then return a string with the lines and errors.
            if (loadedAssembly.HasErrors)
            {
                // Compile errors are reported by throwing, so this method either returns true or
                // throws; it never returns false.
                var errorString = this.GetErrorString(loadedAssembly, codeType, methods);
                throw new Exception(errorString);
            }

            var instance = loadedAssembly.CompiledAssembly.CreateInstance("InMemoryAssembly.InMemoryClass");
            if (instance != null)
            {
                // GetMethod with only a name searches public methods.
                var mi = instance.GetType().GetMethod(methodName);
                if (mi != null)
                {
                    // A zero count skips every signature check, so any parameter list passes.
                    if (numParameters != 0)
                    {
                        var parameters = mi.GetParameters();
                        if (!(parameters.Length == numParameters))
                        {
                            throw new Exception(string.Format("Invalid number of parameters. Method '{0}' requires {1} parameters but you listed {2} parameters.", methodName, numParameters, parameters.Length));
                        }

                        for (var i = 0; i < parameters.Length; i++)
                        {
                            var parameter = parameters[i];
                            // parameterTypes must hold at least as many string entries as the
                            // method has parameters.
                            var parameterType = (string)parameterTypes[i];
                            // Compares against the short CLR type name, case-insensitively.
                            // Example: "string" matches a String parameter, but "int" does not
                            // match Int32, whose Name is "Int32".
                            if (parameterType.ToUpper().Trim() != parameter.ParameterType.Name.ToUpper().Trim())
                            {
                                throw new Exception(string.Format("Invalid parameter type. Parameter number {0} should be type of '{1}' but is listed as type {2}.", i + 1, parameterType, parameter.ParameterType.Name));
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception(string.Format("Your method must be called '{0}'", methodName));
                }
            }
            else
            {
                throw new Exception(string.Format("Type '{0}' does not exist.", "InMemoryAssembly.InMemoryClass"));
            }

            return true;
        }


        /// <summary>
        /// Determines whether [is valid identifier] [the specified name].
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="codeType">Type of the code.</param>
        /// <returns>
        /// 	<c>true</c> if [is valid identifier] [the specified name]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidIdentifier(string name, int codeType)
        {
            CodeDomProvider codeDomProvider = null;
            switch ((LanguageType)codeType)
            {
                case LanguageType.VB:
                    codeDomProvider = new VBCodeProvider();
                    break;
                default:
                    codeDomProvider = new CSharpCodeProvider();
                    break;
            }

            // Only codeType 2 checks against VB rules; any other value checks against C# rules.
            return codeDomProvider.IsValidIdentifier(name);
        }

        /// <summary>
        /// Gets a valid identifier for the specified language type.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="codeType">Type of the code.</param>
        public string GetValidIdentifier(string name, int codeType)
        {
            CodeDomProvider codeDomProvider = null;
            var identifier = string.Empty;

            switch ((LanguageType)codeType)
            {
                case LanguageType.VB:
                    codeDomProvider = new VBCodeProvider();
                    break;
                default:
                    codeDomProvider = new CSharpCodeProvider();
                    break;
            }

            // Check If The Value Is Valid.
            if (codeDomProvider.IsValidIdentifier(name))
            {
                return name;
            }

            // Remove Invalid Characters
            Regex regex = new Regex(@"[^\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Nd}\p{Nl}\p{Mn}\p{Mc}\p{Cf}\p{Pc}\p{Lm}]");
            // Each character outside the letter, digit, letter-number, combining-mark, format and
            // connector-punctuation categories becomes '_'. Example: "my name!" becomes
            // "my_name_".
            identifier = regex.Replace(name, "_");

            // Check If There's None
            if (identifier.Length == 0 || (!char.IsLetter(identifier, 0) && !codeDomProvider.IsValidIdentifier(identifier)))
            {
                // Fixes names that start with a non-letter and are still invalid. Example: "1st"
                // passes the regex unchanged, is invalid, and becomes "_1st". An empty name
                // becomes "_".
                identifier = "_" + identifier;
            }

            // Create Valid Identifier
            return codeDomProvider.CreateValidIdentifier(identifier);
        }

        // Runs a method in an assembly compiled.
        private object InvokeMethodOfAssembly(DotNetAssembly assembly, string typeName, string methodName, object[] parameters)
        {
            var resultCode = new object();
            // Each call creates a new instance, so instance fields set during one script call are
            // not seen by the next; only static members keep values between calls.
            var instance = assembly.CompiledAssembly.CreateInstance(typeName);

            if (instance != null)
            {
                // Only public methods are found.
                var mi = instance.GetType().GetMethod(methodName);

                if (mi != null)
                {
                    try
                    {
                        // The method runs on the instance created above; a static method ignores it.
                        resultCode = mi.Invoke(instance, parameters);
                    }
                    catch (Exception x)
                    {
                        var sb = new StringBuilder();
                        sb.AppendFormat("Exception when trying to invoke Method '{0}': {1}", methodName, x.Message);
                        // Invoke wraps an exception thrown inside the script method in a
                        // TargetInvocationException, so the script's own message is in
                        // InnerException.
                        if (x.InnerException != null)
                        {
                            sb.Append("\nInner Exception: " + x.InnerException.Message);
                        }
                        throw new Exception(sb.ToString());
                    }
                }
                else
                {
                    throw new Exception(string.Format("Method '{0}' does not exist.", methodName));
                }
            }
            else
            {
                throw new Exception(string.Format("Type '{0}' does not exist.", typeName));
            }

            return resultCode;
        }

        /// <summary>
        /// Sets the field.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="newValue">The new value.</param>
        private void SetField(DotNetAssembly assembly, string typeName, string fieldName, object newValue)
        {
            var instance = assembly.CompiledAssembly.CreateInstance(typeName);

            if (instance != null)
            {
                var field = instance.GetType().GetField(fieldName);
                if (field != null)
                {
                    try
                    {
                        // The target is null, so this writes a static field; the instance created
                        // above serves only to look up the field. For an instance field SetValue
                        // throws, and the catch below rethrows with the field name.
                        field.SetValue(null, newValue);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(string.Format("Exception when trying to Set field: {0}. ", fieldName) + ex.Message);
                    }
                }
                else
                {
                    throw new Exception(string.Format("Field '{0}' does not exist in Type '{1}'.", fieldName, typeName));
                }
            }
            else
            {
                throw new Exception(string.Format("Type '{0}' does not exist.", typeName));
            }
        }

        /// <summary>
        /// Runs the code.
        /// </summary>
        /// <param name="methods">The list of methods found in Visual FoxPro code.</param>
        /// <param name="codeType">Type of the code.</param>
        /// <param name="methodName">The method to run.</param>
        /// <param name="parameters">The parameters being passed.</param>
        /// <returns></returns>
        public object RunCode(object[,] methods, int codeType, string methodName, object[,] parameters)
        {
            DotNetAssembly loadedAssembly = null;

            // Build Up The Code String
            var codeString = string.Empty;

            // Joined exactly as in Test, so compile errors map back to rows the same way.
            for (var i = 0; i < methods.GetLength(0); i++)
            {
                codeString = codeString + (string)methods[i, 1] + "\r\n";
            }

            // Compile the code if not already loaded.
            switch ((LanguageType)codeType)
            {
            case LanguageType.VB:
                loadedAssembly = ScriptEngine.GetVBAssembly(codeString);
                break;
            default:
                loadedAssembly = ScriptEngine.GetCSharpAssembly(codeString);
                break;
            }


            // Execute method.
            // Assume that method we are trying to run and it's parameters are all public.
            if (!loadedAssembly.HasErrors)
            {
                // Create parameter object.
                var objectParams = new object[parameters.GetLength(0)];

                // Column 0 of each parameter row holds the value, and column 1 holds the .NET type
                // name that decides how the value is converted.
                for (var i = 0; i < parameters.GetLength(0); i++)
                {
                    var dataType = (string)parameters[i, 1];
                    // An empty type name in any row discards every converted value and passes a
                    // null argument array. Reflection accepts that only for a method without
                    // parameters.
                    if (dataType == string.Empty)
                    {
                        objectParams = null;
                        break;
                    }

                    // "ValueType" passes the value through as received. Example: a row {42,
                    // "ValueType"} passes 42 unchanged.
                    if (dataType != "ValueType")
                    {
                        // Type.GetType needs an assembly-qualified name unless the type is in
                        // mscorlib or this assembly. An unresolved name returns null and is
                        // reported below.
                        var type = System.Type.GetType(dataType);

                        if (type != null)
                        {
                            // The type needs a public constructor that takes exactly one object.
                            // The raw value is passed to it, and the new object becomes the
                            // argument.
                            var constructor = type.GetConstructor(new[] { typeof(object) });
                            if (constructor != null)
                            {
                                var strongTypedValue = constructor.Invoke(new[] { parameters[i, 0] });
                                objectParams[i] = strongTypedValue;
                            }
                            else
                            {
                                throw new Exception(string.Format("No constructor that accepts 1 parameter of type 'object' was found for Type '{0}'.", dataType));
                            }
                        }
                        else
                        {
                            throw new Exception(string.Format("Data type '{0}', was not found.", dataType));
                        }
                    }
                    else
                    {
                        objectParams[i] = parameters[i, 0];
                    }
                }

                // A missing method, or an exception thrown by it, is reported by
                // InvokeMethodOfAssembly.
                return this.InvokeMethodOfAssembly(loadedAssembly, "InMemoryAssembly.InMemoryClass", methodName, objectParams);
            }

            // Reached only when compilation failed; the exception text holds one mapped line per
            // compiler message.
            var errorString = this.GetErrorString(loadedAssembly, codeType, methods);
            throw new Exception(errorString);
        }
        
        // Gets a wrapped C# *.prg in a assembly compiled.
        private static DotNetAssembly GetCSharpAssembly(string codeString)
        {
            // The wrapped source is the preamble, the joined methods, an extra '\n', then the
            // helpers and closing braces. The whole text, not just the script, is hashed for the
            // cache.
            var sb = new StringBuilder(CSharpPreCode);
            sb.Append(codeString + "\n");
            sb.Append(CSharpPostCode);

            var csc = new CSharpCodeProvider();

            return GetDotNetAssembly(sb, csc);
        }

        // Gets a wrapped VB *.prg in a compiled assembly. 
        private static DotNetAssembly GetVBAssembly(string codeString)
        {
            var sb = new StringBuilder(VBPreCode);
            sb.Append(codeString + "\n");
            sb.Append(VBPostCode);

            // Same layout as the C# path. Because the wrappers differ, the same script text
            // compiled as VB and as C# produces different cache keys.
            var vbc = new VBCodeProvider();

            return GetDotNetAssembly(sb, vbc);
        }

        /// <summary>
        /// Gets the .NET assembly.
        /// </summary>
        /// <param name="stringBuilder">The string builder.</param>
        /// <param name="codeDomProvider">The code dom provider.</param>
        private static DotNetAssembly GetDotNetAssembly(StringBuilder stringBuilder, CodeDomProvider codeDomProvider)
        {
            var codeString = stringBuilder.ToString();
            // Looks up a previous compile by the MD5 digest of the complete wrapped source.
            var currentAssembly = DotNetAssemblies.Find(tmpassembly => tmpassembly.AssemblyHash.Equals(GetMessageDigestMD5(codeString)));

            if (currentAssembly == null)
            {
                var retAssembly = new DotNetAssembly();
                var cp = new CompilerParameters();
                // Only these four DLLs are referenced on this path; RunMethodFromFullCode takes
                // its DLL list from the code instead.
                cp.ReferencedAssemblies.Add("System.dll");
                cp.ReferencedAssemblies.Add("System.Data.dll");
                cp.ReferencedAssemblies.Add("System.Windows.Forms.dll");
                cp.ReferencedAssemblies.Add("System.Xml.dll");
                // Compiles to an in-memory library without debug information, and warnings do not
                // fail the compile.
                cp.GenerateInMemory = true;
                cp.GenerateExecutable = false;
                cp.IncludeDebugInformation = false;
                cp.TreatWarningsAsErrors = false;
                cp.CompilerOptions = "/t:library";

                var cr = codeDomProvider.CompileAssemblyFromSource(cp, codeString);

                // On failure every compiler message, warnings included, is copied so
                // GetErrorString can map each one; CompiledAssembly stays null.
                if (cr.Errors.HasErrors)
                {
                    retAssembly.HasErrors = true;
                    retAssembly.Errors = new ErrorDetails[cr.Errors.Count];

                    for (var c = 0; c < cr.Errors.Count; c++)
                    {
                        retAssembly.Errors[c] = new ErrorDetails(cr.Errors[c]);
                    }
                }
                else
                {
                    retAssembly.CompiledAssembly = cr.CompiledAssembly;
                    retAssembly.AssemblyHash = GetMessageDigestMD5(codeString);
                }

                // Each new compile is appended to the shared list whether it succeeded or not;
                // only a successful one gets a hash. No member removes entries.
                DotNetAssemblies.Add(retAssembly);

                return retAssembly;
            }

            return currentAssembly;
        }

        /// <summary>
        /// Gets the message digest MD5.
        /// </summary>
        /// <param name="codeString">The code string.</param>
        /// <returns></returns>
        private static string GetMessageDigestMD5(string codeString)
        {
            // Returns the 16-byte MD5 of the UTF-8 text as a 24-character Base64 string, used here
            // only as the cache key.
            Byte[] codeBytes = Encoding.UTF8.GetBytes(codeString);
            Byte[] encodedcodeBytes = MD5.Create().ComputeHash(codeBytes);

            return Convert.ToBase64String(encodedcodeBytes);
        }

        /// <summary>
        /// Gets the loaded assemblies.
        /// </summary>
        /// <returns></returns>
        public string GetLoadedAssemblies()
        {
            var assemblies = new StringBuilder();
            // Lists the full name of each assembly loaded in the current AppDomain, each followed
            // by '\n'.
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < loadedAssemblies.Length; i++)
            {
                assemblies.Append(loadedAssemblies[i].FullName + "\n");
            }

            return assemblies.ToString();
        }

        /// <summary>
        /// Runs the method from full code.
        /// </summary>
        /// <param name="codeString">The code string.</param>
        /// <param name="codeType">Type of the code.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public object RunMethodFromFullCode(string codeString, int codeType, string typeName, string methodName, object[] parameters)
        {
            // Always compiles as C#, because codeType is not read here. The source is not wrapped,
            // so the caller names the type and the method.
            var assembly = ScriptEngine.GetCSharpAssemblyFromFullCode(codeString);
            // The full-code path fills Errors but never sets HasErrors, so success is judged by
            // Errors being null or empty.
            if (assembly.Errors == null || assembly.Errors.Length == 0)
            {
                return this.InvokeMethodOfAssembly(assembly, typeName, methodName, parameters);
            }

            // Only the first compiler message is kept on this path, so only its text is reported.
            throw new Exception("Error Compiling: " + assembly.Errors[0].ErrorText);
        }

        // Return a compiled assembly of a code file passed in.
        private static DotNetAssembly GetCSharpAssemblyFromFullCode(string codeString)
        {
            string[] requiredDLLs;
            // A first line starting with "//" lists the referenced DLLs separated by ';'. The line
            // may end in "\r\n" or "\n". Code shorter than two characters makes Substring throw.
            if (codeString.Substring(0, 2) == "//")
            {
                // Example: a first line "//System.dll;System.Xml.dll\r\n" gives
                // "System.dll;System.Xml.dll", a word count of 2, and the two names through
                // GetWordNum. The line stays in the source and compiles as a comment.
                var requiredAssemblies = codeString.Substring(2, codeString.IndexOf("\n") - 2).TrimEnd('\r');
                requiredDLLs = new string[VFPStrings.GetWordCount(requiredAssemblies, ';')];

                for (var i = 0; i < requiredDLLs.Length; i++)
                {
                    requiredDLLs[i] = VFPStrings.GetWordNum(requiredAssemblies, i + 1, ';');
                }
            }
            else
            {
                // Without that line, no DLL list is passed to CompilerParameters.
                requiredDLLs = null;
            }

            var csc = new CSharpCodeProvider();

            return ScriptEngine.GetDotNetAssemblyFromFullCode(codeString, requiredDLLs, csc);
        }

        /// <summary>
        /// Gets the .NET assembly from full code.
        /// </summary>
        /// <param name="codeString">The code string.</param>
        /// <param name="requiredDlls">The required DLLs.</param>
        /// <param name="codeDomProvider">The code dom provider.</param>
        private static DotNetAssembly GetDotNetAssemblyFromFullCode(string codeString, string[] requiredDlls, CodeDomProvider codeDomProvider)
        {
            // Shares the cache with the wrapped path. The key is the MD5 of the code exactly as
            // passed, DLL comment line included.
            var currentAssembly = DotNetAssemblies.Find(tmpassembly => tmpassembly.AssemblyHash.Equals(GetMessageDigestMD5(codeString)));

            if (currentAssembly == null)
            {
                var retAssembly = new DotNetAssembly();
                // Unlike GetDotNetAssembly, only the listed DLLs are referenced, and
                // TreatWarningsAsErrors keeps its default.
                var cp = new CompilerParameters(requiredDlls);
                cp.GenerateInMemory = true;
                cp.GenerateExecutable = false;
                cp.IncludeDebugInformation = false;
                cp.CompilerOptions = "/t:library";

                var cr = codeDomProvider.CompileAssemblyFromSource(cp, codeString);

                // Only errors fail the compile, as in GetDotNetAssembly. Only the first diagnostic
                // is kept.
                if (cr.Errors.HasErrors)
                {
                    retAssembly.Errors = new[] { new ErrorDetails(cr.Errors[0]) };
                }
                else
                {
                    retAssembly.CompiledAssembly = cr.CompiledAssembly;
                    retAssembly.AssemblyHash = GetMessageDigestMD5(codeString);
                }

                DotNetAssemblies.Add(retAssembly);
                return retAssembly;
            }

            return currentAssembly;
        }
    }


    /// <summary>
    /// Summary description for ErrorDetails.
    /// </summary>
    internal class ErrorDetails : CompilerError
    {
        /// <summary>
        /// Name from the methods row whose line range holds the error, set by GetErrorDetails;
        /// stays empty when no row matches.
        /// </summary>
        public string ErrorMethod { get; set; }
        /// <summary>
        /// 1-based line within that method, or 0 when no method was matched.
        /// </summary>
        public int ScriptLine { get; set; }

        /// <summary>
        /// Copies file, line, column, number and text from the compiler message. Line keeps the
        /// wrapped-source line, and ScriptLine receives the mapped one.
        /// </summary>
        public ErrorDetails(CompilerError error)
            : base(error.FileName, error.Line, error.Column, error.ErrorNumber, error.ErrorText)
        {
            ErrorMethod = string.Empty;
            ScriptLine = 0;
        }
    }

    /// <summary>
    /// Summary description for DotNetAssembly.
    /// </summary>
    internal class DotNetAssembly
    {
        /// <summary>
        /// Null after a successful compile. On the wrapped path it holds every compiler message; on
        /// the full-code path it holds only the first.
        /// </summary>
        public ErrorDetails[] Errors;
        /// <summary>
        /// MD5 digest of the compiled source, set only on success and compared by both cache
        /// lookups.
        /// </summary>
        public string AssemblyHash = string.Empty;
        /// <summary>
        /// Null when compilation failed.
        /// </summary>
        public Assembly CompiledAssembly = null;
        /// <summary>
        /// Set only by GetDotNetAssembly; the full-code path leaves it false even when Errors is
        /// filled.
        /// </summary>
        public bool HasErrors = false;
    }
}
