// Message maps, registry keys, CSpObject's grid and the static object.
using System;
using Native;

internal unsafe partial class Module1
{
	/// <summary>
	/// These IDs also appear in Program's templates, which create the controls. A change must be
	/// made in both places, or the map entries never match a control.
	/// </summary>
	internal const int IDC_WINDOWS_AUTHENTICATION = 1034, IDC_SQL_AUTHENTICATION = 1035;
	internal const int IDC_CHECK_ALL_DAYS = 1079, IDC_UNCHECK_ALL_DAYS = 1080;

	internal static uint __native_dllmain_reason = uint.MaxValue;
	/// <summary>
	/// Set by Program.Start and cleared by DestroyTheWebHookHandler.
	/// </summary>
	internal static CWebHookHandler* theWebHookHandler;

	/// <summary>
	/// An empty map holds only its zeroed terminator, so no message reaches a handler.
	/// </summary>
	internal static AFX_MSGMAP* ArchiveScheduleWeeklyMessageMap() => new AfxMap<CArchiveScheduleWeekly>().End();

	/// <summary>
	/// 273 is WM_COMMAND, and code 0 with an ID matches a button click from that control. The map
	/// does not depend on b.
	/// </summary>
	internal static AFX_MSGMAP* ArchiveScheduleMonthlyGetMessageMap(CArchiveScheduleMonthly* b) =>
		new AfxMap<CArchiveScheduleMonthly>()
			.On(273, 0, IDC_CHECK_ALL_DAYS, &CheckAllMonthDays)
			.On(273, 0, IDC_UNCHECK_ALL_DAYS, &UncheckAllMonthDays).End();

	internal static AFX_MSGMAP* AuditDatabaseInfoMessageMap() => new AfxMap<CAuditDatabaseInfo>()
		.On(273, 0, IDC_WINDOWS_AUTHENTICATION, &AuditDatabaseInfoDisableCredentials)
		.On(273, 0, IDC_SQL_AUTHENTICATION, &AuditDatabaseInfoEnableCredentials).End();

	/// <summary>
	/// Message 2 is WM_DESTROY; with code and ID 0 it matches the window's own destruction.
	/// </summary>
	internal static AFX_MSGMAP* BannerGetMessageMap(CBanner* b) => new AfxMap<CBanner>().On(2, 0, 0, &BannerOnDestroy).End();

	internal static AFX_MSGMAP* ChilyGifMessageMap() => new AfxMap<CChilyGIF>().On(2, 0, 0, &ChilyGifOnDestroy).End();

	/// <summary>
	/// Message 5 is WM_SIZE. This uses the overload whose handler also gets the size type, width
	/// and height.
	/// </summary>
	internal static AFX_MSGMAP* DialogModernAuthHelpMessageMap() => new AfxMap<CDialogModernAuthHelp>().On(5, &DialogModernAuthHelpOnSize).End();

	/// <summary>
	/// ID 1 is IDOK.
	/// </summary>
	internal static AFX_MSGMAP* ErrorSitesDlgMessageMap() => new AfxMap<CErrorSitesDlg>().On(273, 0, 1, &ErrorSitesDlgOnOK).End();

	// EN_CHANGE (0x300), EN_UPDATE (0x400), IDCANCEL
	internal static AFX_MSGMAP* GlobalAdminInfoMessageMap() => new AfxMap<CGlobalAdminInfo>()
		.On(273, 0x300, 1050, &GlobalAdminInfoCountFirstFieldChange)
		.On(273, 0x400, 1050, &GlobalAdminInfoCountFirstFieldUpdate)
		.On(273, 0x300, 1051, &GlobalAdminInfoCountSecondFieldChange)
		.On(273, 0x300, 1061, &GlobalAdminInfoCountThirdFieldChange)
		.On(273, 0, 2, &GlobalAdminInfoOnCancel).End();

	internal static AFX_MSGMAP* MailboxesToAuditMessageMap() => new AfxMap<CMailboxesToAudit>()
		.On(273, 0, 1010, &MailboxesToAuditOnClickFirst)
		.On(273, 0, 1024, &MailboxesToAuditOnClickSecond).End();

	internal static AFX_MSGMAP* MainDlgMessageMap() => new AfxMap<CMainDlg>().End();

	internal static AFX_MSGMAP* ObjectsToAuditMessageMap() => new AfxMap<CObjectsToAudit>().End();

	internal static AFX_MSGMAP* SpObjectMessageMap() => new AfxMap<CSpObject>()
		.On(273, 0, 1063, &SpObjectOnClickFirst)
		.On(273, 0, 1064, &SpObjectOnClickSecond).End();

	/// <summary>
	/// Message 16 is WM_CLOSE.
	/// </summary>
	internal static AFX_MSGMAP* WaitProcessMessageMap() => new AfxMap<CWaitProcess>().On(16, 0, 0, &WaitProcessOnClose).End();

	// HKCU\Software\<+4>\<+8>
	internal static HKEY__* GetAppRegistryKey(CRegistryHandling* b)
	{
		// The caller owns a returned key and must close it with RegCloseKey.
		HKEY__* appKey = null;
		fixed (char* path = $"Software\\{new string((char*)*(int*)((IntPtr)b + 4))}\\{new string((char*)*(int*)((IntPtr)b + 8))}")
		{
			RegCreateKeyW((HKEY__*)0x80000001u, path, &appKey);
		}
		return appKey;
	}

	/// <summary>
	/// The application key is closed as soon as the section key is made, so only the section key is
	/// left for the caller to close. Null comes back when the application key can't be opened.
	/// </summary>
	internal static HKEY__* GetSectionKey(CRegistryHandling* b, char* lpszSection)
	{
		HKEY__* sectionKey = null;
		HKEY__* appKey = GetAppRegistryKey(b);
		if (appKey != null)
		{
			RegCreateKeyW(appKey, lpszSection, &sectionKey);
			RegCloseKey(appKey);
		}
		return sectionKey;
	}

	/// <summary>
	/// The grid lies inside the CSpObject at +496, and every grid helper below goes through this
	/// pointer.
	/// </summary>
	static CBCGPGridCtrl* SpObjectGrid(CSpObject* b) => (CBCGPGridCtrl*)((IntPtr)b + 496);

	internal static void SpObjectInitGrid(CSpObject* b) => InsertColumn(SpObjectGrid(b), 0, "SharePoint object", 300);

	/// <summary>
	/// Sets header image 0 on column 0; SpObjectPresetGrid differs only in using image 1.
	/// </summary>
	internal static void SpObjectSetGridHeader(CSpObject* b) => GridClassSelectionSetHeaderImage((CBCGPGridClassSelection*)SpObjectGrid(b), 0, 0);

	// all checked
	internal static void SpObjectPresetGrid(CSpObject* b) => GridClassSelectionSetHeaderImage((CBCGPGridClassSelection*)SpObjectGrid(b), 0, 1);

	/// <summary>
	/// Draws with no device context.
	/// </summary>
	internal static void SpObjectRedrawGrid(CSpObject* b) => GridClassSelectionDraw((CBCGPGridClassSelection*)SpObjectGrid(b), null);

	internal static void DestroyTheWebHookHandler()
	{
		if (theWebHookHandler == null) return;
		WebHookHandlerDestroy(theWebHookHandler);
		// Nulling the pointer makes a second call do nothing.
		theWebHookHandler = null;
	}
}
