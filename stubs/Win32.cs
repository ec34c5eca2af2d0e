// Stand-in for kernel32 and advapi32: handles, events, threads, INI files, and the registry as a folder tree (root:
// ADDMODIF365_REGISTRY, default ./registry), keys as folders, values as files of their bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Native;

internal unsafe partial class Module1
{
	static readonly Dictionary<int, object> handles = new();
	static int nextHandle = 0x100;

	static int NewHandle(object o)
	{
		lock (handles)
		{
			handles[nextHandle] = o;
			return nextHandle++;
		}
	}

	static object HandleObject(int h)
	{
		lock (handles) return handles.GetValueOrDefault(h);
	}

	// CloseHandle
	internal static int CloseHandle(int hObject)
	{
		lock (handles) return handles.Remove(hObject) ? 1 : 0;
	}

	// CreateEventW
	internal static int CreateEventW(void* lpEventAttributes, int bManualReset, int bInitialState, char* lpName) =>
		NewHandle(new EventWaitHandle(bInitialState != 0, (EventResetMode)(bManualReset != 0 ? 1 : 0)));

	// SetEvent
	internal static int SetEvent(int hEvent) => HandleObject(hEvent) is EventWaitHandle e && e.Set() ? 1 : 0;

	// CreateThread
	internal static int CreateThread(void* lpThreadAttributes, uint dwStackSize, delegate*<void*, uint> lpStartAddress,
		void* lpParameter, uint dwCreationFlags, uint* lpThreadId)
	{
		IntPtr start = (IntPtr)lpStartAddress, parameter = (IntPtr)lpParameter;
		var thread = new Thread(() => ((delegate*<void*, uint>)start)((void*)parameter)) { IsBackground = true };
		*lpThreadId = (uint)thread.ManagedThreadId;
		int h = NewHandle(thread);
		if ((dwCreationFlags & 4u) == 0) thread.Start();
		return h;
	}

	// ResumeThread
	internal static uint ResumeThread(int hThread)
	{
		(HandleObject(hThread) as Thread)?.Start();
		// Always reports a previous suspend count of 1. Windows returns the thread's actual
		// previous count, which is 0 for a thread that was never suspended.
		return 1u;
	}

	static string KeyPath(HKEY__* hKey, char* subKey)
	{
		string key = (uint)hKey == 0x80000001u
			? Path.Combine(Environment.GetEnvironmentVariable("ADDMODIF365_REGISTRY") ?? "registry", "HKEY_CURRENT_USER")
			: (string)HandleObject((int)hKey);
		return Path.Combine(key, new string(subKey).Replace('\\', '/'));
	}

	// RegCreateKeyW
	internal static int RegCreateKeyW(HKEY__* hKey, char* lpSubKey, HKEY__** phkResult)
	{
		try
		{
			*phkResult = (HKEY__*)NewHandle(Directory.CreateDirectory(KeyPath(hKey, lpSubKey)).FullName);
			return 0;
		}
		catch (IOException)
		{
			return 5;
		}
	}

	// RegSetValueExW
	internal static int RegSetValueExW(HKEY__* hKey, char* lpValueName, uint Reserved, uint dwType, byte* lpData, uint cbData)
	{
		// The dwType argument is dropped, so only the raw bytes are stored. The Windows registry
		// keeps each value's type alongside it.
		File.WriteAllBytes(KeyPath(hKey, lpValueName), new ReadOnlySpan<byte>(lpData, (int)cbData).ToArray());
		return 0;
	}

	// RegDeleteValueW
	internal static int RegDeleteValueW(HKEY__* hKey, char* lpValueName)
	{
		string value = KeyPath(hKey, lpValueName);
		if (!File.Exists(value)) return 2;
		File.Delete(value);
		return 0;
	}

	// RegDeleteKeyW
	internal static int RegDeleteKeyW(HKEY__* hKey, char* lpSubKey)
	{
		string key = KeyPath(hKey, lpSubKey);
		if (!Directory.Exists(key)) return 2;
		Directory.Delete(key, true);
		return 0;
	}

	// RegCloseKey
	internal static int RegCloseKey(HKEY__* hKey) => RegCloseKey((uint)hKey);
	internal static int RegCloseKey(uint hKey) => CloseHandle((int)hKey) != 0 ? 0 : 6;

	// lstrlenW
	internal static int lstrlenW(char* lpString) => lpString == null ? 0 : new string(lpString).Length;

	// WritePrivateProfileStringW: a null value deletes the entry, a null entry the section
	internal static int WritePrivateProfileStringW(char* lpAppName, char* lpKeyName, char* lpString, int lpFileName)
	{
		// A file name without a directory is resolved against the working directory here. Windows
		// looks for such a name in the Windows directory.
		string file = new string((char*)lpFileName), section = $"[{new string(lpAppName)}]";
		var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
		int start = lines.FindIndex(l => l.Trim().Equals(section, StringComparison.OrdinalIgnoreCase));
		int end = start < 0 ? -1 : lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
		if (end < 0) end = lines.Count;
		if (lpKeyName == null)
		{
			if (start >= 0) lines.RemoveRange(start, end - start);
		}
		else
		{
			string entry = new string(lpKeyName);
			int at = start < 0 ? -1 : lines.FindIndex(start + 1, end - start - 1,
				l => l.Split('=')[0].Trim().Equals(entry, StringComparison.OrdinalIgnoreCase));
			if (at >= 0) lines.RemoveAt(at);
			if (lpString != null && start < 0) lines.Add(section);
			if (lpString != null) lines.Insert(at >= 0 ? at : start < 0 ? lines.Count : end, $"{entry}={new string(lpString)}");
		}
		File.WriteAllLines(file, lines);
		return 1;
	}
}
