/*
 * Loads installer configuration from Setup.xml in the executable's folder into eight string
 * arrays, one per tag, exposed through read-only properties. Each array comes from a separate
 * UIStRead call that reopens and scans the whole file, so construction reads the file eight times.
 * Within a tag, items are child elements numbered from 0.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace Setup
{
    class Settings
    {
        private string[] _MakeFolder;
        private string[] _FromCopy;
        private string[] _ToCopy;
        private string[] _Shortcut;
        private string[] _Registory;
        private string[] _Title;
        private string[] _Message;
        private string[] _Error;

        /// <summary>
        /// Tag names are used exactly as they appear in Setup.xml: registry entries come from the
        /// element named Redistory and the title from DipTitle.
        /// </summary>
        public Settings()
        {
            _MakeFolder = UIStRead("MakeFolder");      //インストールフォルダ作成設定読込
            _FromCopy = UIStRead("FromCopyFile");      //コピー元ファイルパス読込み
            _ToCopy = UIStRead("ToCopyFile");         //コピー先ファイルパス読込み
            _Shortcut = UIStRead("Shortcut");        //PCスタートメニューにショートカット作成
            _Registory = UIStRead("Redistory");       //レジストリ登録項目
            _Title = UIStRead("DipTitle");          //ダイアログタイトル読込み
            _Message = UIStRead("MessageSt");        //ダイアログメッセージ読込み
            _Error = UIStRead("ErrorSt");           //エラーメッセージ読込み
        }

        //フォルダ作成設定配列の取り出し
        public string[] MakeFolder
        {
            get
            {
                return _MakeFolder;
            }
        }

        //コピー元配列の取り出し
        public string[] FromCopyFile
        {
            get
            {
                return _FromCopy;
            }
        }

        //コピー先配列の取り出し
        public string[] ToCopyFile
        {
            get
            {
                return _ToCopy;
            }
        }

        //ショートカット作成配列の取り出し
        public string[] Shortcut
        {
            get
            {
                return _Shortcut;
            }
        }

        //レジストリ配列の取り出し
        public string[] RegistoryInfo
        {
            get
            {
                return _Registory;
            }
        }

        //タイトル配列の取り出し
        public string[] Title
        {
            get
            {
                return _Title;
            }
        }

        //メッセージ配列の取り出し
        public string[] Message
        {
            get
            {
                return _Message;
            }
        }

        //エラーメッセージ配列の取り出し
        public string[] Error
        {
            get
            {
                return _Error;
            }
        }

        /// <summary>
        /// Collects the text of elements named TagName0, TagName1 and so on, in order. Numbering
        /// must run consecutively from 0, because after a gap no later name can match.
        /// &lt;MakeFolder0&gt;Tool&lt;/MakeFolder0&gt;&lt;MakeFolder1&gt;Tool\Data&lt;/MakeFolder1&gt;
        /// gives {"Tool", "Tool\Data"}.
        /// </summary>
        private string[] UIStRead(string TagName)
        {
            ArrayList st = new ArrayList();
            int num = 0;

            string appPath = Application.StartupPath;
            String path = Path.Combine(appPath, "Setup.xml");

            // Returns null rather than an empty array when Setup.xml is absent; when the file
            // exists but holds no matching elements, the result is empty.
            if (!File.Exists(path)) { return null; }

            XmlTextReader reader = new XmlTextReader(path);
            try
            {
                while (reader.Read())
                {
                    // Meeting the bare TagName element again discards the items gathered so far,
                    // so only the last such group in the file is kept.
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // 要素のローカル名を取得
                        if (reader.LocalName.Equals(TagName))
                        {
                            //先頭にきた時点で配列初期化
                            st = new ArrayList();
                            num = 0;
                        }
                        else if (reader.LocalName.Equals(TagName + num) )
                        {
                            // 現在位置の文字列を取り出してリストに追加
                            string element_string = reader.ReadString();
                            // ReadString returns the element's text content, and num then advances
                            // so that only the next-numbered name can match.
                            st.Add(element_string);
                            num++;
                        }
                    }
                }
            }
            finally
            {
                // The reader is closed even when malformed XML makes Read throw, and the exception
                // then leaves the constructor.
                reader.Close();
            }
            return (string[])st.ToArray(typeof(string));
        }

    }

}
