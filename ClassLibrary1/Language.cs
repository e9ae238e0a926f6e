/*
 * Loads interface strings into LanguageBase from conf\<name>.lng, where name is the second word of
 * conf.ini's first line. Any failure stops loading, keeps the entries added so far and sets
 * trueload to 0; it stays 1 only if every line loaded. Failures include a missing file, a line
 * without "; " and a repeated key, because Hashtable.Add throws on duplicates.
 */
using System.Text;
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace ClassLibrary1
{
    public class Language
    {
        public Hashtable LanguageBase;
        public int trueload = 1;
        public string lang;
        public Language()
        {
            LanguageBase = new Hashtable();
            try
            {

                string[] strconfig = File.ReadAllLines(Application.StartupPath + "\\conf\\" + "conf.ini", Encoding.GetEncoding(1251));
                string[] temptext = strconfig[0].Split(new char[]{' '});
                lang = temptext[1];
                string[] langtext = File.ReadAllLines(Application.StartupPath + "\\conf\\" + temptext[1] + ".lng", Encoding.GetEncoding(1251));
                string[] separat = new string[] { "; " };
                for (int i = 0; i < langtext.Length; i++)
                {
                    // Lines starting with // are comments; empty and one-character lines are
                    // passed over.
                    if (langtext[i].Length > 1 && !((langtext[i][0] == '/') && (langtext[i][1] == '/')))
                    {
                        string[] temptextlang = langtext[i].Split(separat, StringSplitOptions.RemoveEmptyEntries);
                        // Only the first two "; "-separated parts are used, and "<br>" becomes a
                        // line break, so "k; a<br>b" maps k to a two-line string.
                        LanguageBase.Add(temptextlang[0], temptextlang[1].Replace("<br>", Environment.NewLine));
                    }
                }
            }
            catch (Exception)
            {
                trueload = 0;
            }
        }
    }
}
