// Stand-in for MFC, BCGControlBar and user32: windows, vtables, message maps, and a desktop whose input is a line
// "hwnd message wParam lParam" and whose screen a printed line for each window made or changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Native;
using static Desktop;
using static Module1;

namespace Native
{
	internal struct CWnd { }
	internal struct CDialog { }
	internal struct CBCGPDialog { }
	internal struct CPropertyPage { }
	[StructLayout(LayoutKind.Sequential, Size = 496)] internal struct CBCGPPropertyPage { }
	internal struct CPropertySheet { }
	internal struct CBCGPButton { }
	internal struct CBCGPGridCtrl { }
	internal struct CBCGPGridColumnsInfo { }
	internal struct CBCGPGridCheckItem { }
	internal struct CDataExchange { }
	internal struct tagMSG { }
	internal struct CEvent { }
	internal struct AFX_MODULE_STATE { }
	internal struct CRuntimeClass { }
	internal struct CDC { }
	internal struct HKEY__ { }
	internal struct HICON__ { }
	internal unsafe struct AFX_MSGMAP { internal AFX_MSGMAP_ENTRY* lpEntries; }
	internal struct AFX_MSGMAP_ENTRY { internal uint nMessage, nCode, nID; internal IntPtr pfn; }
}

// BEGIN_MESSAGE_MAP, ON_xxx, END_MESSAGE_MAP
internal sealed unsafe class AfxMap<T> where T : unmanaged
{
	static AFX_MSGMAP* built;
	readonly List<AFX_MSGMAP_ENTRY> entries = new();

	internal AfxMap<T> On(uint message, uint code, uint id, delegate*<T*, void> handler)
	{
		entries.Add(new AFX_MSGMAP_ENTRY { nMessage = message, nCode = code, nID = id, pfn = (IntPtr)handler });
		return this;
	}

	internal AfxMap<T> On(uint message, delegate*<T*, uint, int, int, void> handler)
	{
		entries.Add(new AFX_MSGMAP_ENTRY { nMessage = message, pfn = (IntPtr)handler });
		return this;
	}

	internal AFX_MSGMAP* End()
	{
		if (built != null) return built;
		var map = (AFX_MSGMAP*)Arena.Alloc(8);
		map->lpEntries = (AFX_MSGMAP_ENTRY*)Arena.Alloc(sizeof(AFX_MSGMAP_ENTRY) * (entries.Count + 1));
		for (int i = 0; i < entries.Count; i++) map->lpEntries[i] = entries[i];
		return built = map;
	}
}

internal sealed class Wnd
{
	internal int Handle, Parent, Id, Check, Active = -1;
	internal bool Enabled = true, Shown;
	internal string Class, Text = "";
	internal IntPtr Obj;
	internal List<IntPtr> Pages;
}

internal static unsafe class Desktop
{
	internal static readonly Dictionary<int, Wnd> Windows = new();
	internal static readonly List<string> Screen = new();
	internal static readonly HashSet<uint> KeysDown = new();
	internal static Dictionary<string, string> Templates;
	static readonly Dictionary<IntPtr, string> classes = new();
	static readonly Queue<(int h, uint msg, uint wParam, int lParam)> posted = new();
	static int next = 1;

	internal static void Show(string line)
	{
		lock (Screen) Screen.Add(line);
		Console.WriteLine(line);
	}

	internal static int Hwnd(void* obj) => *(int*)((byte*)obj + 32);

	// operator new, with the class's vtable at +0: its overrides, the base class's members for the rest
	internal static T* New<T>(delegate*<T*, AFX_MSGMAP*> map = null, delegate*<T*, CDataExchange*, void> ddx = null,
		delegate*<T*, int> init = null, delegate*<T*, tagMSG*, int> pre = null, delegate*<T*, int> setActive = null,
		delegate*<T*, int> next = null) where T : unmanaged
	{
		var v = (IntPtr*)Arena.Alloc(6 * sizeof(IntPtr));
		v[0] = map != null ? (IntPtr)map : (IntPtr)(delegate*<void*, AFX_MSGMAP*>)&BaseMessageMap;
		v[1] = ddx != null ? (IntPtr)ddx : (IntPtr)(delegate*<void*, CDataExchange*, void>)&BaseDoDataExchange;
		v[2] = init != null ? (IntPtr)init : (IntPtr)(delegate*<CBCGPPropertyPage*, int>)&OnInitDialog;
		v[3] = pre != null ? (IntPtr)pre : (IntPtr)(delegate*<CBCGPPropertyPage*, tagMSG*, int>)&PreTranslateMessage;
		v[4] = setActive != null ? (IntPtr)setActive : (IntPtr)(delegate*<CBCGPPropertyPage*, int>)&OnSetActive;
		v[5] = next != null ? (IntPtr)next : (IntPtr)(delegate*<CPropertyPage*, int>)&OnWizardNext;
		T* p = Arena.New<T>();
		*(int*)p = (int)v;
		classes[(IntPtr)p] = typeof(T).Name;
		return p;
	}

