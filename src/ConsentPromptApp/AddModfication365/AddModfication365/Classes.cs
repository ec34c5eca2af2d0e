// The program's classes, sized to the highest offset Module1 uses, and the C++/CLI module support.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Fields are reached only by byte offsets from pointers, so each Size must cover the highest
/// offset used plus its width. The sheet writes an int at +23900, hence 23904, and
/// CRegistryHandling reads pointers at +4 and +8, hence 12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 23904)] internal struct CAddModif365Sheet { }
[StructLayout(LayoutKind.Sequential, Size = 7088)] internal struct CGlobalAdminInfo { }
[StructLayout(LayoutKind.Sequential, Size = 6352)] internal struct CObjectsToAudit { }
[StructLayout(LayoutKind.Sequential, Size = 11840)] internal struct CSpObject { }
[StructLayout(LayoutKind.Sequential, Size = 18768)] internal struct CMailboxesToAudit { }
[StructLayout(LayoutKind.Sequential, Size = 1888)] internal struct CAuditDatabaseInfo { }
[StructLayout(LayoutKind.Sequential, Size = 484)] internal struct CMainDlg { }
[StructLayout(LayoutKind.Sequential, Size = 520)] internal struct CWaitProcess { }
[StructLayout(LayoutKind.Sequential, Size = 484)] internal struct CErrorSitesDlg { }
[StructLayout(LayoutKind.Sequential, Size = 484)] internal struct CDialogModernAuthHelp { }
[StructLayout(LayoutKind.Sequential, Size = 3176)] internal struct CArchiveScheduleWeekly { }
[StructLayout(LayoutKind.Sequential, Size = 484)] internal struct CArchiveScheduleMonthly { }
[StructLayout(LayoutKind.Sequential, Size = 484)] internal struct CBanner { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct CRegistryHandling { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CWebHookHandler { }
internal struct CBCGPGridClassSelection { }
internal struct CBCGPClassGridCheckItem { }

// +168 size, +172 next block, +176 first block, +184 playing, +188 stop, +220 thread, +236 data
[StructLayout(LayoutKind.Sequential, Size = 240)]
internal struct CChilyGIF
{
	/// <summary>
	/// BadStream is 0, so a zeroed value reads as a bad stream.
	/// </summary>
	internal enum GIFBlockTypes { BadStream, Application, Comment, GraphicControl, PlainText, Image, Trailer }
}

internal class ModuleLoadException : Exception
{
	internal ModuleLoadException(string message) : base(message) { }
	internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Carries a second exception in NestedException besides the inner one.
/// </summary>
internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
	internal Exception NestedException { get; }

	internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
		: base(message, innerException) => NestedException = nestedException;
}

// runs its handlers, last first, at exit
internal class ModuleUninitializer
{
	/// <summary>
	/// Created before the field is first used; its constructor subscribes to ProcessExit, so the
	/// handlers run when the process exits.
	/// </summary>
	internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
	readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

	ModuleUninitializer() => AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;

	internal void AddHandler(EventHandler handler)
	{
		// Locked because registration and the exit run may happen on different threads.
		lock (handlers) handlers.Push(handler);
	}

	internal void SingletonDomainUnload(object source, EventArgs arguments)
	{
		// Each handler is popped before it runs, so it runs once. The lock is reentrant, so a
		// handler that registers another on this thread gets it run in the same loop.
		lock (handlers) while (handlers.TryPop(out var handler)) handler(source, arguments);
	}
}
