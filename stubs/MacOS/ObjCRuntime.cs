// Stand-in for the Objective-C runtime bindings: a handle names no native object here.
using System;

namespace ObjCRuntime
{
	public readonly struct NativeHandle
	{
		public NativeHandle(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }
	}
}
