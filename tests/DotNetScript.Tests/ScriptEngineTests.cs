/*
 * Exercises ScriptEngine through ICOMMethods: running C# and VB method snippets with typed
 * argument rows, checking a method's signature, compiling and running whole source files, making
 * identifiers valid, and listing loaded assemblies. Most checks pin the exact text of thrown
 * exceptions, which must be plain Exception instances because Assert.Throws matches the exact
 * type.
 */
using System;
using DotNetScript;
using Xunit;

namespace DotNetScript.Tests
{
    // ScriptEngine keeps its compiled assemblies in a static list, so all of its tests stay in this
    // one class and never run in parallel.
    public class ScriptEngineTests
    {
        /// <summary>
        /// Language codes passed as the second argument of every engine call: 1 selects C#, 2
        /// selects VB.
        /// </summary>
        private const int CSharp = 1;
        private const int VB = 2;

        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test gets its own
        /// ScriptEngine, though the static assembly list is still shared.
        /// </summary>
        private readonly ICOMMethods engine = new ScriptEngine();

        /// <summary>
        /// Sources use "\r\n" line breaks, which the line numbers in compile-error messages count
        /// within each script.
        /// </summary>
        private static readonly object[,] CSharpMethods =
        {
            { "Add", "public static int Add(int a, int b){ return a+b; }" },
            { "Hello", "public static string Hello()\r\n{ return \"Hello\"; }" },
        };

        private static readonly object[,] VBMethods =
        {
            { "Add", "Public Shared Function Add(a As Integer, b As Integer) As Integer\r\nReturn a + b\r\nEnd Function" },
            { "Twice", "Public Shared Function Twice(s As String) As String\r\nReturn s & s\r\nEnd Function" },
        };

        [Fact]
        public void RunCodeRunsAMethodOfTheScripts()
        {
            Assert.Equal(5, engine.RunCode(CSharpMethods, CSharp, "Add", new object[,] { { 2, "ValueType" }, { 3, "ValueType" } }));
            // Hello takes no parameters, yet a single row of two empty strings is passed; the test
            // expects that row to stand for no arguments.
            Assert.Equal("Hello", engine.RunCode(CSharpMethods, CSharp, "Hello", new object[,] { { "", "" } }));
        }

        [Fact]
        public void RunCodeWrapsAndChecksTypedParameters()
        {
            var methods = new object[,] { { "Unwrap", "public static object Unwrap(object o){ return ((System.Runtime.InteropServices.CurrencyWrapper)o).WrappedObject; }" } };
            // The second column names a type to wrap the value in: 1.5m becomes a CurrencyWrapper
            // built from it, and the script unwraps it back to 1.5m.
            Assert.Equal(1.5m, engine.RunCode(methods, CSharp, "Unwrap", new object[,] { { 1.5m, "System.Runtime.InteropServices.CurrencyWrapper" } }));

            var unknown = Assert.Throws<Exception>(() => engine.RunCode(methods, CSharp, "Unwrap", new object[,] { { 1, "No.Such.Type" } }));
            Assert.Equal("Data type 'No.Such.Type', was not found.", unknown.Message);
            // Int32 exists but has no constructor taking one object, so a type used for wrapping
            // must offer such a constructor.
            var noConstructor = Assert.Throws<Exception>(() => engine.RunCode(methods, CSharp, "Unwrap", new object[,] { { 1, "System.Int32" } }));
            Assert.Equal("No constructor that accepts 1 parameter of type 'object' was found for Type 'System.Int32'.", noConstructor.Message);
        }

        [Fact]
        public void RunCodeRunsAnInstanceMethod()
        {
            // The method is not static, and the test expects the engine to call it anyway: "ab"
            // doubled gives "abab".
            var methods = new object[,] { { "Twice", "public string Twice(string s){\r\nreturn s + s;\r\n}" } };
            Assert.Equal("abab", engine.RunCode(methods, CSharp, "Twice", new object[,] { { "ab", "ValueType" } }));
        }

        [Fact]
        public void CompileErrorsAreMappedToTheScriptAndItsLine()
        {
            // Add itself is valid; Broken's undefined y sits on its second line, so running Add
            // still fails because the scripts are compiled together.
            var methods = new object[,] { { "Add", CSharpMethods[0, 1] }, { "Broken", "public static int Broken()\r\n{ return y; }" } };
            var run = Assert.Throws<Exception>(() => engine.RunCode(methods, CSharp, "Add", new object[,] { { "", "" } }));
            Assert.StartsWith("Error on line 2 in script 'Broken': ", run.Message);
            var test = Assert.Throws<Exception>(() => engine.Test(methods, CSharp, "Add", 0, new object[0]));
            // Test reports the same compile error as RunCode, word for word.
            Assert.Equal(run.Message, test.Message);
        }

