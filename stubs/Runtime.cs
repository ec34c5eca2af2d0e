// Stand-in for the MSVC runtime, the STL, ATL and oleaut32, and for the 32-bit address space: one arena below 2 GB.
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace Native
{
	internal struct _variant_t { }
	internal struct _GUID { }
}

namespace std
{
	internal struct vector { }
	internal struct basic_string { }
	internal struct _Container_base0 { }
	internal struct error_code { }
	internal struct error_condition { }
	internal struct error_category { }
}

namespace ATL
{
	internal struct CStringT { }
	internal struct CSimpleStringT { }
	internal struct CComBSTR { }
	internal struct CRegKey { }
}

internal static unsafe class Arena
{
	const int Size = 256 << 20;
	[DllImport("libc")] static extern IntPtr mmap(IntPtr addr, nuint length, int prot, int flags, int fd, nint offset);
	static readonly byte* Base = Map();
	static int top;

	static byte* Map()
	{
		byte* p = (byte*)mmap(0x10000000, Size, 3, 0x22, -1, 0); // read/write, private anonymous
		if ((long)p <= 0 || (long)p + Size > int.MaxValue) throw new OutOfMemoryException("no memory below 2 GB");
		return p;
	}

	// malloc: zeroed, as the arena never reuses what is freed
	internal static void* Alloc(long n)
	{
		// Rounds each request up to a multiple of 8, so 13 takes 16. Past 256 MB it throws
		// OutOfMemoryException, where malloc would return null.
		int size = (int)((n + 7) & ~7), end = Interlocked.Add(ref top, size);
		if (end > Size) throw new OutOfMemoryException();
		return Base + end - size;
	}

	internal static char* Str(string s)
	{
		char* p = (char*)Alloc(s.Length * 2 + 2);
		s.AsSpan().CopyTo(new Span<char>(p, s.Length));
		return p;
	}

	internal static T* New<T>() where T : unmanaged => (T*)Alloc(sizeof(T));
}

internal unsafe partial class Module1
{
	static readonly char* EmptyString = Arena.Str("");

	// operator new[], operator delete[], operator delete: the arena keeps what is freed
	internal static void* NewArray(uint size) => Arena.Alloc(size);
	internal static void DeleteArray(void* memory) { }
	internal static void delete(int memory) { }

	// std::_Container_base0::_Orphan_all: empty in the real runtime too
	internal static void OrphanAll(std._Container_base0* b) { }

	// _atexit_m
	internal static void _atexit_m(delegate*<void> function)
	{
		IntPtr f = (IntPtr)function;
		ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => ((delegate*<void>)f)());
	}

	// AfxThrowInvalidArgException
	internal static void AfxThrowInvalidArgException() => throw new ArgumentException("Invalid argument.");

	// CSimpleStringT::operator PCXSTR
	internal static char* GetString(ATL.CSimpleStringT* b) => *(int*)b != 0 ? (char*)*(int*)b : EmptyString;

	// CStringT::Compare(PCXSTR), as wcscmp
	internal static int Compare(ATL.CStringT* b, char* psz)
	{
		if (psz == null) AfxThrowInvalidArgException();
		return string.CompareOrdinal(new string(GetString((ATL.CSimpleStringT*)b)), new string(psz));
	}

	// CStringT::operator=
	internal static void SetString(ATL.CStringT* b, string value) => *(int*)b = (int)Arena.Str(value);

	// std::string::_Tidy
	internal static void TidyString(std.basic_string* b, bool built, uint newSize)
	{
		if (built && *(uint*)((IntPtr)b + 20) >= 16u)
		{
			Buffer.MemoryCopy((void*)*(int*)b, b, 16, newSize);
		}
		*(uint*)((IntPtr)b + 20) = 15u;
		*(uint*)((IntPtr)b + 16) = newSize;
		*(sbyte*)((IntPtr)b + (int)newSize) = 0;
	}

	// std::string::assign(const char*, size_t)
	internal static std.basic_string* AssignString(std.basic_string* b, sbyte* _Ptr, uint count)
	{
		if (count > *(uint*)((IntPtr)b + 20))
		{
			TidyString(b, true, 0u);
			*(int*)b = (int)Arena.Alloc(count + 1);
			*(uint*)((IntPtr)b + 20) = count;
		}
		sbyte* data = *(uint*)((IntPtr)b + 20) >= 16u ? (sbyte*)*(int*)b : (sbyte*)b;
		Buffer.MemoryCopy(_Ptr, data, count, count);
		data[count] = 0;
		*(uint*)((IntPtr)b + 16) = count;
		return b;
	}

	// SysFreeString
	internal static void SysFreeString(int bstr) { }
}
