/*
 * Declares the six late-bound methods ScriptEngine exposes to COM clients; each fixed DispId is
 * the number IDispatch callers use to reach that method.
 */
using System.Runtime.InteropServices;

namespace DotNetScript
{
    /// <summary>
    /// Interface for methods that are exposed to Visual FoxPro.
    /// </summary>
    [GuidAttribute("3931DE43-20E3-41B5-BF4D-00CE7CC15ACC"),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface ICOMMethods
	{
        /// <summary>
        /// Each row of methods holds a method name in column 0 and its code text in column 1.
        /// </summary>
        [DispId(1)]
        object RunCode(object[,] methods, int codeType, string methodName, object[,] parameters);

        [DispId(2)]
        string GetLoadedAssemblies();

        [DispId(3)]
        object RunMethodFromFullCode(string codeString, int codeType, string typeName, string methodName, object[] parameters);

        [DispId(4)]
        bool Test(object[,] methods, int codeType, string methodName, int numParameters, object[] parameterTypes);

        [DispId(5)]
        string GetValidIdentifier(string name, int codeType);

        [DispId(6)]
        bool IsValidIdentifier(string name, int codeType);
	}
}
