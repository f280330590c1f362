using System;
using System.Threading;
using GateApiNET;

namespace Example
{
	/// <summary>
	/// Writes each line of standard input to the gate on the name given, and prints each item that a
	/// second connection on that name receives.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			SemaphoreSlim arrived = new SemaphoreSlim(0);
			int written = 0;
			String line;
			Simple reader = new Simple();
			Simple writer = new Simple();
			reader.OnRead += delegate(String Data)
			{
				Console.WriteLine(Data);
				arrived.Release();
			};
			reader.StartGpsGate();
			reader.Open(args[0]);
			writer.Open(args[0]);
			while((line = Console.ReadLine()) != null)
			{
				writer.Write(line);
				written++;
			}
			for(; written > 0; written--)
			{
				arrived.Wait();
			}
			reader.Close();
			writer.Close();
			reader.Dispose();
			writer.Dispose();
		}
	}
}