	static AFX_MSGMAP* BaseMessageMap(void* b) => new AfxMap<CWnd>().End(); // CWnd::GetMessageMap
	static void BaseDoDataExchange(void* b, CDataExchange* pDX) { } // CWnd::DoDataExchange
	static IntPtr Slot(void* obj, int index) => ((IntPtr*)*(int*)obj)[index];
	static bool HasVtable(Wnd w) => w.Obj != 0 && *(int*)w.Obj != 0;

	// CWnd::Create, with the template's controls
	internal static int Create(void* obj, int parent, int id, string cls = null)
	{
		var w = new Wnd { Handle = next++, Parent = parent, Id = id, Class = cls ?? classes[(IntPtr)obj], Obj = (IntPtr)obj };
		Windows[w.Handle] = w;
		if (obj != null) *(int*)((byte*)obj + 32) = w.Handle;
		Show($"{w.Handle} create parent {parent} id {id} {w.Class}");
		foreach (var group in Templates.GetValueOrDefault(w.Class, "").Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			var words = group.Split(' ');
			foreach (var range in words[..^1].Select(r => r.Split('-')))
				for (int control = int.Parse(range[0]); control <= int.Parse(range[^1]); control++)
					Create(null, w.Handle, control, words[^1]);
		}
		return w.Handle;
	}

	// CDialog::Create
	internal static int Open(void* dialog, int parent)
	{
		int h = Create(dialog, parent, 0);
		((delegate*<void*, int>)Slot(dialog, 2))(dialog);
		return h;
	}

	// CPropertySheet::AddPage
	internal static void AddPage(int sheet, void* page) => (Windows[sheet].Pages ??= new List<IntPtr>()).Add((IntPtr)page);

	// CWnd::UpdateData
	internal static int UpdateData(void* dialog, int save)
	{
		int* dx = stackalloc int[2] { save, (int)dialog };
		((delegate*<void*, CDataExchange*, void>)Slot(dialog, 1))(dialog, (CDataExchange*)dx);
		// Always reports success, whereas MFC's UpdateData returns FALSE when a DDX or DDV step
		// fails.
		return 1;
	}

	internal static int Child(int parent, int id) => Windows.Values.FirstOrDefault(w => w.Parent == parent && w.Id == id)?.Handle ?? 0;

	// WM_SETTEXT, with EN_UPDATE and EN_CHANGE
	internal static void SetText(int h, string text)
	{
		if (!Windows.TryGetValue(h, out var w) || w.Text == text) return;
		Show($"{h} text \"{w.Text = text}\"");
		if (w.Class != "Edit") return;
		Send(w.Parent, 273, (uint)(0x400 << 16 | w.Id), h);
		Send(w.Parent, 273, (uint)(0x300 << 16 | w.Id), h);
	}

	// CPropertySheet::SetActivePage
	internal static int SetActivePage(Wnd sheet, int index)
	{
		if (index < 0 || index >= sheet.Pages.Count) return 0;
		// The old page is saved with UpdateData, but the result is ignored, so a page cannot
		// refuse to be left. MFC asks the page through OnKillActive and keeps it active when that
		// fails.
		if (sheet.Active >= 0) UpdateData((void*)sheet.Pages[sheet.Active], 1);
		void* page = (void*)sheet.Pages[sheet.Active = index];
		if (Hwnd(page) == 0) Open(page, sheet.Handle);
		Show($"{sheet.Handle} active page {index} {Hwnd(page)}");
		((delegate*<void*, int>)Slot(page, 4))(page);
		return 1;
	}

	// the wizard's Cancel, Back, Next, Finish
	static void Wizard(Wnd sheet, uint id)
	{
		int before = sheet.Active;
		void* page = (void*)sheet.Pages[before];
		if (id == 2 && !Dispatch(Windows[Hwnd(page)], 273, 2, 0)) Destroy(sheet.Handle);
		// Back goes to the previous page without asking the page, whereas MFC calls its
		// OnWizardBack first.
		if (id == 0x3023) SetActivePage(sheet, before - 1);
		// Any result but -1 moves one page on, where MFC would jump to the page whose resource ID
		// is returned. A page that changed the active page itself is left there.
		if (id == 0x3024 && ((delegate*<void*, int>)Slot(page, 5))(page) != -1 && sheet.Active == before)
			SetActivePage(sheet, before + 1);
		// Finish only saves the page and destroys the sheet, without calling the page's
		// OnWizardFinish as MFC does.
		if (id != 0x3025) return;
		UpdateData(page, 1);
		Destroy(sheet.Handle);
	}

