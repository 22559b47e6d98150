// Stand-in of the Xamarin.Android host: the Java.Lang, Java.IO, Java.Interop and Java.Lang.Reflect types the app uses.
using System;

namespace Java.Lang
{
	public partial class Object : IDisposable
	{
		/// <summary>
		/// Dispose does nothing in this stub, whereas Xamarin's Java.Lang.Object releases its
		/// reference to the Java peer.
		/// </summary>
		public virtual void Dispose()
		{
		}
	}

	public partial interface ICharSequence
	{
		string ToString();
	}

	public sealed partial class String : Object, ICharSequence
	{
		private string m_sValue;

		public String(string sValue)
		{
			m_sValue = sValue;
		}

		public override string ToString()
		{
			return m_sValue;
		}
	}

	public partial class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string sMessage) : base(sMessage) { }
	}

	public partial class Exception : Throwable
	{
		public Exception() { }
		public Exception(string sMessage) : base(sMessage) { }
	}

	public partial class RuntimeException : Exception
	{
		public RuntimeException() { }
		public RuntimeException(string sMessage) : base(sMessage) { }
	}

	public static partial class JavaSystem
	{
		public static long CurrentTimeMillis()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}
	}
}

namespace Java.Lang.Reflect
{
	public partial class Modifier : Java.Lang.Object
	{
	}
}

namespace Java.Interop
{
	public static partial class JavaObjectExtensions
	{
	}
}

namespace Java.IO
{
	public partial class File : Java.Lang.Object
	{
		private string m_sPath;

		public File(string sPath)
		{
			m_sPath = sPath;
		}

		public string Path { get { return m_sPath; } }
		public string AbsolutePath { get { return System.IO.Path.GetFullPath(m_sPath); } }

		public override string ToString()
		{
			return m_sPath;
		}
	}
}
