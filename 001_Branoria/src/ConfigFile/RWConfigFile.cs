/*
 * Reads and writes the application's settings in an INI file through an IniFiles instance, which
 * the constructor creates and which fails there if the path is invalid or the file is missing. The
 * selected peripheral name is kept under section Peripheral, key SelectedPeripheral, and the last
 * loaded XML path under section FilePath, key XMLFilePath. IsLoadXMLFile only validates a path and
 * returns nothing, reporting problems by exceptions.
 */
using System;
using System.Security;
using System.IO;

namespace Branoria.ConfigFile
{
    public class RWConfigFile
    {
        /// <summary>
        /// RWConfig_{ProductName}.iniの格納先を返す
        /// </summary>
        public IniFiles ini;

        /// <summary>
        /// <para>コンストラクタ</para>
        /// <para>指定されたRWConfig_{ProductName}.iniが存在しなかった場合は、</para>
        /// <para>FileNotFoundExceptionを投げる。</para>
        /// </summary>
        /// <param name="filePath">RWConfig_{ProductName}.iniのファイル名</param>
        public RWConfigFile(string filePath)
        {
            ini = new IniFiles(filePath);
        }

        /// <summary>
        /// iniファイルからペリフェラル情報を読み取る
        /// </summary>
        public string ReadConfigFile()
        {
            string selectedPeripheralsName;

            selectedPeripheralsName = ini["Peripheral", "SelectedPeripheral"];
            

            // Because IniFiles returns an empty string for a missing key, an absent entry and an
            // empty one both end in FormatException here.
            if (selectedPeripheralsName.Equals(""))
            {
                throw new System.FormatException();
            }

            return selectedPeripheralsName;
        }

        /// <summary>
        /// パレットウインドウをxmlファイル上で選択した情報を書き込む
        /// </summary>
        /// <param name="name">ペリフェラルの名前</param>
        public void WriteConfigFile(string name)
        {
            ini["Peripheral", "SelectedPeripheral"] = name;
        }

        /// <summary>
        /// 前回ロードしたxmlファイルのパスをiniファイルから読み取る
        /// </summary>
        /// <returns>xmlファイルパス</returns>
        public string LoadXMLFilePath()
        {
            // Nothing is checked here: a missing entry comes back as an empty string, which
            // IsLoadXMLFile turns into FormatException.
            return ini["FilePath", "XMLFilePath"];
        }

        

        /// <summary>
        /// xmlファイルをちゃんと入力したかの確認
        /// </summary>
        /// <param name="xmlFilePath">xmlファイルパス</param>
        public void IsLoadXMLFile(string xmlFilePath)
        {
            // An empty path gives FormatException; a null path skips this test and, since
            // File.Exists returns false for null, ends as FileNotFoundException.
            if (xmlFilePath == "")
            {
                throw new System.FormatException();
            }
            if (!File.Exists(xmlFilePath))
            {
                throw new System.IO.FileNotFoundException();
            }
        }

    }
}
