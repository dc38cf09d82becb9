/*
 * Integration tests that start the exporter form in a temporary working directory and compare what
 * it writes under Out with expected JSON. StartFixture builds that directory once for the test
 * class. It copies the In files, puts a shell script named xdg-open first on PATH, points the
 * form's data service address at a local port, and pumps Windows Forms messages until the four
 * exports and the script's record exist. Form1Tests shares the fixture and normalizes both sides
 * through JObject before comparing. One test switches the current directory and restores it
 * afterwards.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GameDataJSON.Tests
{
    /// <summary>
    /// Creates Form1 as Program does, in a fresh working directory holding the shipped In files,
    /// against the data service stand-in (stubs/data-service on 127.0.0.1:8765), and pumps messages
    /// until the four exports are written and the Out folder has been handed to xdg-open.
    /// </summary>
    public class StartFixture
    {
        public readonly Form1 Form;
        /// <summary>
        /// A random name under the temp folder keeps separate runs from sharing exports; nothing
        /// here deletes the folder afterwards.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public StartFixture()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "In"));
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "In")))
                File.Copy(file, Path.Combine(Dir, "In", Path.GetFileName(file)));

            // An xdg-open first on the PATH that records the folder it is handed.
            File.WriteAllText(Path.Combine(Dir, "xdg-open"), "#!/bin/sh\necho \"$1\" > opening && mv opening opened\n");
            // The chmod must finish before the form starts, or the script could not be run; the
            // script writes to opening and then renames it, so the wait below never sees a
            // half-written opened file.
            Process.Start("chmod", "+x " + Path.Combine(Dir, "xdg-open")).WaitForExit();
            // Prepending with a colon separator puts this folder ahead of any system xdg-open.
            Environment.SetEnvironmentVariable("PATH", Dir + ":" + Environment.GetEnvironmentVariable("PATH"));

            // The settings object is reached by reflection, and the address is changed in memory
            // before Form1 is constructed, since construction is what starts the exports.
            SettingsBase settings = (SettingsBase)typeof(Form1).Assembly.GetType("GameDataJSON.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["DataServiceAddress"] = "http://127.0.0.1:8765/";

            // The relative paths In, Out and opened used by the form and by the wait below resolve
            // against this folder.
            Directory.SetCurrentDirectory(Dir);
            Form = new Form1();
            // After 60 seconds the constructor returns regardless, so a stalled export shows up as
            // failing assertions rather than a hang.
            PumpUntil(() => File.Exists("opened") && new[] { "character", "item", "skill", "map" }.All(n => File.Exists("Out/" + n + ".json")), 60);
        }

        /// <summary>
        /// Pumps messages, which the exports' awaits need, until done holds or the seconds pass.
        /// </summary>
        public static void PumpUntil(Func<bool> done, double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before each pump, so it returns at once if it already
            // holds, and a zero timeout pumps nothing.
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public string Out(string name)
        {
            // Re-serializing gives the same indented text as Expected, so whitespace and quote
            // style don't matter, but key order and value types do.
            return JObject.Parse(File.ReadAllText(Path.Combine(Dir, "Out", name + ".json"))).ToString();
        }
    }

    public class Form1Tests : IClassFixture<StartFixture>
    {
        readonly StartFixture start;

        public Form1Tests(StartFixture start)
        {
            this.start = start;
        }

        static string Expected(string json)
        {
            return JObject.Parse(json).ToString();
        }

        [Fact]
        public void StartWritesTheExportsAndOpensTheOutFolder()
        {
            Assert.True(File.Exists(Path.Combine(start.Dir, "Out", "map.json")));
            // The opened folder is expected under Application.StartupPath, not under Dir; Trim
            // drops the newline that echo appends.
            Assert.Equal(Application.StartupPath + "/Out", File.ReadAllText(Path.Combine(start.Dir, "opened")).Trim());
        }

        [Fact]
        public void StartTellsTheUserWhichExportsFailed()
        {
            // Without In/lang.json the character and item exports fail; each message box is noted by
            // its caption and closed.
            string dir = Path.Combine(start.Dir, "NoLang");
            Directory.CreateDirectory(Path.Combine(dir, "In"));
            // Only map.json is copied, so In/lang.json is missing here.
            File.Copy(Path.Combine(start.Dir, "In", "map.json"), Path.Combine(dir, "In", "map.json"));
            List<string> told = new List<string>();
            // A Forms timer ticks on the UI thread, including while a dialog runs its own message
            // loop, so it can note and close each box.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // The last open form that is not a Form1 is taken to be the newest dialog.
                Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is Form1));
                if (box == null) return;
                told.Add(box.Text);
                box.Close();
            };
            Directory.SetCurrentDirectory(dir);
            try
            {
                timer.Start();
                new Form1();
                // The wait stops as soon as two boxes have been noted and the two exports that do
                // not need lang.json are written.
                StartFixture.PumpUntil(() => told.Count == 2 && File.Exists("Out/map.json") && File.Exists("Out/skill.json"), 30);
            }
            finally
            {
                timer.Dispose();
                // Restoring the directory keeps later tests that resolve relative paths, such as
                // GetFileJSON, on the fixture's In folder.
                Directory.SetCurrentDirectory(start.Dir);
            }
            // Sorting makes the check independent of which export fails first.
            Assert.Equal(new[] { "Out/character.json was not written", "Out/item.json was not written" }, told.OrderBy(t => t));
        }

        [Fact]
        public void CharacterExportTranslatesAndSkipsUnknownLevelUpRows()
        {
            Assert.Equal(Expected(@"{
                '1': { 'name': '아라', 'stat': { 'maxHp': 700, 'attackPower': 30, 'moveSpeed': 3.1 },
                       'levelUp': { 'maxHp': 80, 'attackPower': 3 }, 'weapons': [ '글러브', '활' ] },
                '2': { 'name': '브람', 'stat': { 'maxHp': 650, 'attackPower': 35, 'moveSpeed': 3 },
                       'levelUp': { 'maxHp': 70, 'attackPower': 4 }, 'weapons': [ '창' ] } }"), start.Out("character"));
        }

        [Fact]
        public void ItemExportDropsZerosAndMovesMaterialsToSrc()
        {
            Assert.Equal(Expected(@"{
                '101101': { 'name': 'Knife', 'itemGrade': '일반', 'weaponType': '단검', 'attackPower': 5, 'src': [] },
                '101201': { 'name': 'Sharp Knife', 'itemGrade': '희귀', 'weaponType': '단검', 'attackPower': 12,
                            'criticalChance': 0.1, 'src': [ 101101, 401101 ] },
                '201101': { 'name': 'Shirt', 'itemGrade': '일반', 'armorType': '옷', 'defense': 4, 'src': [] },
                '401101': { 'name': 'Stone', 'itemGrade': '일반', 'stackable': 3, 'src': [] },
                '501101': { 'name': 'Charm', 'itemGrade': '희귀', 'stackable': 1, 'src': [ 401101 ] },
                '302104': { 'name': 'Bread', 'itemGrade': '일반', 'consumableType': '음식', 'hpRecover': 100, 'src': [] } }"), start.Out("item"));
        }

        [Fact]
        public void SkillExportLabelsButtonsAndDropsOtherGroups()
        {
            Assert.Equal(Expected(@"{
                '1000100': { 'name': 'Calm', 'type': 'character', 'button': 'T' },
                '1000203': { 'name': 'Strike', 'type': 'character', 'button': 'Q' },
                '1000500': { 'name': 'Finale', 'type': 'character', 'button': 'R' },
                '1000700': { 'name': 'Second Strike', 'type': 'character', 'button': 'W' },
                '3001000': { 'name': 'Dagger Throw', 'type': 'weapon' } }"), start.Out("skill"));
        }

        [Fact]
        public void MapExportMergesHuntQuestsAndSpawns()
        {
            Assert.Equal(Expected(@"{
                '1': { 'name': '항구', 'hunt': [ '닭' ], 'quest': [ 302104, 302104, 401101 ], 'key': 'Dock',
                       'spawn': { '302104': 2, '401101': 5 } },
                '2': { 'name': '숲', 'hunt': [ '곰', '늑대' ], 'quest': [ 302109, 401208, 301102, 401101 ], 'key': 'Wild',
                       'spawn': { '401101': 3 } },
                '3': { 'name': '시험장', 'hunt': [], 'quest': [] } }"), start.Out("map"));
        }

        [Fact]
        public void GetFileJSONGivesNullForAMissingFileAndThrowsOnMalformedJSON()
        {
            Assert.Null(start.Form.GetFileJSON("absent"));
            // The file is cut off mid-object; ThrowsAny also accepts subclasses such as a reader
            // exception.
            File.WriteAllText(Path.Combine(start.Dir, "In", "broken.json"), "{ 'a': ");
            Assert.ThrowsAny<JsonException>(() => start.Form.GetFileJSON("broken"));
        }
    }
}