        [Fact]
        public void TestChecksTheMethodsSignature()
        {
            // Type names are matched ignoring case and surrounding spaces, so "int32" and " Int32
            // " both fit Add(int, int).
            Assert.True(engine.Test(CSharpMethods, CSharp, "Add", 2, new object[] { "int32", " Int32 " }));

            var count = Assert.Throws<Exception>(() => engine.Test(CSharpMethods, CSharp, "Add", 3, new object[] { "Int32", "Int32", "Int32" }));
            Assert.Equal("Invalid number of parameters. Method 'Add' requires 3 parameters but you listed 2 parameters.", count.Message);
            // The C# alias int does not match; only the framework name Int32 does.
            var type = Assert.Throws<Exception>(() => engine.Test(CSharpMethods, CSharp, "Add", 2, new object[] { "int", "Int32" }));
            Assert.Equal("Invalid parameter type. Parameter number 1 should be type of 'int' but is listed as type Int32.", type.Message);
            var name = Assert.Throws<Exception>(() => engine.Test(CSharpMethods, CSharp, "Sum", 2, new object[] { "Int32", "Int32" }));
            Assert.Equal("Your method must be called 'Sum'", name.Message);
        }

        [Fact]
        public void RunMethodFromFullCodeRunsTypeMethodWithItsReferences()
        {
            var code = "//System.Xml.dll\r\nusing System.Xml;\r\nnamespace N { public class C { public static string Root(string xml){ var d = new XmlDocument(); d.LoadXml(xml); return d.DocumentElement.Name; } } }";
            Assert.Equal("root", engine.RunMethodFromFullCode(code, CSharp, "N.C", "Root", new object[] { "<root/>" }));

            // A whole-file compile error uses the prefix "Error Compiling: " rather than a
            // per-script line, and null is passed when there are no arguments.
            var error = Assert.Throws<Exception>(() => engine.RunMethodFromFullCode("namespace N { public class D { int M() { return y; } } }", CSharp, "N.D", "M", null));
            Assert.StartsWith("Error Compiling: ", error.Message);
        }

        [Fact]
        public void RunMethodFromFullCodeRunsCodeWithWarnings()
        {
            // The unused local only raises a warning, which must not stop the code from running.
            var code = "using System; namespace N { public class C { public static string M(string s){ int unused; return s.ToUpper(); } } }";
            Assert.Equal("ABC", engine.RunMethodFromFullCode(code, CSharp, "N.C", "M", new object[] { "abc" }));
        }

        [Fact]
        public void IdentifiersAreCheckedAndMadeValid()
        {
            // The space and hyphen become underscores, and the leading digit gets an underscore
            // prefix: "1 my-name" gives "_1_my_name".
            Assert.Equal("_1_my_name", engine.GetValidIdentifier("1 my-name", CSharp));
            Assert.Equal("_class", engine.GetValidIdentifier("class", CSharp));
            Assert.Equal("myName", engine.GetValidIdentifier("myName", CSharp));
            Assert.False(engine.IsValidIdentifier("class", CSharp));
            Assert.True(engine.IsValidIdentifier("abc", CSharp));
            // VB keywords are matched without regard to case, so "Class" is rejected there while
            // C# rejects only "class".
            Assert.False(engine.IsValidIdentifier("Class", VB));
        }

        [Fact]
        public void GetLoadedAssembliesListsTheProcessAssemblies()
        {
            var assemblies = engine.GetLoadedAssemblies();
            // The trailing comma expects full assembly names, where a comma follows the simple
            // name.
            Assert.Contains("mscorlib,", assemblies);
            Assert.Contains("DotNetScript,", assemblies);
        }

        [Fact]
        public void VBScriptsRunAndTest()
        {
            Assert.Equal(5, engine.RunCode(VBMethods, VB, "Add", new object[,] { { 2, "ValueType" }, { 3, "ValueType" } }));
            Assert.True(engine.Test(VBMethods, VB, "Twice", 1, new object[] { "String" }));
        }

        [Fact]
        public void VBCompileErrorsAreMappedToTheScriptAndItsLine()
        {
            var methods = new object[,] { { "Add", VBMethods[0, 1] }, { "Broken", "Public Shared Function Broken() As Integer\r\nReturn y\r\nEnd Function" } };
            var error = Assert.Throws<Exception>(() => engine.RunCode(methods, VB, "Add", new object[,] { { "", "" } }));
            // Contains rather than StartsWith, so the VB message may carry text before this
            // prefix.
            Assert.Contains("Error on line 2 in script 'Broken': ", error.Message);
        }
    }
}
