/*
 * Supplies every caption, message and label of the licensing agent's windows and tray menu in one
 * of two languages, chosen once when the object is built. The constructor turns the language code
 * into a flag, and each member passes a Croatian and an English string to T, which returns one of
 * them by that flag. A single instance therefore never switches language. Composite texts are
 * built by concatenating the app name, a path, a count or a formatted time around the chosen
 * phrase.
 */
using System;
using System.Globalization;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Ui;

namespace NormeTix
{
	// The texts of the agent's windows and tray: Croatian, or English for "en".
	internal sealed class UiTexts
	{
		/// <summary>
		/// True when Croatian texts are chosen; it is read-only, so the choice holds for the whole
		/// life of the instance.
		/// </summary>
		private readonly bool hr;

		public UiTexts(string language)
		{
			// Which codes count as Croatian is decided by AgentTexts.IsCroatian; every other
			// member reads only this flag.
			hr = AgentTexts.IsCroatian(language);
		}

		/// <summary>
		/// Both arguments are evaluated before the choice, so any concatenation inside either
		/// string runs in both languages.
		/// </summary>
		private string T(string croatian, string english) => hr ? croatian : english;

		/// <summary>
		/// The invariant culture keeps separators and month names independent of the machine's
		/// locale. The Croatian pattern gives day.month.year with a trailing dot, and the English
		/// one gives the invariant (English) abbreviated month name.
		/// </summary>
		private string When(DateTime time) =>
			time.ToString(hr ? "d.M.yyyy. HH:mm" : "d MMM yyyy HH:mm", CultureInfo.InvariantCulture);

		/// <summary>
		/// The arguments are positional, so their order must match the LoginTexts constructor's
		/// parameters. The last one reuses ProxyTitle, so the login window and the proxy window
		/// show the same wording.
		/// </summary>
		public LoginTexts Login(string app) => new LoginTexts(
			T("Prijava — ", "Sign in — ") + app, T("Licenca za ", "Licence for ") + app,
			T("Prijavite se računom na koji je licenca izdana.", "Sign in with the account the licence was issued to."),
			T("Prijava", "Sign in"), T("Upišite e-mail adresu i lozinku.", "Enter your e-mail address and password."),
			T("E-mail adresa", "E-mail address"), T("Lozinka", "Password"),
			T("Zaboravljena lozinka?", "Forgot your password?"), T("Prijavi se", "Sign in"),
			T("Nemate internet?", "No internet access?"), ProxyTitle);

		/// <summary>
		/// Builds a new LoginAccountTexts on every read.
		/// </summary>
		public LoginAccountTexts Accounts => new LoginAccountTexts(T("zapamćena lozinka", "remembered password"),
			T("Drugi korisnik…", "Another user…"), T("Ukloni račun", "Remove account"),
			T("Prijavi me automatski", "Sign me in automatically"));

		public string EmailRequired => T("Upišite e-mail adresu.", "Enter the e-mail address.");
		/// <summary>
		/// The app name sits mid-sentence in Croatian but at the end in English, so it is
		/// concatenated inside each argument rather than around T.
		/// </summary>
		public string LockedTitle(string app) => T("Licenca za " + app + " nije dostupna", "No licence for " + app);
		public string Ok => T("U redu", "OK");
		public string Cancel => T("Odustani", "Cancel");
		public string Close => T("Zatvori", "Close");

		public string TrayLicence(string app) => app + T(" — licenca", " — licence");
		public string TrayForget => T("Odjava s ovog računala", "Sign out on this computer");
		/// <summary>
		/// The wording promises that the program is saved and closed, and whatever acts on a "yes"
		/// has to keep that promise.
		/// </summary>
		public string ForgetConfirm => T("Prijava na ovom računalu bit će obrisana, a program spremljen i zatvoren. Nastaviti?",
			"The sign-in on this computer will be removed, and the program saved and closed. Continue?");
		public string TrayUpdates => T("Provjeri ažuriranja", "Check for updates");
		public string UpdatesChecking => T("Provjera ažuriranja je pokrenuta.", "Checking for updates.");
		public string UpdatesBusy => T("Provjera ažuriranja je već u tijeku.", "An update check is already running.");
		public string UpdatesFailed => T("Provjeru ažuriranja nije moguće pokrenuti.", "The update check could not be started.");
		public string TrayPortal => T("Korisnički portal", "Customer portal");

