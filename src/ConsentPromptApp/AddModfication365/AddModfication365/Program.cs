// CAddModif365App::InitInstance: the dialogs and the wizard, joined to the stand-in host. Arguments: mode, flag.
using System;
using System.Collections.Generic;
using System.IO;
using Native;
using static Desktop;
using static Module1;

/// <summary>
/// Each template is a list of comma-separated groups. A group holds control IDs or ranges a-b,
/// followed by the class to create, so "1048-1078 1079 1080 Button" makes 31 day buttons and two
/// more.
/// </summary>
internal static unsafe class Program
{
	// the dialog templates
	static readonly Dictionary<string, string> templates = new Dictionary<string, string>
	{
		["CGlobalAdminInfo"] = "1050 1051 1061 1063 1067 Edit,1004 1005 1070 1071 Button",
		["CObjectsToAudit"] = "1008 1012 1013 Button",
		["CSpObject"] = "1062 Grid,1063 1064 Button",
		["CMailboxesToAudit"] = "1006 Static,1011 Grid,1010 1024 Button",
		["CAuditDatabaseInfo"] = $"1023 1033 1036 1068 Edit,1041 ComboBox,{IDC_WINDOWS_AUTHENTICATION} {IDC_SQL_AUTHENTICATION} Button",
		["CArchiveScheduleWeekly"] = "1041 ComboBox,1047 Button",
		["CArchiveScheduleMonthly"] = $"1048-1078 {IDC_CHECK_ALL_DAYS} {IDC_UNCHECK_ALL_DAYS} Button",
		["CWaitProcess"] = "1168 Static",
		["CErrorSitesDlg"] = "1 Button",
	};

	static void Main(string[] args)
	{
		// Mode and flag default to 0 when absent; a non-numeric argument makes int.Parse throw.
		Start(args.Length > 0 ? int.Parse(args[0]) : 0, args.Length > 1 ? int.Parse(args[1]) : 0);
		// Run keeps reading input lines while any top-level window remains.
		Run(Console.In);
	}

	internal static void Start(int mode, int flag)
	{
		theWebHookHandler = WebHookHandlerConstruct(Arena.New<CWebHookHandler>());
		RegisterStaticCleanup();
		// Must come before the first Open, since Create looks up each window's class in Templates.
		Templates = templates;

		int main = Open(New<CMainDlg>(&MainDlgGetMessageMap, &MainDlgDoDataExchange, pre: &MainDlgPreTranslateMessage), 0);
		int banner = Open(New<CBanner>(&BannerGetMessageMap), main);
		var gif = New<CChilyGIF>(&ChilyGifGetMessageMap);
		// The GIF window is created as child 1000 of the banner before loading. That way its
		// handle at +32 is set by the time frames are drawn there.
		Create(gif, banner, 1000);
		// A missing file throws here. Bytes without a GIF header leave no data, so Play below
		// returns 0.
		ChilyGifLoad(gif, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "banner.gif")));
		ChilyGifPlay(gif);

		var sheet = New<CAddModif365Sheet>();
		*(int*)((IntPtr)sheet + 23892) = mode;
		*(int*)((IntPtr)sheet + 23900) = flag;
		int sheetWnd = Create(sheet, 0, 0);
		// Pages are indexed in the order added. SetActivePage(0) below opens the first page and
		// needs the sheet's handle, which Create stored at +32.
		AddPage(sheetWnd, New<CGlobalAdminInfo>(&GlobalAdminInfoGetMessageMap, &GlobalAdminInfoDoDataExchange,
			pre: &GlobalAdminInfoPreTranslateMessage, next: &GlobalAdminInfoOnWizardNext));
		AddPage(sheetWnd, New<CObjectsToAudit>(&ObjectsToAuditGetMessageMap, &ObjectsToAuditDoDataExchange,
			pre: &ObjectsToAuditPreTranslateMessage, next: &ObjectsToAuditOnWizardNext));
		AddPage(sheetWnd, New<CSpObject>(&SpObjectGetMessageMap, &SpObjectDoDataExchange, &SpObjectOnInitDialog,
			setActive: &SpObjectOnSetActive, next: &SpObjectOnWizardNext));
		AddPage(sheetWnd, New<CAuditDatabaseInfo>(&AuditDatabaseInfoGetMessageMap, &AuditDatabaseInfoDoDataExchange,
			pre: &AuditDatabaseInfoPreTranslateMessage, next: &AuditDatabaseInfoOnWizardNext));
		AddPage(sheetWnd, New<CMailboxesToAudit>(&MailboxesToAuditGetMessageMap, &MailboxesToAuditDoDataExchange,
			pre: &MailboxesToAuditPreTranslateMessage, next: &MailboxesToAuditOnWizardNext));
		// The last page is a plain CBCGPPropertyPage with every vtable slot at the base behavior.
		AddPage(sheetWnd, New<CBCGPPropertyPage>());
		SetActivePage((CPropertySheet*)sheet, 0);

		// These dialogs are top-level, and each stays open until closed.
		Open(New<CWaitProcess>(&WaitProcessGetMessageMap, &WaitProcessDoDataExchange, pre: &WaitProcessPreTranslateMessage), 0);
		Open(New<CErrorSitesDlg>(&ErrorSitesDlgGetMessageMap, &ErrorSitesDlgDoDataExchange), 0);
		Open(New<CDialogModernAuthHelp>(&DialogModernAuthHelpGetMessageMap,
			&DialogModernAuthHelpDoDataExchange, &DialogModernAuthHelpOnInitDialog), 0);
		Open(New<CArchiveScheduleWeekly>(&ArchiveScheduleWeeklyGetMessageMap, &ArchiveScheduleWeeklyDoDataExchange), 0);
		Open(New<CArchiveScheduleMonthly>(&ArchiveScheduleMonthlyGetMessageMap), 0);
	}
}