	// CWnd::OnWndMsg
	static bool Dispatch(Wnd w, uint msg, uint wParam, int lParam)
	{
		if (!HasVtable(w)) return false;
		void* obj = (void*)w.Obj;
		uint code = msg == 273 ? wParam >> 16 : 0, id = msg == 273 ? wParam & 0xFFFF : 0;
		for (var e = ((delegate*<void*, AFX_MSGMAP*>)Slot(obj, 0))(obj)->lpEntries; e->nMessage != 0; e++)
			if (e->nMessage == msg && e->nCode == code && e->nID == id)
			{
				if (msg == 5) ((delegate*<void*, uint, int, int, void>)e->pfn)(obj, wParam, lParam & 0xFFFF, lParam >> 16);
				else ((delegate*<void*, void>)e->pfn)(obj);
				return true;
			}
		return false;
	}

	// SendMessageW, DefWindowProc, CDialog's defaults
	internal static int Send(int h, uint msg, uint wParam, int lParam)
	{
		if (!Windows.TryGetValue(h, out var w)) return 0;
		if (msg == 2) Destroy(h);
		uint id = wParam & 0xFFFF;
		if (msg == 12) SetText(h, new string((char*)lParam));
		if (msg == 240) return w.Check;
		if (msg == 241 && w.Check != (int)wParam) Show($"{h} check {w.Check = (int)wParam}");
		// WM_SETTEXT, BM_GETCHECK and BM_SETCHECK never reach a message map, and WM_DESTROY
		// reaches one only through Destroy. In MFC, a map can handle any sent message.
		if (msg is 2 or 12 or 240 or 241 || Dispatch(w, msg, wParam, lParam)) return 0;
		if (msg == 273 && w.Pages != null) Wizard(w, id);
		else if (msg == 273 && id is 1 or 2 && Windows.TryGetValue(w.Parent, out var parent) && parent.Pages != null) Send(w.Parent, msg, id, 0);
		else if (msg == 273 && id is 1 or 2 && (id == 2 || UpdateData((void*)w.Obj, 1) != 0)) Destroy(h);
		else if (msg == 16) Destroy(h);
		else if (msg == 256 && wParam is 13 or 27) Send(HasVtable(w) ? h : w.Parent, 273, wParam == 13 ? 1u : 2u, 0);
		else if (msg == 260 && wParam == 115) Post(h, 274, 0xF060, 0);
		else if (msg == 274 && (wParam & 0xFFF0) == 0xF060) Send(h, 16, 0, 0);
		return 0;
	}

	internal static int Post(int h, uint msg, uint wParam, int lParam)
	{
		if (!Windows.ContainsKey(h)) return 0;
		posted.Enqueue((h, msg, wParam, lParam));
		return 1;
	}

	// DestroyWindow
	internal static void Destroy(int h)
	{
		if (!Windows.TryGetValue(h, out var w)) return;
		bool shown = HasVtable(w);
		Dispatch(w, 2, 0, 0);
		foreach (var child in Windows.Values.Where(x => x.Parent == h).ToList()) Destroy(child.Handle);
		Windows.Remove(h);
		if (w.Obj != 0) *(int*)(w.Obj + 32) = 0;
		if (shown) Show($"{h} closed");
	}

	// CWinApp::Run: input lines are posted messages
	internal static void Run(TextReader input)
	{
		for (string line = ""; line != null && Windows.Values.Any(w => w.Parent == 0); line = input.ReadLine())
		{
			var m = Regex.Match(line, @"^\s*(\w+)\s+(\w+)\s+(\w+)\s+(?:""(.*)""|(-?\w+))");
			long Num(int g) => m.Groups[g].Value.StartsWith("0x") ? Convert.ToInt64(m.Groups[g].Value[2..], 16) : long.Parse(m.Groups[g].Value);
			if (m.Success) Post((int)Num(1), (uint)Num(2), (uint)Num(3), m.Groups[4].Success ? (int)Arena.Str(m.Groups[4].Value) : (int)Num(5));
			while (posted.TryDequeue(out var msg))
			{
				if (msg.msg is 256 or 260) KeysDown.Add(msg.wParam);
				if (msg.msg is 257 or 261) KeysDown.Remove(msg.wParam);
				if (!PreTranslate(msg.h, msg.msg, msg.wParam, msg.lParam)) Send(msg.h, msg.msg, msg.wParam, msg.lParam);
			}
		}
	}

