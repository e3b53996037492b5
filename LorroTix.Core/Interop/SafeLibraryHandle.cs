using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LorroTix.Core.Interop
{
	/// <summary>
	/// A native library loaded by name, with its exports bound as delegates. Windows only: where
	/// kernel32 is missing, the constructor throws.
	/// </summary>
	public abstract class SafeLibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr LoadLibrary(string fileName);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
		private static extern IntPtr GetProcAddress(SafeLibraryHandle module, string procName);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool FreeLibrary(IntPtr module);

		protected SafeLibraryHandle(string libraryName)
			: base(true)
		{
			SetHandle(LoadLibrary(libraryName));
			if (IsInvalid)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		public bool IsDisposed
		{
			get { return IsClosed; }
		}

		/// <summary>
		/// Binds the export <paramref name="name"/>; a missing export throws a
		/// <see cref="Win32Exception"/> with the last error.
		/// </summary>
		protected T GetFunctionDelegate<T>(string name) where T : class
		{
			IntPtr function = GetProcAddress(this, name);
			if (function == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			return Marshal.GetDelegateForFunctionPointer(function, typeof(T)) as T;
		}

		protected override bool ReleaseHandle()
		{
			return FreeLibrary(handle);
		}
	}
}
