/*
 * Wraps one INI file for reading and writing string values through the Win32
 * GetPrivateProfileString and WritePrivateProfileString calls. The constructor checks that the
 * path parses as a path and that the file already exists, then keeps the path. Every later read or
 * write through the two-key indexer goes to that path. Reads return an empty string when the
 * section or key is absent, so callers cannot tell a missing key from an empty value.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Security;


namespace Branoria.ConfigFile
{
    public class IniFiles
    {
		/// <summary>
        /// <para>iniファイル名を返す</para>
        /// </summary>
        public string filePath;
		/// <summary>
		/// <para>INIファイルから文字列を読取る為の関数</para>
        /// <para>第1引数：文字列が格納されているiniファイル内のセクション名</para>
        /// <para>第2引数：文字列が格納されているiniファイル内のキー名</para>
        /// <para>第3引数：設定名が無かった場合に返す初期値</para>
        /// <para>第4引数：取得した文字列を格納するStringBuilder</para>
        /// <para>第5引数：取得する文字列のサイズ（byte指定）</para>
        /// <para>第6引数：iniファイル名</para>
		/// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString (
            string lpApplicationName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedstring,
            int nSize,
            string lpFileName);

		/// <summary>
		/// <para>INIファイルへ文字列を書込む為の関数</para>
        /// <para>第1引数：書込む文字列を格納するiniファイル内のセクション名</para>
        /// <para>第2引数：書込む文字列を格納するiniファイル内のキー名</para>
        /// <para>第3引数：書込む文字列</para>
        /// <para>第4引数：iniファイル名</para>
		/// </summary>
        [DllImport("kernel32.dll")]
        private static extern int WritePrivateProfileString (
            string lpApplicationName,
            string lpKeyName,
            string lpstring,
            string lpFileName);

        /// <summary>
        /// <para>コンストラクタ</para>
        /// <para>ファイル名が無効な場合はArgumentExceptionを、</para>
        /// <para>指定されたiniファイルが存在しなかった場合はFileNotFoundExceptionを投げる。</para>
        /// </summary>
        /// <param name="filePath">iniファイル名</param>
        public IniFiles(string filePath)
        {
            this.filePath = filePath;

            // The name check runs before the existence check, so a path with invalid characters
            // gives ArgumentException rather than FileNotFoundException; a null path also ends
            // here, because IsValidFileName returns false for it.
            if (!IsValidFileName(filePath))
            {
                throw new System.ArgumentException();
            }

            //iniファイルの存在確認
            if (!System.IO.File.Exists(filePath))
            {
                throw new System.IO.FileNotFoundException();
            }
        }

        /// <summary>
        /// iniファイル上の文字列を操作する為のプロパティ
        /// </summary>
        /// <param name="section">文字列の格納先となるiniファイルのセクション名</param>
        /// <param name="key">文字列の格納先となるiniファイルのキー名</param>
        public string this[string section, string key]
        {
            //iniファイルから文字列を読み込む為のGet記述
            get
            {
                // The 256-character buffer caps each read: the API copies at most nSize minus one
                // characters plus a terminator, so longer values come back cut short. A missing
                // section or key yields the empty default.
                StringBuilder sb = new StringBuilder(256);
                GetPrivateProfileString(section, key, string.Empty, sb, sb.Capacity, filePath);
                return sb.ToString();
            }

            //iniファイルに文字列を書き込む為のSet記述
            set
            {
                // WritePrivateProfileString adds the section and key when they do not exist yet,
                // and a null value removes the key instead of writing text.
                WritePrivateProfileString(section, key, value, filePath);
            }
        }

        /// <summary>
        /// <para>ファイル名が有効かどうか調べます。</para>
        /// </summary>
        public static bool IsValidFileName(string fileName)
        {
            try
            {
                // Only whether GetFullPath throws matters; the resolved path is discarded.
                // ArgumentException (including ArgumentNullException for null, which derives from
                // it) and SecurityException give false; any other exception type propagates to the
                // caller.
                System.IO.Path.GetFullPath(fileName);
            }
            catch (System.ArgumentException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
            return true;
        }
    }
}
