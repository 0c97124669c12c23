// Does the COM+ host's part for one call of a COM client: creates the class registered under the ProgId
// V8AccountManagement.Operator and calls the IOperator method named by the first argument, late-bound,
// with the other arguments converted to its parameter types.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace DrareRia.V8AccountManagement.Example
{
	static class Program
	{
		const string ProgId = "V8AccountManagement.Operator";

		static int Main(string[] args)
		{
			try
			{
				Type type = typeof(IOperator).Assembly.GetTypes().First(t =>
					t.GetCustomAttributes(typeof(ProgIdAttribute), false).Any(a => ((ProgIdAttribute)a).Value == ProgId));
				object component = Activator.CreateInstance(type);
				// By name on the component, as IDispatch finds it: the component is a context-bound object,
				// reached through its proxy.
				MethodInfo method = type.GetMethod(args[0]);
				if (method == null) throw new MissingMethodException(type.FullName, args[0]);
				ParameterInfo[] parameters = method.GetParameters();
				object[] values = new object[parameters.Length];
				for (int i = 0; i < parameters.Length; i++)
					values[i] = ToParameter(i + 1 < args.Length ? args[i + 1] : null, parameters[i].ParameterType);
				Print(method.Invoke(component, values));
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.GetBaseException().Message);
				return 1;
			}
			finally
			{
				// COM+ keeps its server process after a call: stay up while work the call started (the
				// new-user mail, sent with SendAsync) still runs on the thread pool, for at most five seconds.
				for (int waited = 0; waited < 5000 && BusyPoolThreads() > 0; waited += 50) Thread.Sleep(50);
			}
		}

		static int BusyPoolThreads()
		{
			int workers, ports, freeWorkers, freePorts;
			ThreadPool.GetMaxThreads(out workers, out ports);
			ThreadPool.GetAvailableThreads(out freeWorkers, out freePorts);
			return workers - freeWorkers + ports - freePorts;
		}

		/// <summary>string and object stay text, a string[] is given comma-separated.</summary>
		static object ToParameter(string text, Type type)
		{
			if (type == typeof(string[])) return String.IsNullOrEmpty(text) ? new string[0] : text.Split(',');
			if (type == typeof(int) || type == typeof(bool)) return Convert.ChangeType(text, type);
			return text;
		}

		static void Print(object result)
		{
			string[,] table = result as string[,];
			if (result is string[])
				foreach (string s in (string[])result) Console.WriteLine(s);
			else if (table != null)
				for (int i = 0; i < table.GetLength(0); i++)
					Console.WriteLine(String.Join("\t", Enumerable.Range(0, table.GetLength(1)).Select(j => table[i, j])));
			else if (result is byte[])
				Console.WriteLine(Convert.ToBase64String((byte[])result));
			else if (result != null)
				Console.WriteLine(result);
		}
	}
}
