/*
 * Loads the battery care settings XML from the path GetFilePath gives. If loading fails, it falls
 * back to the default document in StringTable. It exposes the values of the Data, Default and
 * ConfirmFlag elements. Each instance holds its own copy of the document. The two setters update
 * the matching elements and save the whole document at once, so a save also writes the other
 * values this instance loaded.
 */
namespace Sony.PELVOVAN.Utility.BCF
{
    using System;
    using System.Windows.Forms;
    using System.Xml;
    using System.IO;
 
    public class XmlData
    {
        private const string  		BCF_SET_DATA   = "Data";
        private const string        BCF_DEFAULT    = "Default";
        private const string        BCF_CONFIRM_FLAG    = "ConfirmFlag";

        private int m_BCFModeData;
        private int m_BCFDefault;
        private bool m_ConfirmFlag;
        private string m_fileName = "";

        private XmlDocument m_Document = new XmlDocument(); 

        public XmlData()
        {
            if (!DateManager.GetFilePath(out m_fileName))
            {
                m_fileName = "BatteryCareFunction.xml";
            }

            // フォルダパスの取得
            // The short fallback name has no folder of its own: it lies in the current one.
            string directoryName = m_fileName.Length > 29 ? m_fileName.Remove(m_fileName.Length - 29, 29) : ".";
            
            // フォルダが存在しなければ作成
            if(System.IO.Directory.Exists(directoryName) == false)
            {
                // This step is not guarded, so a failure to create the folder throws out of the
                // constructor.
                System.IO.Directory.CreateDirectory(directoryName);
            }

            // XMLファイルの読込
            try
            {
                m_Document.Load(m_fileName);
            }
            catch
            {
                // The default document is only parsed here, not written; the file is first created
                // when a setter saves.
                m_Document.LoadXml(StringTable.BCF_STR_XML);
                Console.WriteLine(m_fileName);
                Console.WriteLine(" load dat error!");
            }

            // XML docのBCF_SET_DATAタグの参照一覧を取得
            // 取得した各タグの”値”をm_BCFModeDataに設定
            XmlNodeList dataList = m_Document.GetElementsByTagName(BCF_SET_DATA);
            
            foreach (XmlNode node in dataList)
            {
                // If there are several Data elements, the last one wins; if there are none, the
                // value stays 0. Convert.ToInt16 throws on non-numeric text or on values outside
                // -32768..32767, and the constructor does not catch it.
                m_BCFModeData = Convert.ToInt16(node.InnerText);
            }
            // XML docのBCF_DEFAULTタグの参照一覧を取得
            // 取得した各タグの”値”をm_BCFDefaultに設定
            dataList = m_Document.GetElementsByTagName(BCF_DEFAULT);
            foreach (XmlNode node in dataList)
            {
                m_BCFDefault = Convert.ToInt16(node.InnerText);
            }
            // XML docのConfirmFlagタグの参照一覧を取得
            // 取得した各タグの"1"or否を判定し、"1"であればtrue,それ以外はfalse
            dataList = m_Document.GetElementsByTagName(BCF_CONFIRM_FLAG);
            foreach (XmlNode node in dataList)
            {
                // Only the exact text "1" counts as true, so "true" or " 1" gives false; a missing
                // element leaves the flag false.
                if("1" == node.InnerText)
                {
                    m_ConfirmFlag = true;
                }
                else
                {
                    m_ConfirmFlag = false;
                }
            }
        }
        public int BCFDefault
        {
            get
            {
                return m_BCFDefault;
            }
        }

        public bool ConfirmFlag
        {
            get
            {
                return m_ConfirmFlag;
            }
            set
            {
                try
                {
                    m_ConfirmFlag = value;

                    // 更新に失敗した時に値が入らないのを防ぐため再度データを取得して更新している

                    XmlNodeList dataList = m_Document.GetElementsByTagName(BCF_CONFIRM_FLAG); 
                    foreach (XmlNode node in dataList)
                    {
                        if(m_ConfirmFlag)
                        {
                            node.InnerText = "1";
                        }else
                        {
                            node.InnerText = "0";
                        }
                    }

                    // The file is saved even when no ConfirmFlag element exists, in which case
                    // nothing is added. If saving fails, the field keeps the new value but the
                    // file does not.
                    m_Document.Save(m_fileName); 
                }
                catch
                {
                    Console.WriteLine(" writer xml error! ");
                }
            }
        }
        public int BCFModeData
        {
            get
            {
                return m_BCFModeData;
            }
            set
            {
                try
                {
                    m_BCFModeData = value;

                    // 更新に失敗した時に値が入らないのを防ぐため再度データを取得して更新している

                    XmlNodeList dataList = m_Document.GetElementsByTagName(BCF_SET_DATA); 
                    foreach (XmlNode node in dataList)
                    {
                        // Written as decimal text, and the next constructor reads it back with
                        // Convert.ToInt16, so only values within the Int16 range load again.
                        node.InnerText = m_BCFModeData.ToString();
                    }
                    m_Document.Save(m_fileName); 
                }
                catch
                {
                    Console.WriteLine(" writer xml error! ");
                }
            }
        }
    }
}