	static bool PreTranslate(int h, uint message, uint wParam, int lParam)
	{
		int* msg = stackalloc int[7] { h, (int)message, (int)wParam, lParam, 0, 0, 0 };
		for (int t = h; Windows.TryGetValue(t, out var w); t = w.Parent)
			if (HasVtable(w) && ((delegate*<void*, tagMSG*, int>)Slot((void*)w.Obj, 3))((void*)w.Obj, (tagMSG*)msg) != 0)
			{
				Show($"{h} message {message} {wParam} swallowed");
				return true;
			}
		if (message is 256 or 260 or 274) Show($"{h} message {message} {wParam} passed");
		return false;
	}
}

internal unsafe partial class Module1
{
	static CRuntimeClass* RuntimeClass(string name)
	{
		var rt = (int*)Arena.Alloc(4);
		*rt = (int)Arena.Str(name);
		return (CRuntimeClass*)rt;
	}

	static readonly CRuntimeClass* dialogClass = RuntimeClass("CDialog");
	static readonly CRuntimeClass* bcgpDialogClass = RuntimeClass("CBCGPDialog");
	static readonly CRuntimeClass* bcgpPageClass = RuntimeClass("CBCGPPropertyPage");
	static readonly AFX_MODULE_STATE* moduleState = (AFX_MODULE_STATE*)Arena.Alloc(12);

	// RUNTIME_CLASS(CDialog), (CBCGPDialog), (CBCGPPropertyPage): the name first
	internal static CRuntimeClass* DialogClass() => dialogClass;
	internal static CRuntimeClass* BCGPDialogClass() => bcgpDialogClass;
	internal static CRuntimeClass* BCGPPropertyPageClass() => bcgpPageClass;

	// AfxGetModuleState
	internal static AFX_MODULE_STATE* AfxGetModuleState() => moduleState;

	// CWnd::FromHandle
	internal static CWnd* FromHandle(int hWnd)
	{
		if (!Windows.TryGetValue(hWnd, out var w)) return null;
		// Unlike MFC's temporary object, the one made here stays with the window. It is zeroed, so
		// it has no vtable, and Dispatch never calls a handler for it.
		if (w.Obj == 0) *(int*)((w.Obj = (IntPtr)Arena.Alloc(36)) + 32) = hWnd;
		return (CWnd*)w.Obj;
	}

	// CWnd::GetDlgItem
	internal static CWnd* GetDlgItem(CWnd* b, int nID) => FromHandle(Child(Hwnd(b), nID));

	// SendMessageW, PostMessageW, GetParent, GetKeyState
	internal static int SendMessageW(int hWnd, uint msg, uint wParam, int lParam) => Send(hWnd, msg, wParam, lParam);
	internal static int PostMessageW(int hWnd, uint msg, uint wParam, int lParam) => Post(hWnd, msg, wParam, lParam);
	internal static int GetParent(int hWnd) => Windows.TryGetValue(hWnd, out var w) ? w.Parent : 0;
	/// <summary>
	/// Only the high bit for a key held down is reported. The low toggle bit that GetKeyState sets
	/// for keys such as Caps Lock is always 0 here.
	/// </summary>
	internal static short GetKeyState(int nVirtKey) => (short)(KeysDown.Contains((uint)nVirtKey) ? -32768 : 0);

	static int DialogItem(CDataExchange* pDX, int nIDC) => Child(Hwnd((void*)((int*)pDX)[1]), nIDC);

	// DDX_Control
	internal static void DDX_Control(CDataExchange* pDX, int nIDC, CWnd* rControl)
	{
		if (Hwnd(rControl) != 0) return;
		int h = *(int*)((IntPtr)rControl + 32) = DialogItem(pDX, nIDC);
		Windows[h].Obj = (IntPtr)rControl;
	}

	// DDX_Text (CString), DDX_CBString
	internal static void DDX_Text(CDataExchange* pDX, int nIDC, ATL.CStringT* value)
	{
		int h = DialogItem(pDX, nIDC);
		if (*(int*)pDX != 0) SetString(value, Windows[h].Text);
		else SetText(h, new string(GetString((ATL.CSimpleStringT*)value)));
	}

