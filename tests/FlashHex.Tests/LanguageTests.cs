/*
 * Checks the language switch on a live form and the conf/ rules under it: Language loading the
 * file named by conf.ini, the Russian fallback when that file is missing, and
 * Configuration.WriteConfParam rewriting one line of conf.ini. Each test begins and ends with
 * CopyConf, directly or through Rig, since they rewrite conf.ini and create xx.lng in the conf
 * folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ClassLibrary1;
using FlashHex2;
using Xunit;

namespace FlashHex.Tests
{
    // The language job and the conf/ rules it rests on, on the real conf/ files.
    public class LanguageTests
    {
        [Fact]
        public void EnButtonRewritesConfIniAndRetitlesTheForm()
        {
            // No programmer is needed, so Rig starts none.
            using (Rig rig = new Rig(null))
            {
                Assert.Equal("Удалённая прошивка", rig.Text("tabPage1"));
                rig.Click("button_en");

                // The English click saves its choice as the second word of conf.ini's first line.
                Assert.EndsWith(" en", File.ReadAllLines(Rig.ConfIni)[0]);
                Assert.Equal("Remote flashing", rig.Text("tabPage1"));
                Assert.Equal("Information", rig.Text("tabPage_info"));
                Assert.Equal("Start", rig.Text("button_start"));
                Assert.Equal("Stop", rig.Text("button_stop"));
            }
        }

        [Fact]
        public void LanguageFileRulesAndTheRussianFallback()
        {
            Rig.CopyConf();
            Language ru = new Language();
            // 1 means ru.lng loaded, with 69 entries; the entry checked holds a line break inside
            // its text.
            Assert.Equal(1, ru.trueload);
            Assert.Equal(69, ru.LanguageBase.Count);
            Assert.Equal("Серийник успешно установлен во временное хранилище! Теперь следует незамедлительно прошить нужное устройство." + Environment.NewLine + "Осталось запросов серийного номера: ", ru.LanguageBase["GetSerialDevice16"]);

            // Points conf.ini at xx, for which no xx.lng exists yet.
            File.WriteAllText(Rig.ConfIni, "language xx");
            string xx = Path.Combine(Path.GetDirectoryName(Rig.ConfIni), "xx.lng");
            try
            {
                using (MainForm form = new MainForm())
                {
                    // trueload is 0, yet entry 17 still holds the Russian text, so the form falls
                    // back to Russian.
                    Assert.Equal(0, form.LangConf.trueload);
                    Assert.Equal("Успешно завершено", ((string[])Rig.Field(form, "glob_langconf"))[17]);
                }

                File.Copy(Path.Combine(Path.GetDirectoryName(Rig.ConfIni), "ru.lng"), xx, true);
                // Two empty lines appended at the end must not stop the file from loading.
                File.AppendAllText(xx, Environment.NewLine + Environment.NewLine);
                Assert.Equal(1, new Language().trueload);
            }
            finally
            {
                File.Delete(xx);
                Rig.CopyConf();
            }
        }

        [Fact]
        public void WriteConfParamKeepsTheFirstWordAndRefusesAMissingLine()
        {
            Rig.CopyConf();
            string first = File.ReadAllLines(Rig.ConfIni)[0].Split(' ')[0];
            try
            {
                Assert.Equal(0, new Configuration().WriteConfParam(0, "es"));
                Assert.Equal(first + " es", File.ReadAllLines(Rig.ConfIni)[0]);
                // conf.ini has one line, so index 1 is refused with -1 and the file is left as it
                // was.
                Assert.Equal(-1, new Configuration().WriteConfParam(1, "en"));
                Assert.Equal(new[] { first + " es" }, File.ReadAllLines(Rig.ConfIni));
            }
            finally
            {
                Rig.CopyConf();
            }
        }
    }
}
