/*
 * Builds C# and VB method sources and argument rows, hands them to one engine through its
 * interface, and prints each call's result under a label, ending with the list of loaded
 * assemblies.
 */
using System;
using DotNetScript;

namespace Example
{
    // Plays the Visual FoxPro program's part: it creates DotNetScript.ScriptEngine, fills the
    // two-column arrays as the FoxPro caller does, and calls each ICOMMethods member once.
    public static class Program
    {
        public static void Main()
        {
            ICOMMethods engine = new ScriptEngine();

            // Each row pairs a method name with that method's source alone, with no class or
            // namespace around it.
            var csharpMethods = new object[,]
            {
                { "Add", "public static int Add(int a, int b){ return a+b; }" },
                { "Greet", "public static string Greet(string name)\r\n{ return \"Hello, \" + name; }" },
            };
            var vbMethods = new object[,]
            {
                { "Multiply", "Public Shared Function Multiply(a As Integer, b As Integer) As Integer\r\nReturn a * b\r\nEnd Function" },
            };
            // Both RunCode calls share these rows, each a value plus the marker ValueType, so Add
            // prints 13 (6 + 7) and Multiply prints 42 (6 * 7).
            var parameters = new object[,] { { 6, "ValueType" }, { 7, "ValueType" } };
            // Unlike the rows above, this is a whole compilation unit, so the call names its type
            // Demo.Xml and method Root; "<order/>" should print order.
            var fullCode = "//System.Xml.dll\r\nusing System.Xml;\r\nnamespace Demo { public class Xml { public static string Root(string xml){ var d = new XmlDocument(); d.LoadXml(xml); return d.DocumentElement.Name; } } }";

            Console.WriteLine("RunCode (C#): " + engine.RunCode(csharpMethods, 1, "Add", parameters));
            Console.WriteLine("RunCode (VB): " + engine.RunCode(vbMethods, 2, "Multiply", parameters));
            // Test returns a bool; 1 is the expected parameter count and the array lists type
            // names, which must match Greet's single string parameter.
            Console.WriteLine("Test: " + engine.Test(csharpMethods, 1, "Greet", 1, new object[] { "String" }));
            Console.WriteLine("RunMethodFromFullCode: " + engine.RunMethodFromFullCode(fullCode, 1, "Demo.Xml", "Root", new object[] { "<order/>" }));
            Console.WriteLine("GetValidIdentifier: " + engine.GetValidIdentifier("1 my-name", 1));
            Console.WriteLine("IsValidIdentifier: " + engine.IsValidIdentifier("class", 1));
            Console.Write("GetLoadedAssemblies:\n" + engine.GetLoadedAssemblies());
        }
    }
}