	internal static void DDX_CBString(CDataExchange* pDX, int nIDC, ATL.CStringT* value) => DDX_Text(pDX, nIDC, value);

	// CBCGPPropertyPage::PreTranslateMessage, CBCGPDialog::PreTranslateMessage
	internal static int PreTranslateMessage(CBCGPPropertyPage* b, tagMSG* pMsg) => 0;
	/// <summary>
	/// These return 0, so the base classes swallow nothing, whereas MFC's CDialog passes dialog
	/// keys to IsDialogMessage and returns nonzero when it handled them.
	/// </summary>
	internal static int PreTranslateMessage(CBCGPDialog* b, tagMSG* pMsg) => 0;

	// CWnd::EnableWindow
	internal static int EnableWindow(CWnd* b, int bEnable)
	{
		var w = Windows[Hwnd(b)];
		bool was = w.Enabled;
		if (was != (bEnable != 0)) Show($"{w.Handle} enabled {((w.Enabled = bEnable != 0) ? 1 : 0)}");
		return was ? 0 : 1;
	}

	// CPropertySheet::SetActivePage(int)
	internal static int SetActivePage(CPropertySheet* b, int nPage) => Desktop.SetActivePage(Windows[Hwnd(b)], nPage);

	// CPropertyPage::OnSetActive
	internal static int OnSetActive(CBCGPPropertyPage* b)
	{
		var w = Windows[Hwnd(b)];
		if (w.Shown) UpdateData(b, 0);
		w.Shown = true;
		return 1;
	}

	// CPropertyPage::OnWizardNext
	internal static int OnWizardNext(CPropertyPage* b) => 0;

	// CBCGPDialog::OnDestroy, CWnd::OnDestroy
	internal static void OnDestroy(CBCGPDialog* b) { }
	internal static void OnDestroy(CWnd* b) { }

	// CBCGPDialog::OnSize
	internal static void OnSize(CBCGPDialog* b, uint nType, int cx, int cy) => Show($"{Hwnd(b)} size {cx}x{cy}");

	// CBCGPDialog::OnInitDialog, CBCGPPropertyPage::OnInitDialog
	internal static int OnInitDialog(CBCGPDialog* b) => UpdateData(b, 0);
	internal static int OnInitDialog(CBCGPPropertyPage* b) => UpdateData(b, 0);

	// CDialog::OnOK
	internal static void OnOK(CDialog* b)
	{
		UpdateData(b, 1);
		Destroy(Hwnd(b));
	}

	// CPropertyPage::OnCancel
	internal static void OnCancel(CPropertyPage* b) => Destroy(GetParent(Hwnd(b)));

	// LoadImageW(IMAGE_ICON)
	internal static int LoadImageW(int hInst, int name, uint type, int cx, int cy, uint fuLoad) => NewHandle($"icon {name}");

	// CBCGPButton::SetImage(HICON, ...)
	internal static void SetImage(CBCGPButton* b, HICON__* hIcon, int bAutoDestroy, HICON__* hIconHot, int bAlphaBlend,
		int bAlphaBlendHot) => Show($"{Hwnd(b)} image {HandleObject((int)hIcon)}");

	// BitBlt: the renderer records what was drawn
	internal static void BitBlt(int hWnd, string image) => Show($"{hWnd} draw {image}");

	// CBCGPGridCtrl::InsertColumn
	internal static void InsertColumn(CBCGPGridCtrl* b, int nPos, string lpszColumn, int nWidth) =>
		Show($"{Hwnd(b)} column {nPos} \"{lpszColumn}\" width {nWidth}");

	// CBCGPGridColumnsInfo::SetHeaderImage (a member at +1532 of the grid)
	internal static void SetHeaderImage(CBCGPGridColumnsInfo* b, int iColumn, int iImage)
	{
		((int*)b)[iColumn] = iImage;
		Show($"{Hwnd((byte*)b - 1532)} header {iColumn} image {iImage}");
	}

	// CBCGPGridCtrl::OnDraw
	internal static void OnDraw(CBCGPGridCtrl* b, CDC* pDC) => BitBlt(Hwnd(b), "grid");

	// CBCGPGridCheckItem::~CBCGPGridCheckItem
	internal static void DestroyGridCheckItem(CBCGPGridCheckItem* b) => *(long*)((IntPtr)b + 8) = *(long*)((IntPtr)b + 16) = 0;

	// CBCGPGridCtrl::~CBCGPGridCtrl
	internal static void DestroyGridCtrl(CBCGPGridCtrl* b) => Destroy(Hwnd(b));
}
