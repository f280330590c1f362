/*
 * Wraps a native library named by Misc.LIB_NAME through P/Invoke, keeping each native object as an
 * integer handle. Simple creates its object in the constructor and runs Error.m_check_err after
 * most native calls, which turns a nonzero native error number into an exception. Open starts a
 * background worker that blocks in Simple_Read, copies and frees each returned string, and raises
 * OnRead on the worker thread or, when Parent is set, on that control's thread through
 * CallbackWrapper and DoEvent. Registry follows the same create, error-check and dispose pattern
 * for a second native object.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GateApiNET
{
	/// <summary>
	/// Receives each value the worker reads; it is null when a read fails or returns no string.
	/// </summary>
	public delegate void OnRead(string Data);

	public class Simple: IDisposable
	{
		#region Private members
		
		/// <summary>
		/// Add and remove change this under the instance lock, and readers copy it to a local
		/// before invoking.
		/// </summary>
		private OnRead m_on_read;
		
		#region Dispose
		protected bool m_disposed = false;
		#endregion
		
		#region OnRead Handling
		/// <summary>
		/// When set, handlers run on this control's thread rather than on the worker.
		/// </summary>
		protected Control m_parent = null;
		#endregion
		
		#region API Internal private members
		protected int m_handle = 0; // pointer to api object
		#endregion
		
		private Error m_error = null;
		
		/// <summary>
		/// Set by Open only after its error check passes and cleared by Close; the worker reads it
		/// without taking the lock.
		/// </summary>
		private bool m_is_opened = false;
		
		/// <summary>
		/// Holds the running worker or null, and is changed only under lock(this).
		/// </summary>
		private Thread m_thread = null;
		
		#endregion

		#region API Internal DLL functions

		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_New")]
		private static extern int Simple_New();
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_Delete")]
		private static extern void Simple_Delete(int handle);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_GetErrHandle")]
		private static extern int Simple_GetErrHandle(int handle);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_StartGpsGate")]
		private static extern void Simple_StartGpsGate(int handle);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_Open", CharSet=CharSet.Unicode)]
		private static extern void Simple_Open(int handle, string Name);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_Close")]
		private static extern void Simple_Close(int handle);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_Write", CharSet=CharSet.Unicode)]
		private static extern void Simple_Write(int handle, string Data);
		
		/// <summary>
		/// On success the string comes back as a BSTR pointer that the caller frees with
		/// SysFreeString.
		/// </summary>
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_Read")]
		private static extern bool Simple_Read(int handle, int Timeout, ref IntPtr str);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Simple_DetachMode")]
		private static extern bool Simple_DetachMode(int handle, bool v);

		[DllImport("oleaut32.dll", EntryPoint="SysFreeString")]
		private static extern int SysFreeString(IntPtr bstr);
		#endregion
	

		public event OnRead OnRead
		{
			// Synchronized on an instance accessor locks this object, the same monitor used by
			// lock(this) in Open and in the worker.
			[MethodImpl(MethodImplOptions.Synchronized)]add{m_on_read += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]remove{m_on_read -= value;}
		}
		public Simple()
		{
			try
			{
				// Any exception from loading or calling the native library is replaced by a
				// generic installation message.
				m_handle = Simple_New();
			}
			catch (System.Exception )
			{
				throw( new Exception("GpsGate is not properly installed. Visit vendor.example/gpsgate for instructions on how to install it.") );
			}
	
			// The error object shares the native object's error handle and is checked after each
			// native call.
			m_error = new Error(Simple_GetErrHandle(m_handle));
		}
		~Simple()
		{
			Dispose(false);
		}
		#region Dispose
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// The native object is deleted at most once, and m_disposed is set on every call.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(!m_disposed)
			{
				// Close ends the worker's read before the native object is deleted, on both the
				// Dispose and finalizer paths. Managed references are cleared only when disposing.
				Close();
				Simple_Delete(m_handle); // delete object
				m_handle = 0;
				if(disposing)
				{
					m_error = null;
					m_parent = null;
				}
			}
			m_disposed = true;
		}
		private void m_check_disposed()
		{
			if(m_disposed)
			{
				throw( new ObjectDisposedException("Simple"));
			}
		}
		#endregion

		#region ByteArrayToString, StringToByteArray
		public static String ByteArrayToString(byte[] Data)
		{
			return( m_byte_array_to_string(Data, Data.Length) );
		}
		public static byte[] StringToByteArray(String Data)
		{
			return( m_string_to_byte_array(Data) );
		}
		/// <summary>
		/// Each byte becomes the char with the same code, so 0xE9 becomes 'é'; bytes_len must not
		/// exceed the array length.
		/// </summary>
		private static String m_byte_array_to_string(byte[] byte_arr, int bytes_len)
		{
			char [] str_arr = new char[bytes_len];
			for(int i = 0; i < bytes_len; i++)
			{
				str_arr[i] = (char)byte_arr[i];
			}
	
			return (new String(str_arr));
		}
		
		/// <summary>
		/// Each char keeps only its low 8 bits: 'A' (65) becomes 65, and U+0141 (321) also becomes
		/// 65.
		/// </summary>
		private static byte[] m_string_to_byte_array(String str)
		{
			int str_len = str.Length;
			int i;
			char [] str_c_arr = str.ToCharArray();
			byte [] byte_arr = new byte[str_len];
			for(i = 0; i < str_len; i++)
			{
				byte_arr[i] = (byte)str_c_arr[i];
			}
			return (byte_arr);
		}
		#endregion

		public void StartGpsGate()
		{
			Simple_StartGpsGate(m_handle);
			m_error.m_check_err();
		}
		
		public void Open(String Name)
		{
			// If the error check throws, m_is_opened stays unchanged and no worker is started.
			Simple_Open(m_handle, Name);
			m_error.m_check_err();
			m_is_opened = true;
			// A successful Open starts a worker thread unless one still runs; a worker that ends
			// clears m_thread under the same lock.
			lock(this)
			{
				if(m_thread == null)
				{
					m_thread = new Thread(new ThreadStart(m_worker_thread));
					m_thread.Start();
				}
			}
		}
		
		/// <summary>
		/// Close runs no error check, and clearing the flag first lets the worker stop at its next
		/// returned read.
		/// </summary>
		public void Close()
		{
			m_is_opened = false;
			Simple_Close(m_handle);
		}
		
		public void Write(String Data)
		{
			Simple_Write(m_handle, Data);
			m_error.m_check_err();
		}
		
		public Control Parent
		{
		    set { m_parent = value; }
		}
		/// <summary>
		/// Runs until a read returns while the object is closed, then clears m_thread so a later
		/// Open can start a new worker.
		/// </summary>
		private void m_worker_thread()
		{
			bool running = true;
			IntPtr str = IntPtr.Zero;
			bool read_ok = false;
			String data = null;
			CallbackWrapper cbw = null;
			
			while(running)
			{
				str = new IntPtr(0);
				read_ok = Simple_Read(m_handle, -1, ref str);
				if(read_ok && str != IntPtr.Zero)
				{
					// The native string is copied into a managed string before its BSTR is freed.
					data = Marshal.PtrToStringUni(str);
					SysFreeString(str);
				}
				else
				{
					data = null;
				}
				
				// The loop ends only when a read returns after Close has cleared the flag and no
				// Open has set it again. Close clears it before the native close, so data from that
				// last read is never delivered.
				if(m_is_opened)
				{
					if(m_parent != null)
					{
						cbw = new CallbackWrapper(this);
						cbw.Data = data;
						// Invoke is synchronous, so the worker waits until the handler has run on
						// the control's thread. A new wrapper per read keeps each value apart. A
						// parent that is closed and disposed runs no handler: that data is dropped.
						try
						{
							m_parent.Invoke(new EventHandler(cbw.ChangeToMainThread));
						}
						catch(InvalidOperationException) when(m_parent.IsDisposed)
						{
						}
						// Thread.Sleep necessary to give main thread time to react
						Thread.Sleep(0);
					}
					else
					{
						// Copying to a local keeps a concurrent remove from leaving a null
						// delegate between the test and the call.
						OnRead on_read = m_on_read;
						if(on_read != null)
						{
							on_read(data);
						}
					}
				}
				else
				{
					// Rechecking under the lock covers an Open that ran after the flag was read:
					// the worker then keeps running, and that Open saw m_thread set and started no
					// second thread.
					lock(this)
					{
						running = m_is_opened;
						if(!running)
						{
							m_thread = null;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Runs on the parent control's thread through CallbackWrapper and uses the same local copy
		/// of the handler list as the worker path.
		/// </summary>
		internal void DoEvent(CallbackWrapper wrapper)
		{
			OnRead on_read = m_on_read;
			if(on_read != null)
			{
				on_read(wrapper.Data);
			}
		}
		
	}
	
	#region Misc
	/// <summary>
	/// Supplies the library name for every DllImport here except SysFreeString in oleaut32.dll.
	/// </summary>
	internal class Misc
	{
		internal const String LIB_NAME = "GateApiCE";
		internal Misc(){}
	}
	#endregion
	/// <summary>
	/// Wraps a separate native object whose only operation is Reg; errors come back through its own
	/// error handle.
	/// </summary>
	public class Registry
	{
		#region Dispose
		protected bool m_disposed = false;
		#endregion

		#region API Internal private members
		protected int m_handle = 0; // pointer to api object
		#endregion
		
		private Error m_error = null;
	
		#region API Internal DLL functions

		[DllImport(Misc.LIB_NAME, EntryPoint="L_New")]
		private static extern int L_New();
		
		[DllImport(Misc.LIB_NAME, EntryPoint="L_Delete")]
		private static extern void L_Delete(int handle);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="L_GetErrHandle")]
		private static extern int L_GetErrHandle(int handle);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="L_Reg", CharSet=CharSet.Unicode)]
		private static extern void L_Reg(int handle, String E, String K, int D);
		#endregion

		public Registry()
		{
			try
			{
				m_handle = L_New();
			}
			catch (System.Exception )
			{
				throw( new Exception("GpsGate is not properly installed. Visit vendor.example/gpsgate for instructions on how to install it.") );
			}
	
			m_error = new Error(L_GetErrHandle(m_handle));
		}
		
		~Registry()
		{
			Dispose(false);
		}
		
		#region Dispose
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		protected virtual void Dispose(bool disposing)
		{
			if(!m_disposed)
			{
				L_Delete(m_handle); // delete object
				m_handle = 0;
				if(disposing)
				{
					m_error = null;
				}
			}
			m_disposed = true;
		}
		#endregion


		private void m_check_disposed()
		{
			if(m_disposed)
			{
				throw( new ObjectDisposedException("Registry"));
			}
		}

		/// <summary>
		/// Passes all three arguments unchanged to L_Reg and throws if the native error number is
		/// then nonzero.
		/// </summary>
		public void Reg(String E, String K, int D)
		{
			L_Reg(m_handle, E, K, D);
			m_error.m_check_err();
		}
	}

	#region CallbackWrapper
	/// <summary>
	/// Carries one read value to the control's thread; Simple creates a new wrapper for each read.
	/// </summary>
	internal class CallbackWrapper
	{
		internal String Data;
		private Simple m_parent;
		internal CallbackWrapper(Simple parent)
		{
			m_parent = parent;
		}
		
		internal void ChangeToMainThread(object o, EventArgs ea)
		{
			m_parent.DoEvent(this);
		}
	}
	#endregion

	
	internal class Error
	{
		private int m_error_handle = 0;
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Error_ErrNum")]
		private static extern short Error_ErrNum(int handle);
		
		[DllImport(Misc.LIB_NAME, EntryPoint="Error_ErrDesc")]
		private static extern void Error_ErrDesc(int handle, ref IntPtr msg);
		
		[DllImport("oleaut32.dll", EntryPoint="SysFreeString")]
		private static extern int SysFreeString(IntPtr bstr);
	
		internal Error(int handle)
		{
			m_error_handle = handle;
		}
	
		/// <summary>
		/// With error number 5 and description "x", this throws an exception whose message is "[5]
		/// x"; zero means success and nothing is thrown.
		/// </summary>
		internal void m_check_err()
		{
			short num;
			IntPtr pbtr;
			String desc;
			num = Error_ErrNum(m_error_handle);
			if(num != 0)
			{
				pbtr = new IntPtr(0);
				Error_ErrDesc(m_error_handle, ref pbtr);
				desc = Marshal.PtrToStringUni(pbtr);
				if(pbtr != IntPtr.Zero){
					SysFreeString(pbtr);
				}
				
				throw(new System.Exception("[" + num.ToString() + "] "  + desc));
			}
		}
	}
	
}
