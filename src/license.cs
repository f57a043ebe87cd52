/*
 * Encodes and decodes license records. Four fields — expiration in days since the Unix epoch,
 * version, type byte and random number — are packed into 7 bytes and encrypted with TripleDES
 * under a key and IV derived from a fixed password and salt. The hex ciphertext is then spelled
 * with a 32-character alphabet in which each hex digit has two spellings, chosen by a Random
 * seeded from randomNumber. GetLicense reverses the mapping and decryption and returns null for an
 * unknown character or failed decryption. The remaining-days helpers build on it, while normalize,
 * validate and format handle the grouped form users type.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace reader_capture
{
	class License
	{
		/// <summary>
		/// -1 in expirationDate marks a license without expiry; GetExpirationDate returns null for
		/// it.
		/// </summary>
		public static readonly short INFINITE_EXPIRATION_DATE = -1;
		public static readonly short MAX_RANDOM_NUMBER = 32767;
		/// <summary>
		/// Sentinels from GetRemainingDays: MinValue for an undecodable key, MaxValue for a license
		/// without expiry.
		/// </summary>
		public static readonly int REM_DAYS_INVALID_KEY = Int32.MinValue;
		public static readonly int REM_DAYS_INFINITE = Int32.MaxValue;

		/// <summary>
		/// Day count since the Unix epoch, held in a short.
		/// </summary>
		public short expirationDate;
		public short version;
		public byte type;
		public short randomNumber;

		public const byte TypeProduction = 0;
		public const byte TypeEvaluation = 1;

		private readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		// 置換元文字列
		private const string repSrc = "0123456789ABCDEF";
		// 置換先文字列
		private const string repDst = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
		// salt
		private const string saltString = "<salt placeholder>";
		// Password
		private const string password = "<license password placeholder>";
		// ライセンスキーの長さ
		private const int licenseKeyLength = 16;


		public License()
		{
			this.expirationDate = 0;
			this.version = 0;
			this.type = 0;
			this.randomNumber = 0;
		}


		// ライセンスキーをライセンスに変換する
		public static License GetLicense(String licenseKey)
		{
			// 文字列置換
			String converted = "";
			char uChar = '\0';
			// Each character's position in repDst modulo 16 picks a hex digit, so positions i and
			// i + 16 both decode to repSrc[i]; any other character rejects the key.
			foreach (char srcChar in licenseKey)
			{
				uChar = srcChar;
				int index = License.repDst.IndexOf(uChar);
				if (index == -1) return null;

				index %= License.repSrc.Length;
				converted += License.repSrc[index];
			}

			// Pairs of hex digits become bytes; an odd-length string drops its last digit.
			byte[] srcByteArray = new byte[converted.Length / 2];
			for (int i = 0; i <= converted.Length / 2 - 1; i++)
			{
				srcByteArray[i] = Convert.ToByte(converted[i * 2] + "" + converted[i * 2 + 1], 16);
			}

			// 復号
			byte[] decryptedByteArray = License.Decrypt(srcByteArray, License.password);
			// Decrypt returns null when decryption fails, and that rejects the key.
			if (decryptedByteArray == null)
			{
				return null;
			}

			// Offsets mirror ToByteArray: bytes 0-1 expiration, 2-3 version, 4 type, 5-6 random
			// number.
			return new License
			{
				expirationDate = BitConverter.ToInt16(decryptedByteArray, 0),
				version = BitConverter.ToInt16(decryptedByteArray, 2),
				type = decryptedByteArray[4],
				randomNumber = BitConverter.ToInt16(decryptedByteArray, 5),
			};
		}


		public static String NormalizeLicenseKey(String licenseKey)
		{
			// ライセンスキーを正規化する
			// トリムして、ハイフンを取り去り、大文字にする
			return licenseKey.Trim().Replace("-", "").ToUpper();
		}


		/// <summary>
		/// Only the length is checked; characters are checked later by GetLicense.
		/// </summary>
		public static bool ValidateNormilizedLicenseKeyFormat(String licenseKey)
		{
			// （ハイフンを除く文字列として）ライセンスキーの形式が正しいか検査する
			return licenseKey.Length == License.licenseKeyLength;
		}


		/// <summary>
		/// Groups every 4 characters with hyphens, e.g. 16 characters become four groups joined by
		/// three hyphens; characters past the last full group are dropped.
		/// </summary>
		public static String FormatNormilizedLicenseKey(String licenseKey)
		{
			String formatedLicenseKey = "";
			int maxWord = licenseKey.Length / 4 - 1;
			for (int i = 0; i <= maxWord; i++)
			{
				formatedLicenseKey += licenseKey.Substring(i * 4, 4);
				if (i != maxWord)
				{
					formatedLicenseKey += "-";
				}
			}
			return formatedLicenseKey;
		}


		/// <summary>
		/// Produces 7 bytes in the order 2 + 2 + 1 + 2, read back by GetLicense with the same
		/// offsets.
		/// </summary>
		private byte[] ToByteArray()
		{
			// それぞれフィールドをbyte列に変換する
			byte[] expirationDateArray = BitConverter.GetBytes(this.expirationDate);
			byte[] versionArray = BitConverter.GetBytes(this.version);
			byte[] typeArray = { this.type };
			byte[] randomNumberArray = BitConverter.GetBytes(this.randomNumber);

			// ライセンス情報
			byte[] licenseInfoArray = new byte[
				expirationDateArray.Length + versionArray.Length + typeArray.Length + randomNumberArray.Length];
			expirationDateArray.CopyTo(licenseInfoArray, 0);
			versionArray.CopyTo(licenseInfoArray, expirationDateArray.Length);
			typeArray.CopyTo(licenseInfoArray, expirationDateArray.Length + versionArray.Length);
			randomNumberArray.CopyTo(
				licenseInfoArray, expirationDateArray.Length + versionArray.Length + typeArray.Length);

			return licenseInfoArray;
		}


		public String GetLicenseKey()
		{
			// ライセンス情報を暗号化し、
			// 16進数の文字から使用する文字に置換して
			// ライセンスキーを作る

			byte[] srcByteArray = License.Encrypt(ToByteArray(), License.password);
			// 7 bytes encrypt to one 8-byte TripleDES block with the default padding, giving the
			// 16 hex digits that ValidateNormilizedLicenseKeyFormat expects.
			string converted = BitConverter.ToString(srcByteArray).Replace("-", "").ToUpper();

			// 符号文字列作成
			String licenseKey = "";
			// Seeding with randomNumber makes a license map to the same key each time; each coin
			// flip picks one of the two repDst spellings of the digit, which GetLicense undoes
			// with modulo 16.
			Random rnd = new Random(this.randomNumber);
			char uChar = '\0';
			foreach (char srcChar in converted)
			{
				uChar = srcChar;
				int index = License.repSrc.IndexOf(uChar);
				if (rnd.Next(2) == 0) index += License.repSrc.Length;
				licenseKey += License.repDst[index];
			}

			return licenseKey;
		}


		/// <summary>
		/// Encrypt and Decrypt derive the same key and IV from the password on every call, so the
		/// two stay symmetric without storing an IV in the key.
		/// </summary>
		public static byte[] Encrypt(byte[] source, string password)
		{
			var tdes = new TripleDESCryptoServiceProvider();
			byte[] key = null;
			byte[] iv = null;
			License.GenerateKeyFromPassword(password, tdes.KeySize, out key, tdes.BlockSize, out iv);
			tdes.Key = key;
			tdes.IV = iv;

			Byte[] encrypted;
			using (ICryptoTransform encryptor = tdes.CreateEncryptor())
			{
				encrypted = encryptor.TransformFinalBlock(source, 0, source.Length);
			}

			return encrypted;
		}


		public static byte[] Decrypt(byte[] source, string password)
		{
			var tdes = new TripleDESCryptoServiceProvider();
			byte[] key = null;
			byte[] iv = null;
			License.GenerateKeyFromPassword(password, tdes.KeySize, out key, tdes.BlockSize, out iv);
			tdes.Key = key;
			tdes.IV = iv;

			Byte[] decrypted;
			using (ICryptoTransform decryptor = tdes.CreateDecryptor())
			{
				try
				{
					decrypted = decryptor.TransformFinalBlock(source, 0, source.Length);
				}
				catch (CryptographicException)
				{
					// A failed padding check or input of invalid length surfaces as
					// CryptographicException and becomes null.
					return null;
				}
			}

			return decrypted;
		}


		/// <summary>
		/// PBKDF2 with 1000 iterations; consecutive GetBytes calls continue one output stream, so
		/// the IV is the bytes after the key. The default TripleDES sizes give a 24-byte key and an
		/// 8-byte IV.
		/// </summary>
		private static void GenerateKeyFromPassword(
			string password, int keySize, out byte[] key, int blockSize, out byte[] iv)
		{
			byte[] salt = Encoding.UTF8.GetBytes(License.saltString);

			var rfc2898 = new Rfc2898DeriveBytes(password, salt);
			rfc2898.IterationCount = 1000;

			key = rfc2898.GetBytes(keySize / 8);
			iv = rfc2898.GetBytes(blockSize / 8);
		}


		public DateTime? GetExpirationDate()
		{
			if (this.expirationDate == INFINITE_EXPIRATION_DATE)
			{
				 return null;
			}
			// E.g. expirationDate 1 gives the epoch plus 86400 seconds, midnight UTC of the next
			// day.
			return this.UnixEpoch.AddSeconds(this.expirationDate * 24 * 60 * 60);
		}


		public void SetExpirationDate(DateTime? expirationDate)
		{
			if (expirationDate == null)
			{
				this.expirationDate = INFINITE_EXPIRATION_DATE;
				return;
			}

			DateTime dt = expirationDate.Value;
			// Only the calendar date is kept and treated as UTC whatever the input's Kind, so the
			// division yields a whole day count.
			dt = new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, DateTimeKind.Utc);
			TimeSpan span = dt - this.UnixEpoch;
			this.expirationDate = (short)((long)span.TotalSeconds / (24 * 60 * 60));
		}


		/// <summary>
		/// Whole days from today's date, taken as UTC midnight, to the expiration: 0 means it
		/// expires today, negative means expired, and REM_DAYS_INFINITE means no expiry.
		/// </summary>
		public int GetRemainingDays(DateTime today)
		{
			DateTime? expirationDate = this.GetExpirationDate();

			if (expirationDate == null) return License.REM_DAYS_INFINITE;

			DateTime today_hms0 = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0, DateTimeKind.Utc);
			TimeSpan span = expirationDate.Value - today_hms0;
			return (int)((long)span.TotalSeconds / (24 * 60 * 60));
		}


		/// <summary>
		/// Decodes the key first and returns REM_DAYS_INVALID_KEY when that fails.
		/// </summary>
		public static int GetRemainingDays(String licenseKey, DateTime today)
		{
			License license = License.GetLicense(licenseKey);
			if (license == null)
			{
				return License.REM_DAYS_INVALID_KEY;
			}

			return license.GetRemainingDays(today);
		}
	}
}
