/*
 * Builds four JSON exports under ./Out by fetching arrays from the data service and reshaping them
 * with local files under ./In, chiefly a "lang" object that maps service names to display text.
 * Constructing the form runs the export through OnClick, which launches Character, Item, Skill and
 * Map so that they overlap, and hands each task to Report. The exports share only the HttpClient
 * and the ./In files, and each builds its own object keyed by code. In Character and Map, the base
 * array must be processed first because later loops look up its entries by code.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GameDataJSON
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One client serves all four overlapping exports, so the header added in the constructor
        /// goes out with every request made through GetAsyncHttp.
        /// </summary>
        HttpClient httpClient = new HttpClient();

        public Form1()
        {
            InitializeComponent();

            // The header is added before OnClick runs, because OnClick issues the first requests.
            httpClient.DefaultRequestHeaders.Add("x-api-key", "YOUR_API_KEY");

            // The export starts as soon as the form is constructed, before Application.Run shows
            // it; no click is needed.
            OnClick();
        }

        /// <summary>
        /// Reads ./In/&lt;fileName&gt;.json relative to the working directory. An IOException
        /// yields null, while a parse error is not caught and propagates to the caller.
        /// </summary>
        public JObject GetFileJSON(string fileName)
        {
            try{
                String file = File.ReadAllText(@"./In/" + fileName + ".json");
                return JObject.Parse(file);
            }
            catch (IOException ex){
                return null;
            }
        }

        /// <summary>
        /// Returns the "data" array of the response, or null if the body has no such property;
        /// an error status throws.
        /// </summary>
        public async Task<JArray> GetAsyncHttp(string metaType)
        {
            // The endpoint name is appended directly to the configured base address, e.g. base +
            // "Character". ConfigureAwait(false) lets the rest of this method continue off the
            // form's thread.
            HttpResponseMessage response = await httpClient.GetAsync(Properties.Settings.Default.DataServiceAddress + metaType).ConfigureAwait(continueOnCapturedContext: false);
            response.EnsureSuccessStatusCode();
            string responseBody = await response.Content.ReadAsStringAsync();
            JObject j = JObject.Parse(responseBody);
            // If "data" is present but is not an array, the cast throws.
            return (JArray)j["data"];
        }

        /// <summary>
        /// The four exports are started without being awaited, so they run concurrently, and the
        /// folder may open before any file is written; a failed export is shown in a message box.
        /// </summary>
        public void OnClick()
        {
            // Creating the folder here means it exists for the open call at the end, even though
            // no export may have reached its own write yet.
            if (!Directory.Exists("./Out")) Directory.CreateDirectory("./Out");

            // Each call runs synchronously up to its first awaited request and then returns, so
            // the four exports overlap and finish in no fixed order.
            Report(Character(), "character.json");
            Report(Item(), "item.json");
            Report(Skill(), "skill.json");
            Report(Map(), "map.json");

            // Mono cannot shell-execute a folder on Unix, so the folder is handed to xdg-open there.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", Application.StartupPath + "/Out");
            else Process.Start(Application.StartupPath + "/Out");
        }

        /// <summary>
        /// Waits for one export on the form's thread and tells the user when it fails, since its
        /// file is then not written.
        /// </summary>
        async void Report(Task export, string fileName)
        {
            try{
                await export;
            }
            catch (Exception ex){
                MessageBox.Show(ex.Message, "Out/" + fileName + " was not written");
            }
        }

        /// <summary>
        /// Produces entries keyed by character code, each holding the translated name, the
        /// remaining base fields under "stat", level-up fields under "levelUp" and translated
        /// mastery names under "weapons". The three requests run one after another.
        /// </summary>
        public async Task Character()
        {

            JObject data = GetFileJSON("character");
            JObject lang = GetFileJSON("lang");
            JArray apiChar = await GetAsyncHttp("Character");
            JArray apiCharLev = await GetAsyncHttp("CharacterLevelUpStat");
            JArray apiCharAtt = await GetAsyncHttp("CharacterAttributes");

            JObject jsonChar = new JObject();
            for (int i = 0; i < apiChar.Count; i++)
            {
                JObject _char = (JObject)apiChar[i];
                string code = _char["code"].ToString();
                string name = _char["name"].ToString();

                // The service's name is used as a key into lang. A name missing from lang gives a
                // null token, ToString then throws, and the whole export fails.
                name = lang[name].ToString();
                // The code becomes the outer key and the name is replaced by its translation, so
                // both fields are dropped from the stat block.
                _char.Remove("code");
                _char.Remove("name");

                JObject j = new JObject
                {
                    { "name", name },
                    { "stat", _char }
                };

                // JObject.Add throws on a duplicate key, so two characters with the same code stop
                // the export.
                jsonChar.Add(code, j);
            }


            foreach (JObject _char in apiCharLev)
            {
                string code = _char["code"].ToString();

                _char.Remove("code");
                _char.Remove("name");

                // The catch silently skips two kinds of level-up row: one whose code has no base
                // character (null cast) and a second row for the same code (duplicate "levelUp").
                try{
                    ((JObject)jsonChar[code]).Add("levelUp", _char);
                }catch (Exception e){
                }
            }

            foreach (JObject att in apiCharAtt)
            {
                // Unlike level-up rows, an attribute row with an unknown characterCode is not
                // caught, and it fails the export.
                string code = att["characterCode"].ToString();
                string name = att["mastery"].ToString();
                name = lang[name].ToString();

                JObject _char = (JObject)jsonChar[code];
                JArray weapons = (JArray)_char["weapons"];

                // The array is created on a character's first mastery row, so characters without
                // rows get no "weapons" property. Each row appends one name, repeats included.
                if (weapons == null)
                {
                    weapons = new JArray();
                    weapons.Add(name);
                    _char.Add("weapons", weapons);
                }
                else
                {
                    weapons.Add(name);
                }
            }

            if (!Directory.Exists("./Out")) Directory.CreateDirectory("./Out");
            File.WriteAllText(@"./Out/character.json", jsonChar.ToString());
        }

        /// <summary>
        /// Translates the grade and type fields through lang and adds each item to the caller's
        /// json under its code. The same json receives every category, so a code repeated across
        /// categories throws on Add. lang is reloaded on every call.
        /// </summary>
        public void ItemType(JArray apiData, JObject json)
        {
            JObject lang = GetFileJSON("lang");

            foreach (JObject _obj in apiData)
            {
                string code = _obj["code"].ToString();
                string grad = _obj["itemGrade"].ToString();
                _obj["itemGrade"] = lang[grad].ToString();
                if(_obj["weaponType"] != null) {
                    string type = _obj["weaponType"].ToString();
                    _obj["weaponType"] = lang[type].ToString();
                }
                if (_obj["armorType"] != null){
                    string type = _obj["armorType"].ToString();
                    _obj["armorType"] = lang[type].ToString();
                }
                if (_obj["consumableType"] != null)
                {
                    string type = _obj["consumableType"].ToString();
                    _obj["consumableType"] = lang[type].ToString();
                }
                _obj.Remove("code");
                _obj.Remove("craftAnimTrigger");
                _obj.Remove("consumable");

                // Non-zero material codes move into "src" and lose their own fields. A zero
                // material keeps its field only until the loop below strips it, e.g. makeMaterial1
                // 101101 and makeMaterial2 0 give src [101101] and neither field.
                JArray make = new JArray();
                if(_obj["makeMaterial1"].ToString() != "0")
                {
                    make.Add(_obj["makeMaterial1"]);
                    _obj.Remove("makeMaterial1");
                }
                if (_obj["makeMaterial2"].ToString() != "0")
                {
                    make.Add(_obj["makeMaterial2"]);
                    _obj.Remove("makeMaterial2");
                }

                // The names are copied to a list first, because removing properties while
                // enumerating Properties() would change the collection being iterated.
                List<string> names = _obj.Properties().Select(p => p.Name).ToList();
                foreach(string name in names){
                    // Any field whose text is "0" is dropped, whether it holds the number 0 or the
                    // string "0".
                    if (_obj[name].ToString() == "0") _obj.Remove(name);
                }

                // "src" is added after the zero-strip, so every item carries it, even as an empty
                // array.
                _obj.Add("src", make);
                json.Add(code, _obj);
            }
        }

        /// <summary>
        /// The five category arrays are fetched in sequence and merged into one object, so a
        /// failure in any request leaves item.json unwritten.
        /// </summary>
        public async Task Item()
        {
            JArray apiWeapon = await GetAsyncHttp("ItemWeapon");
            JArray apiArmor = await GetAsyncHttp("ItemArmor");
            JArray apiMisc = await GetAsyncHttp("ItemMisc");
            JArray apiSpecial = await GetAsyncHttp("ItemSpecial");
            JArray apiConsumable = await GetAsyncHttp("ItemConsumable");

            JObject jsonItem = new JObject();

            ItemType(apiWeapon, jsonItem);
            ItemType(apiArmor, jsonItem);
            ItemType(apiMisc, jsonItem);
            ItemType(apiSpecial, jsonItem);
            ItemType(apiConsumable, jsonItem);

            if (!Directory.Exists("./Out")) Directory.CreateDirectory("./Out");
            File.WriteAllText(@"./Out/item.json", jsonItem.ToString());
        }

        public async Task Skill()
        {
            JArray apiSkill = await GetAsyncHttp("SkillGroup");

            JObject jsonSkill = new JObject();
            // Entries are keyed by the group value; a repeated group makes Add throw.
            foreach (JObject skill in apiSkill)
            {
                string code = skill["group"].ToString();
                string name = skill["name"].ToString();

                JObject j = new JObject
                {
                    { "name", name }
                };

                // type is the group divided by one million, and button is the hundreds digit. For
                // example, group 1000210 gives type 1 and button 2, so "Q".
                int group = Int32.Parse(skill["group"].ToString());
                int type = group / 1000000;
                int button = (group / 100) % 10;
                switch (type){
                    case 1:
                        j.Add("type", "character");
                        // Buttons 6 to 9 map to the same letters as 2 to 5. A type-1 group whose
                        // button is 0 is left out of the file, as is any group whose type is not 1
                        // or 3.
                        switch (button){
                            case 1:
                                j.Add("button", "T");
                                jsonSkill.Add(code, j);
                                break;
                            case 2:
                                j.Add("button", "Q");
                                jsonSkill.Add(code, j);
                                break;
                            case 3:
                                j.Add("button", "W");
                                jsonSkill.Add(code, j);
                                break;
                            case 4:
                                j.Add("button", "E");
                                jsonSkill.Add(code, j);
                                break;
                            case 5:
                                j.Add("button", "R");
                                jsonSkill.Add(code, j);
                                break;
                            case 6:
                                j.Add("button", "Q");
                                jsonSkill.Add(code, j);
                                break;
                            case 7:
                                j.Add("button", "W");
                                jsonSkill.Add(code, j);
                                break;
                            case 8:
                                j.Add("button", "E");
                                jsonSkill.Add(code, j);
                                break;
                            case 9:
                                j.Add("button", "R");
                                jsonSkill.Add(code, j);
                                break;
                        }
                        break;
                    case 3:
                        j.Add("type", "weapon");
                        jsonSkill.Add(code, j);
                        break;
                }
            }

            if (!Directory.Exists("./Out")) Directory.CreateDirectory("./Out");
            File.WriteAllText(@"./Out/skill.json", jsonSkill.ToString());
        }

        /// <summary>
        /// Produces entries keyed by area code from the Area list, adding each area's hunt list
        /// from the local map file and a quest list that starts with fixed codes per area name and
        /// then collects spawned item codes.
        /// </summary>
        public async Task Map()
        {
            JObject data = GetFileJSON("map");
            JArray apiArea = await GetAsyncHttp("Area");
            JArray apiSpawn = await GetAsyncHttp("ItemSpawn");

            JObject jsonMap = new JObject();

            foreach(JObject area in apiArea)
            {
                string code = area["code"].ToString();
                string name = area["name"].ToString();

                area.Remove("code");
                area.Remove("maskCode");

                // The local file needs an entry for every area name; a missing name gives a null
                // token, and indexing it throws.
                JArray hunt = (JArray)data[name]["hunt"];
                JArray quest = new JArray();

                area.Add("hunt", hunt);
                // Area names not listed here start with an empty quest array.
                switch (name){
                    case "항구":
                        quest.Add(302104);
                        break;
                    case "모래사장":
                        quest.Add(302104);
                        break;
                    case "고급주택가":
                        quest.Add(302104);
                        break;
                    case "숲":
                        quest.Add(302109);
                        quest.Add(401208);
                        quest.Add(301102);
                        break;
                    case "묘지":
                        quest.Add(302109);
                        quest.Add(401208);
                        quest.Add(301102);
                        break;
                    case "연못":
                        quest.Add(302109);
                        quest.Add(302102);
                        quest.Add(301102);
                        break;
                    case "호텔":
                        quest.Add(401208);
                        quest.Add(301102);
                        break;
                    case "골목길":
                        quest.Add(302102);
                        break;
                    case "절":
                        quest.Add(302102);
                        break;
                }
                area.Add("quest", quest);
                jsonMap.Add(code, area);
            }

            foreach (JObject spawn in apiSpawn)
            {
                string code = spawn["areaCode"].ToString();
                string key = spawn["areaType"].ToString();
                string itemCode = spawn["itemCode"].ToString();
                int dropCount = Int32.Parse(spawn["dropCount"].ToString());

                // Spawn rows are handled after the area loop because they look areas up by code;
                // an unknown areaCode fails the export.
                JObject map = (JObject)jsonMap[code];
                // "key" comes from the first spawn row of each area; later rows' areaType is
                // ignored.
                if(map["key"] == null) map.Add("key", key);
                JArray quest = (JArray)map["quest"];
                JObject _spawn = (JObject)map["spawn"];

                // Every spawned item is appended after the fixed codes, so quest may contain the
                // same code twice.
                quest.Add(Int32.Parse(itemCode));


                if (_spawn == null)
                {
                    _spawn = new JObject();
                    // "spawn" maps item code to drop count; a second row for the same item in one
                    // area throws on Add.
                    _spawn.Add(itemCode, dropCount);
                    map.Add("spawn", _spawn);
                }
                else
                {
                    _spawn.Add(itemCode, dropCount);
                }
            }

            if (!Directory.Exists("./Out")) Directory.CreateDirectory("./Out");
            File.WriteAllText(@"./Out/map.json", jsonMap.ToString());
        }
    }
}
