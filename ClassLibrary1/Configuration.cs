/*
 * Reads and updates conf\conf.ini next to the executable, decoded as code page 1251, where each
 * line holds a word and a value separated by a space. The constructor loads the values into
 * masconfig by line index, and WriteConfParam rewrites one line on disk. The two share only the
 * file, so masconfig does not see a write until a new Configuration is made.
 */
using System.Text;
using System;
using System.IO;
using System.Windows.Forms;

namespace ClassLibrary1
{
    public class Configuration
    {
        /// <summary>
        /// Stays null if the file can't be read; an entry stays null for a line with no space.
        /// </summary>
        public string[] masconfig;
        /// <summary>
        /// Returns 0 on success and -1 if the file can't be read or written, index is outside the
        /// file, or the line has no space. The line is rebuilt from its first two words only, so "a
        /// 1 x" set to "5" becomes "a 5".
        /// </summary>
        public int WriteConfParam(int index, string value)
        {
            try
            {
                string[] strconfig = File.ReadAllLines(Application.StartupPath + "\\conf\\" + "conf.ini", Encoding.GetEncoding(1251));
                string[] temptext = strconfig[index].Split(new char[] { ' ' });
                temptext[1] = value;
                strconfig[index] = temptext[0] + " " + temptext[1];
                File.WriteAllLines(Application.StartupPath + "\\conf\\" + "conf.ini", strconfig, Encoding.GetEncoding(1251));

            }
            catch (Exception)
            {
                return (-1);
            }
            return (0);
        }

        public Configuration()
        {
            try
            {

                string[] strconfig = File.ReadAllLines(Application.StartupPath + "\\conf\\" + "conf.ini", Encoding.GetEncoding(1251));
                masconfig = new string[strconfig.Length];
                for (int i = 0; i < strconfig.Length; i++)
                {
                    string[] temptext = strconfig[i].Split(' ');
                    // Each value is the second space-separated word of its line, indexed by line
                    // number; a line without a space has no value and the next lines are read on.
                    if (temptext.Length > 1)
                    {
                        masconfig[i] = temptext[1];
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
