/*
 * Starts the single-instance Windows Forms application behind a license check. Main holds a mutex
 * named after the product; a second launch activates the first instance's window and exits.
 * RunApplication records the first launch date in a common app-data file and a per-user registry
 * value. It then alternates between CheckLicense and the key dialog until one succeeds or the user
 * cancels. CheckLicense accepts a stored unexpired key or an unexpired trial counted from that
 * launch date, and fills the static fields read by the getters. Errors are reported through the
 * shared RavenClient.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.ApplicationServices;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using SharpRaven;
using System.Globalization;
using System.Reflection;
using SharpRaven.Data;

namespace reader_capture
{
	static class Program
	{
		private static readonly string LICENSE_KEY_FILE_NAME = "license";
		private static readonly string INITIAL_LAUNCH_DATE_FILE_NAME = "launch";
		private static readonly string INITIAL_LAUNCH_DATE_REGISTRY_VALUE_NAME = "launch";
		/// <summary>
		/// The trial covers the launch day plus 9 more; CheckLicense adds TRIAL_PERIOD_DAYS - 1 to
		/// the launch date.
		/// </summary>
		private static readonly int TRIAL_PERIOD_DAYS = 10;

		public static readonly string HELP_URL = "https://app.example/reader-capture/";
		public static readonly string LICENSE_STORE_URL = "https://app.example/reader-capture/price";

		/// <summary>
		/// Set only by a successful CheckLicense; null and false until then.
		/// </summary>
		private static DateTime? licenseExpirationDate;
		private static bool isTrialLicense;

		/// <summary>
		/// Created first in Main so every later catch block can report through it.
		/// </summary>
		public static RavenClient ravenClient;


		// SetForegroundWindowを呼び出して指定したウィンドウをアクティブにする
		// - API -
		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		// ShowWindowAsyncをインポートしてウィンドウを表示する
		// - API -
		[DllImport("user32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
		// ウィンドウを元の大きさに戻す
		private const int SW_RESTORE = 9;

		// アプリケーション状態を判定するAPI宣言
		[DllImport("user32.dll")]
		static extern bool IsIconic(IntPtr hWnd);


		[STAThread]
		static void Main()
		{
			Program.ravenClient = new RavenClient("https://SENTRY_PUBLIC_KEY@o0.ingest.sentry.io/SENTRY_PROJECT_ID", null, null, null);

			AssemblyInfo info = new AssemblyInfo(Assembly.GetExecutingAssembly());
			String productName = info.ProductName;

			//プロセスが存在しない時にだけアプリケーションを実行する
			Mutex mut = new Mutex(false, productName);
			bool has_handle = false;
			try
			{
				try
				{
					// A zero timeout tests ownership without blocking; the mutex is already held
					// while another instance runs.
					has_handle = mut.WaitOne(0, false);
				}
				catch (AbandonedMutexException)
				{
					// 破棄されたミューテックスは、呼び出しスレッドによって
					// 所有権を取得したものとして誤って扱われます。
					has_handle = true;
				}
				//ミューテックスが得られなかったか調べる
				if (has_handle == false)
				{
					//すでに起動していると判断して終了
					Process previous_proc = GetPreviousProcess();

					// The other process may be gone or may be a different executable with the same
					// name; then nothing is activated.
					if (previous_proc != null)
					{
						// 起動中のウィンドウをアクティブにする
						ActivateWindow(previous_proc.MainWindowHandle);

					}
					// Returning here still runs finally, which closes the mutex without releasing
					// it because it was never acquired.
					return;
				}

				RunApplication(productName);
			}
			finally
			{
				//ミューテックスを解放する
				if (has_handle)
				{
					mut.ReleaseMutex();
				}
				mut.Close();
			}
		}


		/// <summary>
		/// Restores a minimized window before bringing it forward.
		/// </summary>
		private static void ActivateWindow(IntPtr hWnd)
		{
			// ウィンドウを元の大きさに戻す
			if (IsIconic(hWnd))
			{
				ShowWindowAsync(hWnd, SW_RESTORE);
			}

			// 起動中の同一アプリケーションをアクティブにする
			SetForegroundWindow(hWnd);
		}


		/// <summary>
		/// Matches by process name, then by full executable path compared case-insensitively, so a
		/// same-named program elsewhere is skipped.
		/// </summary>
		public static Process GetPreviousProcess()
		{
			Process curProcess = Process.GetCurrentProcess();
			foreach (Process p in Process.GetProcessesByName(curProcess.ProcessName))
			{
				if (p.Id != curProcess.Id)
				{
					if (string.Compare(p.MainModule.FileName, curProcess.MainModule.FileName, true) == 0)
					{
						return p;
					}
				}
			}
			return null;
		}


		private static void RunApplication(String productName)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Runs before the first CheckLicense so a trial has a start date; failures inside it
			// are only reported.
			CheckAndSaveInitialLaunchDate();

			try
			{
				// Rechecks after every accepted key, so a key that decodes but is already expired
				// leads back to the dialog.
				while (true)
				{
					if (Program.CheckLicense())
					{
						break;
					}

					InputLicenseKeyResult result;
					do
					{
						result = Program.InputLicenseKey(productName, true);
						if (result == InputLicenseKeyResult.CANCELED)
						{
							return;
						}
					} while (result != InputLicenseKeyResult.VALID_LICENSE_KEY);
				}
			}
			catch (Exception ex)
			{
				// Any exception from the license flow ends startup without showing the main form.
				Program.ravenClient.Capture(new SentryEvent(ex));
				return;
			}

			Application.Run(new Form1());
		}


		public static bool CheckLicense()
		{
			DateTime today = DateTime.Now;

			// ライセンスキー（保存されていたら読み込み）
			String licenseKey = Program.LoadLicenseKey();

			// ライセンス期限切れなら新たに入力させる
			License license = License.GetLicense(licenseKey);
			// A decodable key with zero or more days left takes precedence over any trial.
			if (license != null && license.GetRemainingDays(today) >= 0)
			{
				Program.licenseExpirationDate = License.GetLicense(licenseKey).GetExpirationDate();
				Program.isTrialLicense = false;
				return true;
			}

			// ライセンスがなければ体験版の状態かどうか確認する
			try
			{
				// GetInitialLaunchDate throws when the file and registry copies disagree or the
				// date is in the future; the catch reports it and refuses the trial.
				DateTime? startDate = Program.GetInitialLaunchDate();
				if (startDate.HasValue)
				{
					// Example: a first launch on day D gives an expiry of D + 9 at UTC midnight;
					// on D + 9 remainingDays is 0 and the trial passes, and on D + 10 it is -1.
					DateTime expirationDate = new DateTime(
						startDate.Value.Year, startDate.Value.Month, startDate.Value.Day, 0, 0, 0, DateTimeKind.Utc);
					expirationDate = expirationDate.AddDays(Program.TRIAL_PERIOD_DAYS - 1);
					DateTime today_hms0 = DateTime.Now;
					today_hms0 = new DateTime(today_hms0.Year, today_hms0.Month, today_hms0.Day, 0, 0, 0, DateTimeKind.Utc);
					TimeSpan span = expirationDate - today_hms0;
					int remainingDays = (int)((long)span.TotalSeconds / (24 * 60 * 60));

					if (remainingDays >= 0)
					{
						Program.licenseExpirationDate = expirationDate;
						Program.isTrialLicense = true;
						return true;
					}
				}
			} catch (Exception ex)
			{
				Program.ravenClient.Capture(new SentryEvent(ex));
				return false;
			}

			return false;
		}


		private static void SaveLicenseKey(String licenseKey)
		{
			String appDataPath = Program.GetCommonAppDataPath();

			// Locking on typeof(Application) serializes directory creation with the same lock in
			// CheckAndSaveInitialLaunchDate.
			lock (typeof(Application))
			{
				if (!Directory.Exists(appDataPath))
				{
					Directory.CreateDirectory(appDataPath);
				}
			}

			// OpenOrCreate writes from the start of the file without truncating it.
			using (FileStream fs = new FileStream(Path.Combine(appDataPath, Program.LICENSE_KEY_FILE_NAME), FileMode.OpenOrCreate))
			using (StreamWriter writer = new StreamWriter(fs))
			{
				writer.Write(licenseKey);
			}
		}


		private static String LoadLicenseKey()
		{
			String path = Path.Combine(Program.GetCommonAppDataPath(), Program.LICENSE_KEY_FILE_NAME);
			if (!File.Exists(path))
			{
				// An empty string stands for no saved key.
				return "";
			}

			String licenceKey;
			using (FileStream fs = new FileStream(path, FileMode.Open))
			using (StreamReader reader = new StreamReader(fs))
			{
				// The whole file is returned without trimming or normalization.
				licenceKey = reader.ReadToEnd();
			}

			return licenceKey;
		}


		private static String GetCommonAppDataPath()
		{
			return Program.GetFileSystemPath(Environment.SpecialFolder.CommonApplicationData);
		}


		/// <summary>
		/// Builds the special folder path, then the company name with "Inc." removed and trimmed,
		/// then the product name; GetInitialLaunchDateRegistryKey uses the same two names.
		/// </summary>
		private static String GetFileSystemPath(Environment.SpecialFolder folder) {
			AssemblyInfo info = new AssemblyInfo(Assembly.GetExecutingAssembly());
			String companyName = info.CompanyName.Replace("Inc.", "");
			companyName = companyName.Trim();
			return Path.Combine(Environment.GetFolderPath(folder), companyName, info.ProductName);
		}


		public static DateTime? GetLicenseExpirationDate()
		{
			return Program.licenseExpirationDate;
		}


		public static bool IsTrialLicense()
		{
			return Program.isTrialLicense;
		}


		// 初回起動日時を保存する
		private static void CheckAndSaveInitialLaunchDate()
		{
			try
			{
				// Writes only when neither store holds a date; if the stored copies disagree,
				// GetInitialLaunchDate throws and the catch reports it without writing.
				if (Program.GetInitialLaunchDate() == null)
				{
					System.DateTime initDate = System.DateTime.UtcNow;
					// This is the format ToDateTime parses, and the same string goes to the file
					// and the registry so GetInitialLaunchDate can compare them.
					string initDateString = initDate.ToString("yyyy-MM-ddTHH:mm:ssZ");

					string filePath = Program.GetInitialLaunchDateFilePath();
					String appDataPath = Path.GetDirectoryName(filePath);

					lock (typeof(Application))
					{
						if (!Directory.Exists(appDataPath))
						{
							Directory.CreateDirectory(appDataPath);
						}
					}

					using (FileStream fs = new FileStream(filePath, FileMode.OpenOrCreate))
					using (StreamWriter writer = new StreamWriter(fs))
					{
						writer.Write(initDateString);
					}

					String keyName = GetInitialLaunchDateRegistryKey();
					RegistryKey rk = Registry.CurrentUser.OpenSubKey(keyName, true);
					if (rk == null)
					{
						rk = Registry.CurrentUser.CreateSubKey(keyName);
						if (rk == null)
						{
							throw new Exception();
						}
					}
					rk.SetValue(Program.INITIAL_LAUNCH_DATE_REGISTRY_VALUE_NAME, initDateString, RegistryValueKind.String);
				}
			} catch (Exception ex)
			{
				Program.ravenClient.Capture(new SentryEvent(ex));
			}
		}


		private static DateTime? GetInitialLaunchDate()
		{
			String filePath = Program.GetInitialLaunchDateFilePath();
			String keyName = GetInitialLaunchDateRegistryKey();
			// Returns null only when both stores are missing; if just one exists, opening the
			// missing file or parsing the empty registry string throws.
			if (!File.Exists(filePath) && !IsRegistryValueExists(keyName, Program.INITIAL_LAUNCH_DATE_REGISTRY_VALUE_NAME))
			{
				return null;
			}

			String initDateString = String.Empty;
			using (FileStream fs = new FileStream(filePath, FileMode.Open))
			using (StreamReader reader = new StreamReader(fs))
			{
				initDateString = reader.ReadToEnd();
			}
			DateTime initDate = Program.ToDateTime(initDateString);

			initDateString = String.Empty;
			RegistryKey rk = Registry.CurrentUser.OpenSubKey(keyName);
			if (rk != null)
			{
				initDateString = (String)rk.GetValue(Program.INITIAL_LAUNCH_DATE_REGISTRY_VALUE_NAME);
			}
			DateTime initDateFromRegistry = Program.ToDateTime(initDateString);

			// Both copies must parse to the same instant, otherwise this throws.
			if (initDate != initDateFromRegistry)
			{
				throw new Exception();
			}

			// A launch date later than now also throws.
			if (initDate > DateTime.Now)
			{
				throw new Exception();
			}

			return initDate;
		}


		private static String GetInitialLaunchDateFilePath()
		{
			return Path.Combine(Program.GetCommonAppDataPath(), Program.INITIAL_LAUNCH_DATE_FILE_NAME);
		}


		private static DateTime ToDateTime(string dateTimeString)
		{
			// T and Z are escaped so they match as literal characters; AssumeUniversal reads the
			// value as UTC.
			return DateTime.ParseExact(
				dateTimeString, @"yyyy-MM-dd\THH:mm:ss\Z",
				CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
		}


		private static String GetInitialLaunchDateRegistryKey()
		{
			AssemblyInfo info = new AssemblyInfo(Assembly.GetExecutingAssembly());
			String companyName = info.CompanyName.Replace("Inc.", "");
			companyName = companyName.Trim();
			return @"Software\" + companyName + @"\" + info.ProductName;
		}


		private static bool IsRegistryValueExists(String keyName, String valueName)
		{
			RegistryKey rk = Registry.CurrentUser.OpenSubKey(keyName);

			if (rk == null)
			{
				return false;
			}
			return rk.GetValue(valueName, null) != null;
		}


		/// <summary>
		/// Builds a fixed 400x120 dialog in code; input is passed by ref so the typed text comes
		/// back along with the DialogResult. Closing the window also yields Cancel.
		/// </summary>
		private static DialogResult ShowInputDialog(String title, ref string input, bool hasExpired)
		{
			System.Drawing.Size size = new System.Drawing.Size(400, 120);
			DialogResult result;
			using (Form inputBox = new Form())
			{
				inputBox.FormBorderStyle = FormBorderStyle.FixedDialog;
				inputBox.ClientSize = size;
				inputBox.Text = title;

				Label label = new Label();
				label.Size = new System.Drawing.Size(size.Width - 20, 33);
				label.Location = new System.Drawing.Point(10, 10);
				if (hasExpired)
				{
					label.Text = "ライセンス期限が切れています。\r\n新しいライセンスキーを入力してください。";
				}
				else
				{
					label.Text = "ライセンス期限を更新します。\r\n新しいライセンスキーを入力してください。";
				}
				inputBox.Controls.Add(label);

				TextBox textBox = new TextBox();
				textBox.Size = new System.Drawing.Size(size.Width - 20, 19);
				textBox.Location = new System.Drawing.Point(10, 43);
				textBox.Text = input;
				inputBox.Controls.Add(textBox);

				Button okButton = new Button();
				okButton.DialogResult = DialogResult.OK;
				okButton.Name = "okButton";
				okButton.Size = new System.Drawing.Size(75, 23);
				okButton.Text = "OK";
				okButton.Location = new System.Drawing.Point(size.Width - 170, size.Height - 23 - 10);
				inputBox.Controls.Add(okButton);

				Button cancelButton = new Button();
				cancelButton.DialogResult = DialogResult.Cancel;
				cancelButton.Name = "cancelButton";
				cancelButton.Size = new System.Drawing.Size(75, 23);
				cancelButton.Text = "キャンセル";
				cancelButton.Location = new System.Drawing.Point(size.Width - 85, size.Height - 23 - 10);
				inputBox.Controls.Add(cancelButton);

				Button buyButton = new Button();
				buyButton.Name = "buyButton";
				buyButton.Size = new System.Drawing.Size(88, 23);
				buyButton.Text = "ライセンス購入";
				buyButton.Location = new System.Drawing.Point(10, size.Height - 23 - 10);
				// The buy button has no DialogResult, so it opens the store page and leaves the
				// dialog open.
				buyButton.Click += (object sender, EventArgs args) =>
				{
					System.Diagnostics.Process.Start(Program.LICENSE_STORE_URL);
				};
				inputBox.Controls.Add(buyButton);

				inputBox.AcceptButton = okButton;
				inputBox.CancelButton = cancelButton;

				inputBox.StartPosition = FormStartPosition.CenterScreen;
				
				result = inputBox.ShowDialog();
				input = textBox.Text;
			}
			return result;
		}


		/// <summary>
		/// Returns CANCELED on Cancel and INVALID_LICENSE_KEY for a key of the wrong length or one
		/// that cannot be decoded. Otherwise it saves the key and returns VALID_LICENSE_KEY, even
		/// when the key is already expired, since CheckLicense rejects that case afterwards.
		/// hasExpired only changes the dialog's label.
		/// </summary>
		public static InputLicenseKeyResult InputLicenseKey(String productName, bool hasExpired)
		{
			String licenseKey = string.Empty;
			DialogResult result = ShowInputDialog(productName, ref licenseKey, hasExpired);

			if (result == DialogResult.Cancel)
			{
				return InputLicenseKeyResult.CANCELED;
			}

			licenseKey = License.NormalizeLicenseKey(licenseKey);

			bool valid = false;
			// && skips decoding for a key of the wrong length.
			if (License.ValidateNormilizedLicenseKeyFormat(licenseKey) &&
				License.GetRemainingDays(licenseKey, DateTime.Now) != License.REM_DAYS_INVALID_KEY)
			{
				valid = true;
			}

			if (valid)
			{
				SaveLicenseKey(licenseKey);
				DateTime? expirationDate = License.GetLicense(licenseKey).GetExpirationDate();
				String expirationDateText = "";
				if (expirationDate == null)
				{
					expirationDateText = "無期限";
				}
				else
				{
					DateTime value = (DateTime)expirationDate;
					expirationDateText = String.Format("{0}年{1}月{2}日", value.Year, value.Month, value.Day);
				}
				MessageBox.Show("ライセンス情報を更新しました。\n\nライセンス期限: " + expirationDateText, productName);
				return InputLicenseKeyResult.VALID_LICENSE_KEY;
			}
			else
			{
				MessageBox.Show("不正なライセンスキーです。", productName);
				return InputLicenseKeyResult.INVALID_LICENSE_KEY;
			}
		}
	}
}