		public string CrashTitle(string app) => app + T(" se neočekivano zatvorio", " closed unexpectedly");
		/// <summary>
		/// Reuses CrashTitle, so the message opens with the title's words, and "\n" puts the path
		/// on its own line.
		/// </summary>
		public string CrashText(string app, string path) => CrashTitle(app) + T(". Izvješće za podršku spremljeno je u:\n", ". A report for support was saved to:\n") + path;
		public string OpenFolder => T("Otvori mapu", "Open folder");
		public string TrayDebug => T("Dijagnostičko bilježenje", "Debug logging");
		public string DebugOff => T("Dijagnostičko bilježenje je isključeno.", "Debug logging is off.");
		/// <summary>
		/// The end time goes through When, so it follows the chosen language's date pattern; the
		/// closing period is outside T and shared by both languages.
		/// </summary>
		public string DebugOn(string app, DateTime until) => T("Dijagnostičko bilježenje za " + app + " uključeno je do ", "Debug logging for " + app + " is on until ") + When(until) + ".";
		public string DebugFailed => T("Dijagnostičko bilježenje nije moguće promijeniti.", "Debug logging could not be switched.");
		public string TrayReport => T("Izvješće za podršku", "Report for support");
		/// <summary>
		/// Reuses TrayReport, so the window title starts with the tray entry's words, e.g. "Report
		/// for support — NormeTix".
		/// </summary>
		public string ReportTitle(string app) => TrayReport + " — " + app;
		public string ReportFailed => T("Izvješće nije moguće izraditi.", "The report could not be created.");
		public string ReportSaved(string path) => T("Izvješće je spremljeno u:\n", "The report was saved to:\n") + path;

		public string ActivationTitle => T("Aktivacija bez interneta", "Offline activation");
		public string ActivationIntro => T("Pošaljite kod računala dobavljaču, a zatim uvezite datoteku aktivacije koju dobijete ili zalijepite njezin tekst.",
			"Send the machine code to the vendor, then import the activation file you receive or paste its text.");
		public string MachineCode => T("Kod računala", "Machine code");
		public string Copy => T("Kopiraj", "Copy");
		public string ImportFile => T("Uvezi datoteku…", "Import file…");
		/// <summary>
		/// File dialog filter in "description|pattern" form; *.* lets any file be picked.
		/// </summary>
		public string ActivationFilter => T("Datoteka aktivacije|*.*", "Activation file|*.*");
		public string PasteText => T("Ili zalijepite tekst aktivacije", "Or paste the activation text");
		public string Activate => T("Aktiviraj", "Activate");
		public string Activated => T("Licenca je aktivirana.", "The licence is activated.");
		/// <summary>
		/// Derived from ActivationTitle plus an ellipsis, so the button and the window keep the
		/// same wording.
		/// </summary>
		public string OfflineActivationButton => ActivationTitle + "…";

		public string CountdownTitle(string app) => app + T(" se zatvara", " is closing");
		public string Saving => T("Spremanje rada…", "Saving your work…");
		/// <summary>
		/// The number follows "Još" in Croatian but leads in English, so n is concatenated inside
		/// each argument; for n = 5 English gives "5 s left".
		/// </summary>
		public string SecondsLeft(int n) => T("Još " + n + " s", n + " s left");
		public string CloseNow => T("Zatvori sada", "Close now");
		public string Saved => T("Rad je spremljen.", "Your work is saved.");
		public string SaveFailed => T("Spremanje nije uspjelo.", "Saving failed.");

		public string OfflineTitle => T("Rad bez interneta", "Working offline");
		/// <summary>
		/// The 3 to 6 day range is fixed in this text in both languages and is not read from any
		/// setting.
		/// </summary>
		public string OfflineIntro => T("Licencu možete koristiti bez veze s poslužiteljem 3 do 6 dana. Za to vrijeme ne može se koristiti na drugom računalu.",
			"You can use the licence without a connection to the server for 3 to 6 days. Meanwhile it cannot be used on another computer.");
		public string Days => T("Broj dana", "Days");
		public string Institution => T("Ustanova bez interneta? Aktivirajte datotekom.", "An institution without internet? Activate with a file.");
		public string GoOffline => T("Radi bez interneta", "Go offline");

		public string PasswordTitle => T("Promjena lozinke", "Change password");
		public string CurrentPassword => T("Trenutna lozinka", "Current password");
		public string NewPassword => T("Nova lozinka", "New password");
		public string RepeatPassword => T("Ponovite novu lozinku", "Repeat the new password");
		public string Change => T("Promijeni", "Change");
		public string PasswordsDiffer => T("Nove lozinke se ne podudaraju.", "The new passwords do not match.");
		public string PasswordChanged => T("Lozinka je promijenjena.", "The password was changed.");

		public string ProxyTitle => T("Postavke proxyja", "Proxy settings");
		public string ProxySystem => T("Proxy sustava", "System proxy");
		public string ProxyManual => T("Ručno postavljen proxy", "Manual proxy");
		public string ProxyHost => T("Poslužitelj", "Host");
		/// <summary>
		/// The same in both languages, so there is no T call.
		/// </summary>
		public string ProxyPort => "Port";
		public string ProxyUser => T("Korisničko ime (nije obavezno)", "User name (optional)");
		public string ProxyPassword => T("Lozinka", "Password");
		/// <summary>
		/// The stated range of 1 to 65535 is the message's promise and has to agree with whatever
		/// check shows it.
		/// </summary>
		public string ProxyInvalid => T("Upišite poslužitelj i port od 1 do 65535.", "Enter a host and a port from 1 to 65535.");
		public string ProxySaved => T("Postavke proxyja su spremljene.", "The proxy settings were saved.");
		public string Save => T("Spremi", "Save");
	}
}
