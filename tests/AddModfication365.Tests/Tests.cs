/*
 * Tests the wizard program by replaying scripted window messages and then checking the shared
 * Windows table, the Screen output log and raw memory at fixed byte offsets inside the objects
 * behind windows. Each script line names a target handle, a message number, wParam, lParam and
 * optionally quoted text, and Run dispatches the lines in order. Start tears down the previous
 * run's top-level windows before starting a new one, so Handle lookups reach the current run. The
 * GIF, registry and runtime-helper tests call Module1 functions directly on memory allocated from
 * Arena.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Native;
using Xunit;
using static Desktop;
using static Module1;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test shares the static sheet field and the global window and screen state, which is why
/// the assembly turns off parallel test runs.
/// </summary>
public unsafe class Module1Tests
{
	static int sheet;

	/// <summary>
	/// The ToList snapshot lets Destroy remove entries from Windows without the loop enumerating a
	/// collection that is changing.
	/// </summary>
	static void Start(int mode = 0, int flag = 0)
	{
		foreach (var w in Windows.Values.Where(w => w.Parent == 0).ToList()) Destroy(w.Handle);
		Program.Start(mode, flag);
		sheet = Handle("CAddModif365Sheet");
	}

	/// <summary>
	/// Returns the last window of that class in Windows' enumeration order; Last throws if no such
	/// window exists.
	/// </summary>
	static int Handle(string cls) => Windows.Values.Last(w => w.Class == cls).Handle;
	static int Obj(int h) => (int)Windows[h].Obj;
	static void Feed(params string[] lines) => Run(new StringReader(string.Join("\n", lines)));
	/// <summary>
	/// Message 273 is WM_COMMAND, and 12324 (0x3024) is the property sheet's Next button id.
	/// </summary>
	static void Next(int times = 1) => Feed(Enumerable.Repeat($"{sheet} 273 12324 0", times).ToArray());
	static bool Shown(string line) { lock (Screen) return Screen.Contains(line); }
	static string Text(int member) => new string(GetString((ATL.CSimpleStringT*)member));

	/// <summary>
	/// Mode 0 steps through pages 1, 3, 5 and closes with Finish (12325, 0x3025). Mode 1 steps 1,
	/// 2, 3, 5 and closes with Cancel (2). Mode 2 wraps from page 4 back to 1. The empty case
	/// cancels at once.
	/// </summary>
	[Theory]
	[InlineData(0, "1 3 5", 12325)]
	[InlineData(1, "1 2 3 5", 2)]
	[InlineData(2, "1 2 3 4 1", 2)]
	[InlineData(0, "", 2)]
	public void NextFollowsTheModesJumpsAndCancelOrFinishClose(int mode, string pages, int button)
	{
		Start(mode);
		foreach (var page in pages.Split(' ', StringSplitOptions.RemoveEmptyEntries))
		{
			Next();
			Assert.Equal(int.Parse(page), Windows[sheet].Active);
		}
		Feed($"{sheet} 273 {button} 0");
		Assert.False(Windows.ContainsKey(sheet));
	}

	[Fact]
	public void PagesKeepTheirFieldsAcrossNextAndBack()
	{
		Start();
		int admin = Handle("CGlobalAdminInfo");
		// Message 12 is WM_SETTEXT, and the quoted value becomes the text of the admin page's
		// control 1050.
		Feed($"{Child(admin, 1050)} 12 0 \"admin@contoso.com\"");
		Next(2);
		int db = Handle("CAuditDatabaseInfo");
		Feed($"{Child(db, 1033)} 12 0 \"sql01\"", $"{Child(db, 1041)} 12 0 \"AuditDb\"");
		Next();
		// After leaving a page, the typed texts are expected in the CString members at these byte
		// offsets of the page objects.
		Assert.Equal(new[] { "sql01", "AuditDb", "admin@contoso.com" }, new[] { Obj(db) + 1856, Obj(db) + 1868, Obj(admin) + 500 }.Select(Text));
		// Controls 1004 and 1041 are backed by objects that sit inside their pages, at the given
		// offsets.
		Assert.Equal(new[] { Obj(admin) + 2448, Obj(db) + 496 }, new[] { Obj(Child(admin, 1004)), Obj(Child(db, 1041)) });
		SetString((ATL.CStringT*)(Obj(db) + 1856), "sql02");
		// 12323 (0x3023) is the Back button. Returning to the database page must copy the member
		// changed in memory back into edit 1033.
		Feed($"{sheet} 273 12323 0", $"{sheet} 273 12323 0");
		Assert.Equal("sql02", Windows[Child(db, 1033)].Text);
	}

	[Fact]
	public void EnterAndEscAreSwallowedAndAltF4Blocked()
	{
		Start();
		int admin = Handle("CGlobalAdminInfo"), main = Handle("CMainDlg"), wait = Handle("CWaitProcess"), errors = Handle("CErrorSitesDlg");
		// 256 is WM_KEYDOWN with Enter (13), 'A' (65) or Esc (27). 260 is WM_SYSKEYDOWN with F4
		// (115), the Alt+F4 chord.
		Feed($"{admin} 256 13 0", $"{admin} 256 65 0", $"{wait} 256 27 0", $"{main} 260 115 0", $"{wait} 260 115 0", $"{errors} 260 115 0");
		Assert.True(Shown($"{admin} message 256 13 swallowed") && Shown($"{admin} message 256 65 passed") && Shown($"{wait} message 256 27 swallowed"));
		// Alt+F4 leaves the main and wait dialogs open but closes the error-sites dialog.
		Assert.True(Windows.ContainsKey(main) && Windows.ContainsKey(wait) && !Windows.ContainsKey(errors));
		Next();
		// 274 is WM_SYSCOMMAND with SC_CLOSE (61536, 0xF060). The sheet must survive it, while the
		// main dialog closes.
		Feed($"{Handle("CObjectsToAudit")} 274 61536 0", $"{main} 261 115 0", $"{main} 274 61536 0");
		Assert.True(Windows.ContainsKey(sheet) && !Windows.ContainsKey(main));
	}

	[Fact]
	public void CredentialsAreDisabledAndEnabled()
	{
		Start();
		Next(2);
		int db = Handle("CAuditDatabaseInfo");
		// Sums the two flag bytes and the enabled states of controls 1036 and 1023. Windows
		// authentication must give 0 and SQL authentication 4.
		int State() => *(byte*)(Obj(db) + 1844) + *(byte*)(Obj(db) + 1876) + (Windows[Child(db, 1036)].Enabled ? 1 : 0) + (Windows[Child(db, 1023)].Enabled ? 1 : 0);
		Feed($"{db} 273 {IDC_WINDOWS_AUTHENTICATION} 0");
		Assert.Equal(0, State());
		Feed($"{db} 273 {IDC_SQL_AUTHENTICATION} 0");
		Assert.Equal(4, State());
	}

	[Fact]
	public void GlobalAdminInfoCountsEachFieldsChanges()
	{
		Start();
		int admin = Handle("CGlobalAdminInfo");
		Feed($"{Child(admin, 1050)} 12 0 \"a\"", $"{Child(admin, 1050)} 12 0 \"ab\"", $"{Child(admin, 1051)} 12 0 \"b\"", $"{Child(admin, 1061)} 12 0 \"c\"");
		// Two texts on control 1050 and one each on 1051 and 1061 are expected to give counters of
		// 4, 1 and 1 at these offsets.
		Assert.Equal(new[] { 4, 1, 1 }, new[] { 2428, 2432, 2436 }.Select(at => *(int*)(Obj(admin) + at)));
	}

	[Fact]
	public void MonthlyScheduleChecksAndUnchecksAllDays()
	{
		Start();
		int monthly = Handle("CArchiveScheduleMonthly");
		Feed($"{monthly} 273 {IDC_CHECK_ALL_DAYS} 0");
		// The 31 day checkboxes have ids 1048 to 1078.
		Assert.Equal(31, Enumerable.Range(1048, 31).Sum(id => Windows[Child(monthly, id)].Check));
		Feed($"{monthly} 273 {IDC_UNCHECK_ALL_DAYS} 0");
		Assert.Equal(0, Enumerable.Range(1048, 31).Sum(id => Windows[Child(monthly, id)].Check));
	}

	[Theory]
	[InlineData(0, true)]
	[InlineData(1, false)]
	public void SharePointPageSetsUpItsGrid(int flag, bool preset)
	{
		// Mode 1 reaches the SharePoint page after two Next presses. Flag 0 must add a second
		// header image and draw the grid, while flag 1 must not.
		Start(1, flag);
		Next(2);
		int page = Handle("CSpObject"), grid = Child(page, 1062);
		Assert.True(Obj(grid) == Obj(page) + 496 && Shown($"{grid} header 0 image 0") && Shown($"{Child(page, 1064)} image icon 135") && Shown($"{Child(page, 1063)} image icon 134"));
		Assert.Equal(preset, Shown($"{grid} header 0 image 1") && Shown($"{grid} draw grid"));
		// The message-map entries must point at these exact handler functions, compared by
		// address.
		Assert.Equal((IntPtr)(delegate*<CSpObject*, void>)&SpObjectOnClickFirst, SpObjectMessageMap()->lpEntries[0].pfn);
		Assert.Equal((IntPtr)(delegate*<CMailboxesToAudit*, void>)&MailboxesToAuditOnClickSecond, MailboxesToAuditMessageMap()->lpEntries[1].pfn);
		// Destroying the grid object must also remove its window from the table.
		DestroyGridClassSelection((CBCGPGridClassSelection*)Obj(grid));
		Assert.False(Windows.ContainsKey(grid));
	}

	[Fact]
	public void BannerPlaysUntilDestroyed()
	{
		Start();
		int gif = Obj(Handle("CChilyGIF"));
		// Polls for up to about three seconds (300 tries at 10 ms) because the frame is drawn
		// asynchronously.
		for (int i = 0; i < 300 && !Shown($"{Handle("CChilyGIF")} draw frame 1 at 61"); i++) Thread.Sleep(10);
		Assert.True(Shown($"{Handle("CChilyGIF")} draw frame 1 at 61") && *(int*)(gif + 184) == 1);
		// Message 2 is WM_DESTROY. Afterwards both fields of the GIF object, at offsets 184 and
		// 220, must be zero.
		Feed($"{Handle("CBanner")} 2 0 0");
		Assert.Equal(0, *(int*)(gif + 184) + *(int*)(gif + 220));
	}

	const string Frame = "21F90400000000002C0000000001000100000202440100";
	/// <summary>
	/// Built from the hex prefix, then Frame twice, then a final byte, so stepping is expected to
	/// report two blocks and then 0.
	/// </summary>
	static readonly byte[] Gif = Convert.FromHexString("47494638396101000100800000000000FFFFFF21FE0361626300" + Frame + Frame + "3B");

	/// <summary>
	/// Loads into an Arena-allocated object, so the GIF code runs without any window.
	/// </summary>
	static CChilyGIF* LoadGif(byte[] data)
	{
		var gif = Arena.New<CChilyGIF>();
		ChilyGifLoad(gif, data);
		return gif;
	}

	[Fact]
	public void GifBlocksAreSteppedFrameByFrame()
	{
		var gif = LoadGif(Gif);
		Assert.Equal(new[] { 1, 1, 0 }, new[] { SkipNextGraphicBlock(gif), SkipNextGraphicBlock(gif), SkipNextGraphicBlock(gif) });
		var bad = (byte[])Gif.Clone();
		bad[19] = 0x99;
		// Both a copy cut to 40 bytes and a copy with byte 19 altered must make stepping return 0.
		Assert.Equal(0, SkipNextGraphicBlock(LoadGif(Gif[..40])) + SkipNextGraphicBlock(LoadGif(bad)));
	}

	[Fact]
	public void DialogsCloseIgnoreCloseAndResize()
	{
		Start();
		int errors = Handle("CErrorSitesDlg"), wait = Handle("CWaitProcess"), help = Handle("CDialogModernAuthHelp");
		// Posting WM_CLOSE (16) must succeed, yet the wait dialog must stay open.
		Assert.Equal(1, WndPostMessage((CWnd*)Obj(wait), 16, 0, 0));
		// 273 with id 1 is IDOK, which closes the error-sites dialog. 5 is WM_SIZE, whose lParam
		// packs width 0x012C (300) in the low word and height 0x00C8 (200) in the high word.
		Feed($"{errors} 273 1 0", $"{help} 5 0 0x00C8012C");
		Assert.True(!Windows.ContainsKey(errors) && Windows.ContainsKey(wait) && Shown($"{help} size 300x200"));
	}

	[Fact]
	public void SettingsAreWrittenToTheRegistryOrAnIniFile()
	{
		string root = Directory.CreateTempSubdirectory().FullName, ini = Path.Combine(root, "a.ini");
		string section = Path.Combine(root, "HKEY_CURRENT_USER/Software/Contoso/AddModif365/AuditDatabase"), value = Path.Combine(section, "Server");
		// Points the registry folder tree at a temporary directory, so the key path below lands
		// inside root.
		Environment.SetEnvironmentVariable("ADDMODIF365_REGISTRY", root);
		var registry = (int*)RegistryHandlingConstruct((CRegistryHandling*)Arena.Alloc(12));
		var file = (int*)RegistryHandlingConstruct((CRegistryHandling*)Arena.Alloc(12));
		(registry[1], registry[2], file[2]) = ((int)Arena.Str("Contoso"), (int)Arena.Str("AddModif365"), (int)Arena.Str(ini));
		char* s = Arena.Str("AuditDatabase"), e = Arena.Str("Server"), v = Arena.Str("sql01");
		byte* data = (byte*)Arena.Str("\uAB12");
		{
			// The & yields 1 only when both the registry write and the INI write succeed.
			int Write(char* entry, char* text) => RegistryHandlingWriteString((CRegistryHandling*)registry, s, entry, text) & RegistryHandlingWriteString((CRegistryHandling*)file, s, entry, text);
			Assert.Equal(1, Write(e, v));
			// The string value is stored as UTF-16 including its terminating NUL.
			Assert.Equal("sql01\0", System.Text.Encoding.Unicode.GetString(File.ReadAllBytes(value)));
			Assert.Equal("[AuditDatabase]\nServer=sql01\n", File.ReadAllText(ini));
			Assert.Equal(1, RegistryHandlingWriteBinary((CRegistryHandling*)registry, s, e, data, 2) & RegistryHandlingWriteBinary((CRegistryHandling*)file, s, e, data, 2));
			Assert.True(File.ReadAllBytes(value).SequenceEqual(new byte[] { 0x12, 0xAB }) && File.ReadAllText(ini) == "[AuditDatabase]\nServer=CBLK\n");
			// A null text deletes the value and the INI entry. A null entry then deletes the whole
			// key folder and section.
			Assert.True(Write(e, null) == 1 && !File.Exists(value) && File.ReadAllText(ini) == "[AuditDatabase]\n");
			Assert.True(Write(null, null) == 1 && !Directory.Exists(section) && File.ReadAllText(ini) == "");
			// A plain file placed where the key folder belongs makes key creation fail, so the
			// write must return 0.
			File.WriteAllText(section, "");
			Assert.Equal(0, RegistryHandlingWriteString((CRegistryHandling*)registry, s, e, v));
		}
	}

	[Fact]
	public void RuntimeHelpers()
	{
		var cells = (int*)Arena.Alloc(64);
		SetString((ATL.CStringT*)cells, "a");
		SetString((ATL.CStringT*)(cells + 1), "a");
		// CompareElements returns 1 for equal strings and 0 for different ones, and throws
		// ArgumentException for null.
		Assert.Equal(1, CompareElements((ATL.CStringT*)cells, (ATL.CStringT*)(cells + 1)));
		SetString((ATL.CStringT*)(cells + 1), "b");
		Assert.Equal(0, CompareElements((ATL.CStringT*)cells, (ATL.CStringT*)(cells + 1)));
		Assert.Throws<ArgumentException>(() => CompareElements((ATL.CStringT*)cells, null));

		// cells[2], [3] and [4] act as the vector's begin, end and capacity-end pointers, with the
		// last two set 8 bytes past begin.
		cells[3] = cells[4] = (cells[2] = (int)Arena.Alloc(16)) + 8;
		ClearVector((std.vector*)(cells + 2));
		Assert.Equal(cells[2], cells[3]);
		DestroyVector((std.vector*)(cells + 2));
		Assert.True(cells[2] + cells[3] + cells[4] == 0);

		fixed (byte* text = "a string longer than sixteen\0"u8)
		{
			// "sixteen" (7 chars, from offset 21) fits in the 16-byte inline buffer at cells 5 to
			// 8. The 28-char string is reached through the pointer in cells[5].
			ConstructString((std.basic_string*)(cells + 5), (sbyte*)text + 21);
			Assert.Equal("sixteen", new string((sbyte*)(cells + 5)));
			ConstructString((std.basic_string*)(cells + 5), (sbyte*)text);
			Assert.Equal("a string longer than sixteen", new string((sbyte*)cells[5]));
		}
		DestroyString((std.basic_string*)(cells + 5));
		// After destruction the length in cells[9] is 0 and the capacity in cells[10] is back to
		// 15.
		Assert.True(cells[9] == 0 && cells[10] == 15);

		VariantFromBool((_variant_t*)(cells + 12), false);
		// 11 is VT_BOOL. The value at byte 8 is 0 for false and -1 (VARIANT_TRUE) for true.
		Assert.Equal(new short[] { 11, 0, -1 }, new[] { *(short*)(cells + 12), *(short*)(cells + 14), *(short*)((IntPtr)VariantFromBool((_variant_t*)(cells + 12), true) + 8) });

		var category = (std.error_category*)(cells + 11);
		// Cells 2 to 5 are reused here, since the vector was already destroyed.
		ErrorCategoryDefaultErrorCondition(category, (std.error_condition*)(cells + 2), 5);
		ErrorCategoryDefaultErrorCondition(category, (std.error_condition*)(cells + 4), 6);
		Assert.False(ErrorConditionEquals((std.error_condition*)(cells + 2), (std.error_condition*)(cells + 4)));
		Assert.True(ErrorCategoryEquivalent(category, (std.error_code*)(cells + 2), 5) && !ErrorCategoryEquivalent(category, (std.error_code*)(cells + 2), 6));

		var guid = Guid.NewGuid();
		Assert.Equal(guid, ToGuid((_GUID*)&guid));

		cells[1] = CreateEventW(null, 1, 0, null);
		Assert.Equal(1, SetEventSignal((CEvent*)cells));
	}

	[Fact]
	public void ModuleSupport()
	{
		// 1 (DLL_PROCESS_ATTACH) must be reported unsafe, while uint.MaxValue and 2 are safe.
		Assert.Equal("True False True", string.Join(" ", new[] { uint.MaxValue, 1u, 2u }.Select(reason => (__native_dllmain_reason = reason) > 0 && IsSafeForManagedCode())));
		// Resets the reason so that later code sees the safe value.
		__native_dllmain_reason = uint.MaxValue;
		var inner = new Exception();
		Assert.Same(inner, Assert.Throws<ModuleLoadException>(() => ThrowModuleLoadException("load", inner)).InnerException);
		Assert.Equal("load", Assert.Throws<ModuleLoadException>(() => ThrowModuleLoadException("load")).Message);
		Assert.Equal("n", Assert.Throws<ModuleLoadExceptionHandlerException>(() => ThrowNestedModuleLoadException(inner, new Exception("n"))).NestedException.Message);
		Assert.Equal(0, DoNothing(null));

		Start();
		string order = "";
		RegisterModuleUninitializerHandler((s, e) => order += "first ");
		RegisterModuleUninitializerHandler((s, e) => order += $"second {theWebHookHandler != null}, ");
		ModuleUninitializer._ModuleUninitializer.SingletonDomainUnload(null, EventArgs.Empty);
		// Handlers run in reverse registration order, and the later one still sees
		// theWebHookHandler set before it is cleared.
		Assert.True(order == "second True, first " && theWebHookHandler == null);
	}
}
