using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GateApiNET.Tests
{
	/// <summary>
	/// The gate is process-wide: each test has its own name and closes every Simple it opened.
	/// </summary>
	public class SimpleTests
	{
		private const String ERROR_PATTERN = @"^\[-?[1-9][0-9]*\] \S";

		[Fact]
		public void ConvertsOneCharPerByte()
		{
			byte[] bytes = { 0x41, 0x0A, 0xE9 };
			Assert.Equal("A\n\u00E9", Simple.ByteArrayToString(bytes));
			Assert.Equal(bytes, Simple.StringToByteArray("A\n\u00E9"));
		}

		[Fact]
		public void DeliversWrittenLinesInOrderUntilClosed()
		{
			BlockingCollection<String> received = new BlockingCollection<String>();
			String item;
			using(Simple reader = new Simple())
			using(Simple writer = new Simple())
			{
				reader.OnRead += delegate(String Data)
				{
					// A slow handler: a second worker would deliver the next line first.
					if(Data == "$GPGSV,4")
					{
						Thread.Sleep(200);
					}
					received.Add(Data);
				};
				reader.StartGpsGate();
				reader.Open("worker");
				writer.Open("worker");
				try
				{
					writer.Write("$GPGGA,1");
					writer.Write("$GPRMC,2");
					Assert.True(received.TryTake(out item, 5000));
					Assert.Equal("$GPGGA,1", item);
					Assert.True(received.TryTake(out item, 5000));
					Assert.Equal("$GPRMC,2", item);
					reader.Close();
					writer.Write("$GPGSV,3");
					Assert.False(received.TryTake(out item, 300));
					// Open again, twice: one worker delivers, in order, until Dispose stops it.
					reader.Open("worker");
					reader.Open("worker");
					writer.Write("$GPGSV,4");
					writer.Write("$GPGSV,5");
					Assert.True(received.TryTake(out item, 5000));
					Assert.Equal("$GPGSV,4", item);
					Assert.True(received.TryTake(out item, 5000));
					reader.Dispose();
					Assert.False(received.TryTake(out item, 300));
				}
				finally
				{
					reader.Close();
					writer.Close();
				}
			}
		}

		[Fact]
		public void RaisesOnReadOnTheParentsThread()
		{
			BlockingCollection<int> received = new BlockingCollection<int>();
			ManualResetEvent created = new ManualResetEvent(false);
			Form form = new Form();
			int form_thread = 0;
			int thread;
			Thread ui = new Thread(delegate()
			{
				form_thread = Thread.CurrentThread.ManagedThreadId;
				// Under Mono, Invoke before the handle is fully made runs on the caller's thread.
				IntPtr handle = form.Handle;
				created.Set();
				Application.Run(form);
			});
			ui.Start();
			Assert.True(created.WaitOne(10000));
			using(Simple reader = new Simple())
			using(Simple writer = new Simple())
			{
				reader.Parent = form;
				reader.OnRead += delegate { received.Add(Thread.CurrentThread.ManagedThreadId); };
				reader.StartGpsGate();
				reader.Open("parent");
				writer.Open("parent");
				try
				{
					writer.Write("$GPGGA,1");
					Assert.True(received.TryTake(out thread, 5000));
					Assert.Equal(form_thread, thread);
					// Data that arrives after the parent is closed is dropped, and the worker lives on.
					form.Invoke(new MethodInvoker(form.Close));
					ui.Join();
					writer.Write("$GPRMC,2");
					Assert.False(received.TryTake(out thread, 300));
					reader.Parent = null;
					writer.Write("$GPGSV,3");
					Assert.True(received.TryTake(out thread, 5000));
				}
				finally
				{
					reader.Close();
					writer.Close();
					if(ui.IsAlive)
					{
						form.Invoke(new MethodInvoker(form.Close));
						ui.Join();
					}
				}
			}
		}

		[Fact]
		public void NativeErrorsThrowNumberAndDescription()
		{
			using(Simple simple = new Simple())
			{
				simple.StartGpsGate();
				Assert.Matches(ERROR_PATTERN, Assert.Throws<Exception>(() => simple.Open("")).Message);
				Assert.Matches(ERROR_PATTERN, Assert.Throws<Exception>(() => simple.Write("$GPGGA,1")).Message);
			}
		}

		[Fact]
		public void RegistrationIsRefused()
		{
			Registry registry = new Registry();
			Assert.Matches(ERROR_PATTERN, Assert.Throws<Exception>(() => registry.Reg("e", "k", 1)).Message);
			registry.Dispose();
		}
	}
}
