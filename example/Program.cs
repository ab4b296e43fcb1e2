/*
 * Calls one public instance method of a new BRINENEXCard by name from the command line, converting
 * the remaining arguments to its parameter types, then prints the return value and the post-call
 * value of each ref or out parameter.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PeldaLin.Example
{
    /// <summary>
    /// 代替網頁：建立 BRINENEXCard，依名稱呼叫其公開方法並印出結果
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 第一個參數為方法名稱，其餘轉為該方法的參數型別；印出結果，再印出每個 ref / out 參數呼叫後的值
        /// </summary>
        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            // Overloads are matched by parameter count only, so an out parameter still needs a
            // placeholder argument.
            MethodInfo method = args.Length == 0 ? null : typeof(BRINENEXCard)
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == args[0] && m.GetParameters().Length == args.Length - 1);
            if (method == null)
            {
                Console.Error.WriteLine("用法：Example.exe 方法名稱 [參數...]");
                return 1;
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = parameters
                .Select(p => Convert.ChangeType(args[p.Position + 1], p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType))
                .ToArray();
            Console.WriteLine(method.Invoke(new BRINENEXCard(), values));
            // Invoke writes ref and out results back into values, so they are read from that
            // array.
            foreach (ParameterInfo p in parameters.Where(p => p.ParameterType.IsByRef))
            {
                Console.WriteLine(values[p.Position]);
            }
            return 0;
        }
    }
}
