/*
 * Marks Grand Theft Auto V collectible locations on the map with blips, records which ones the
 * player has collected, and stores that progress and the menu settings in an INI file. The
 * constructor loads progress, then settings (which create blips for enabled groups), builds the
 * LemonUI menus and then hooks Tick and KeyDown. Collected checkboxes, the remove key and
 * auto-remove all mark items through SetCollectibleState. That method keeps the collected index
 * lists, the checkboxes, the blips and each group's completed state in step. Wildlife also tags
 * nearby live animal peds, and its progress is stored by animal name instead of by number.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Collections.Generic;
using System.Linq;
using LemonUI;
using LemonUI.Menus;

public partial class InGameMenu : Script
{
    /// <summary>
    /// Used as the title of every menu built below.
    /// </summary>
    private const string MenuTitle = "Collectibles Manager";
    /// <summary>
    /// Kept as fields so OnKeyDown can show the newly bound key in AltTitle once binding ends.
    /// </summary>
    private NativeItem _menuKeyItem;
    private NativeItem _removeKeyItem;

    // 菜单对象
    private ObjectPool _menuPool;
    private NativeMenu _mainMenu;
    private NativeMenu _collectiblesMenu;
    private NativeMenu _settingsMenu;
    
    // 坐标映射
    private Dictionary<string, List<Vector3>> _coordsMap;

    // 配置文件路径
    private readonly string iniPath = @"scripts\CollectiblesManager.ini";

    // 菜单呼出键
    private Keys _menuKey = Keys.F10;
    // 手动删除 Blip 的按键
    private Keys _removeKey = Keys.NumPad0;
    /// <summary>
    /// Blips get IsShortRange = !_showOnMinimap, so turning this on makes every static blip
    /// long-range.
    /// </summary>
    private bool _showOnMinimap = false;
    private bool _autoRemoveClose = false;
    /// <summary>
    /// While either binding flag is set, OnKeyDown takes the next key press as the new key instead
    /// of acting on it as a hotkey.
    /// </summary>
    private bool _isBindingMenuKey = false;
    private bool _isBindingRemoveKey = false;

    // 根据类型存储所有 checkbox（用于后续设置 isChecked）
    private Dictionary<string, List<NativeCheckboxItem>> _collectedCheckboxItems = new Dictionary<string, List<NativeCheckboxItem>>();

    // “Collectibles”菜单中各类型的勾选框
    private List<NativeCheckboxItem> _collectiblesCheckboxItems = new List<NativeCheckboxItem>();
    // Shift 批量勾选进行中，防止递归
    private bool _isProcessingShift = false;

    // 所有收集品类型
    private string[] types = new string[]
    {
        "Nuclear Waste", "Hidden Packages", "Peyote Plants", "Spaceship Parts", "Submarine Parts", "Epsilon Tracts",
        "Letter Scraps", "Stunt Jumps", "Knife Flights", "Monkey Mosaics", "Wildlife Photographs"
    };
    // 已启用的分组
    private HashSet<string> enabledGroups = new HashSet<string>();
    
    public InGameMenu()
    {
        // The position of a point in each list is its identity: collectedIndexes, Collected
        // checkboxes, blip names and saved progress all refer to the same index.
        _coordsMap = new Dictionary<string, List<Vector3>>
        {
            { "Nuclear Waste", NuclearWastes },
            { "Hidden Packages", HiddenPackages },
            { "Peyote Plants", PeyotePlants },
            { "Spaceship Parts", SpaceshipParts },
            { "Submarine Parts", SubmarineParts },
            { "Epsilon Tracts", EpsilonTracts },
            { "Letter Scraps", LetterScraps },
            { "Stunt Jumps", StuntJumps },
            { "Knife Flights", KnifeFlights },
            { "Monkey Mosaics", MonkeyMosaics },
            { "Wildlife Photographs", WildlifePhotographs },
        };
        // 初始化每个类型的已收集索引列表
        foreach (var type in types)
        {
            // Every type gets empty lists up front, so later code can index collectedIndexes[type]
            // and activeBlips[type] without checking first.
            collectedIndexes[type] = new List<int>();
            activeBlips[type] = new List<Blip>();
        }
        // A species' position in _animalNamesOrdered becomes its Wildlife index. That index is
        // used for progress, menu labels and blip names, so this list must be filled before
        // LoadProgress maps saved names back to indexes.
        foreach (var kvp in animalModels)
        {
            // Model names are hashed once so nearby peds can be matched by ped.Model.Hash without
            // hashing every tick.
            int hash = Function.Call<int>(Hash.GET_HASH_KEY, kvp.Key);
            _animalHashes[hash] = kvp.Value;
            _animalNamesOrdered.Add(kvp.Value);
        }

        // Progress must load before settings because LoadSettings creates blips and skips
        // collected indexes. Both must finish before the menus are built, since the initial
        // checkbox states read collectedIndexes and enabledGroups.
        LoadProgress();
        LoadSettings();

        // 初始化 LemonUI 对象池
        _menuPool = new ObjectPool();

        _mainMenu = new NativeMenu(MenuTitle, "Main Menu");
        BlackTheme(_mainMenu);
        _menuPool.Add(_mainMenu);

        CreateCollectiblesMenu();
        CreateCollectedMenu();
        CreateSettingsMenu();

        // Handlers are attached only after the menu pool and items exist, because OnTick and
        // OnKeyDown use them right away.
        Tick += OnTick;
        KeyDown += OnKeyDown;
    }
    /// <summary>
    /// Replaces the menu banner with a plain black rectangle 108 units tall and sets a fixed width
    /// of 420.
    /// </summary>
    private void BlackTheme(NativeMenu menu)
    {
        menu.Banner = new LemonUI.Elements.ScaledRectangle(PointF.Empty, new SizeF(0f, 108f)) { Color = Color.Black };
        menu.Width = 420f; // 根据需求调整宽度
    }
    
    /// <summary>
    /// Items are added in the order of types, so _collectiblesCheckboxItems[j] always belongs to
    /// types[j]; the Shift handler depends on this.
    /// </summary>
    private void CreateCollectiblesMenu()
    {
        _collectiblesMenu = new NativeMenu(MenuTitle, "Collectibles");
        BlackTheme(_collectiblesMenu);
        _menuPool.Add(_collectiblesMenu);
        _mainMenu.AddSubMenu(_collectiblesMenu);
        _collectiblesCheckboxItems.Clear();
        for (int i = 0; i < types.Length; i++)
        {
            string type = types[i];
            // A group counts as complete when its collected count reaches its coordinate count.
            // For example, 50 points with 50 collected indexes gives a checkbox that starts
            // unchecked and disabled.
            bool isCompleted = collectedIndexes[type].Count >= GetCoords(type).Count;
            var chkItem = new NativeCheckboxItem(type, "", !isCompleted && enabledGroups.Contains(type));
            // The loop variable is copied so each handler captures its own position.
            int index = i;
            chkItem.CheckboxChanged += (sender, e) =>
            {
                var item = (NativeCheckboxItem)sender;
                // 按住 Shift 时，将前面所有类型同步为相同状态
                if (!_isProcessingShift && System.Windows.Forms.Control.ModifierKeys == Keys.Shift)
                {
                    _isProcessingShift = true;
                    for (int j = 0; j < index; j++)
                    {
                        if (_collectiblesCheckboxItems[j].Checked != item.Checked)
                            _collectiblesCheckboxItems[j].Checked = item.Checked;
                    }
                    _isProcessingShift = false;
                }
                if (item.Checked)
                {
                    // HashSet.Add returns false for a group that is already enabled, so its blips
                    // are not created twice.
                    if (enabledGroups.Add(item.Title)) CreateBlipsForGroup(item.Title);
                }
                else
                {
                    if (enabledGroups.Remove(item.Title))
                    {
                        RemoveBlipsForGroup(item.Title);
                        // Live animal blips are kept apart from activeBlips, so they need their
                        // own cleanup.
                        if (item.Title == "Wildlife Photographs") ClearLiveAnimals();
                    }
                }
                // Nested calls skip saving; the outer call runs after the flag is reset and saves
                // once for the whole cascade.
                if (!_isProcessingShift) SaveSettings();
            };
            if (isCompleted)
            {
                chkItem.Enabled = false;
                // 如果之前已启用，强制关闭
                if (enabledGroups.Contains(type)) enabledGroups.Remove(type);
            }
            _collectiblesMenu.Add(chkItem);
            _collectiblesCheckboxItems.Add(chkItem);
        }
    }

    /// <summary>
    /// Builds one submenu per type with one checkbox per coordinate. Position i in
    /// _collectedCheckboxItems[type] is coordinate index i, which SetCollectibleState uses to find
    /// the checkbox.
    /// </summary>
    private void CreateCollectedMenu()
    {
        // “Collected”子菜单（包含所有类型的已收集列表）
        var collectedMenu = new NativeMenu(MenuTitle, "Collected");
        BlackTheme(collectedMenu);
        _menuPool.Add(collectedMenu);
        _mainMenu.AddSubMenu(collectedMenu);
        foreach (var type in types)
        {
            // 创建该类型的子子菜单
            var typeMenu = new NativeMenu(MenuTitle, type);
            BlackTheme(typeMenu);
            typeMenu.ItemCount = CountVisibility.Always;
            _menuPool.Add(typeMenu);
            var submenuItem = collectedMenu.AddSubMenu(typeMenu);
            submenuItem.Title = type;
            _collectedCheckboxItems[type] = new List<NativeCheckboxItem>();
            var coords = GetCoords(type);
            for (int i = 0; i < coords.Count; i++)
            {
                bool collected = collectedIndexes[type].Contains(i);
                // Wildlife labels are species names; other types use 1-based numbers, so index 0
                // shows as "1".
                string itemName = (type == "Wildlife Photographs" && i < _animalNamesOrdered.Count)
                    ? _animalNamesOrdered[i]
                    : (i + 1).ToString();
                var chkItem = new NativeCheckboxItem(itemName, "", collected);
                int index = i;
                chkItem.CheckboxChanged += (s, e) =>
                {
                    // SetCollectibleState raises _ignoreCheckboxEvent while it sets Checked in
                    // code, so this handler does not run again for changes it made itself.
                    if (_ignoreCheckboxEvent) return;
                    // 按住 Shift 时，前面所有项同步为相同状态
                    if (System.Windows.Forms.Control.ModifierKeys == Keys.Shift)
                    {
                        // With Shift held, every earlier point gets the same state without saving,
                        // then the clicked point saves once. Shift-checking "10" marks indexes 0
                        // to 8 silently and saves on index 9.
                        for (int j = 0; j < index; j++)
                            SetCollectibleState(type, j, chkItem.Checked, save: false);
                    }
                    SetCollectibleState(type, index, chkItem.Checked, save: true);
                };
                typeMenu.Add(chkItem);
                _collectedCheckboxItems[type].Add(chkItem);
            }
        }
    }
    private void CreateSettingsMenu()
    {
        _settingsMenu = new NativeMenu(MenuTitle, "Settings");
        BlackTheme(_settingsMenu);
        _menuPool.Add(_settingsMenu);
        _mainMenu.AddSubMenu(_settingsMenu);
        // 菜单呼出键设置项
        _menuKeyItem = new NativeItem("Open Menu Key", "", _menuKey.ToString());
        // Activating the item only starts binding; OnKeyDown captures the key.
        _menuKeyItem.Activated += (s, e) =>
        {
            _isBindingMenuKey = true;
            _menuKeyItem.AltTitle = "Press any key...";
        };

        // 删除 Blip 键设置项
        _removeKeyItem = new NativeItem("Remove Blip Key", "", _removeKey.ToString());
        _removeKeyItem.Activated += (s, e) =>
        {
            _isBindingRemoveKey = true;
            _removeKeyItem.AltTitle = "Press any key...";
        };

        var showOnMinimapItem = new NativeCheckboxItem("Show Blips on Minimap", "", _showOnMinimap);
        showOnMinimapItem.CheckboxChanged += (s, e) =>
        {
            _showOnMinimap = showOnMinimapItem.Checked;
            SaveSettings();
            // Existing blips are updated here; blips created later read the flag in ConfigureBlip.
            RefreshBlipDisplay();
        };

        var autoRemoveItem = new NativeCheckboxItem(
            "Auto Remove Close Blip", 
            "", 
            _autoRemoveClose
        );
        autoRemoveItem.CheckboxChanged += (s, e) =>
        {
            _autoRemoveClose = autoRemoveItem.Checked;
            SaveSettings();
        };

        _settingsMenu.Add(_menuKeyItem);
        _settingsMenu.Add(_removeKeyItem);
        _settingsMenu.Add(showOnMinimapItem);
        _settingsMenu.Add(autoRemoveItem);
    }

    // ================= 主逻辑 =================

    // 每帧处理菜单事件
    private void OnTick(object sender, EventArgs e)
    {
        // Process must run every tick for the menus to draw and take input.
        _menuPool.Process();
        // GameTime is in milliseconds; both throttles below compare against it.
        int now = Game.GameTime;

        // 动物更新（每秒一次，仅当动物组启用时）
        if (enabledGroups.Contains("Wildlife Photographs"))
        {
            if (now - _lastAnimalUpdate > 1000)
            {
                UpdateLiveAnimalBlips();
                _lastAnimalUpdate = now;
            }
        }

        // 自动删除（每500ms检查一次，仅当功能启用时）
        if (_autoRemoveClose)
        {
            if (now - _lastAutoRemoveUpdate > 500)
            {
                ProcessAutoRemove();
                _lastAutoRemoveUpdate = now;
            }
        }
    }

    /// <summary>
    /// Compares horizontal distance only, so height is ignored, and uses squared distances to avoid
    /// square roots. A blip 10 m east and 10 m north gives 200 &lt; 225 and is removed; at 12 m and
    /// 12 m the result is 288, and it stays.
    /// </summary>
    private void ProcessAutoRemove()
    {
        Vector3 playerPos = Game.Player.Character.Position;
        Vector2 p2 = new Vector2(playerPos.X, playerPos.Y);
        float thresholdSq = 15f * 15f; // 15米平方

        // 遍历所有已启用的分组
        foreach (var group in enabledGroups.ToList())
        {
            if (!activeBlips.TryGetValue(group, out var blips)) continue;

            // 遍历当前组的所有Blip
            for (int i = blips.Count - 1; i >= 0; i--)
            {
                Vector3 pos = blips[i].Position;
                if (Vector2.DistanceSquared(new Vector2(pos.X, pos.Y), p2) < thresholdSq)
                {
                    RemoveSpecificBlip(group, blips[i]);
                }
            }
        }
    }

    // 动物处理逻辑
    private Dictionary<Ped, Blip> liveAnimalBlips = new Dictionary<Ped, Blip>();
    private readonly Dictionary<string, string> animalModels = new Dictionary<string, string>
    {
        { "a_c_pug", "Pug" }, { "a_c_westy", "West Highland Terrier" }, { "a_c_poodle", "Poodle" },
        { "a_c_seagull", "Seagull" }, { "a_c_retriever", "Retriever" }, { "a_c_rottweiler", "Rottweiler" },
        { "a_c_shepherd", "Border Collie" }, { "a_c_cat_01", "Cat" }, { "a_c_husky", "Husky" },
        { "a_c_boar", "Boar" }, { "a_c_chickenhawk", "Chicken-Hawk" }, { "a_c_cormorant", "Cormorant" },
        { "a_c_cow", "Cow" }, { "a_c_coyote", "Coyote" }, { "a_c_crow", "Crow" }, { "a_c_pig", "Pig" },
        { "a_c_deer", "Deer" }, { "a_c_hen", "Hen" }, { "a_c_mtlion", "Mountain Lion" }, { "a_c_rabbit_01", "Rabbit" }
    };
    private Dictionary<int, string> _animalHashes = new Dictionary<int, string>();
    private List<string> _animalNamesOrdered = new List<string>();
    private int _lastAnimalUpdate = 0;
    private int _lastAutoRemoveUpdate = 0;
    /// <summary>
    /// Reused buffer that collects peds to drop, since liveAnimalBlips cannot be changed while it
    /// is being enumerated.
    /// </summary>
    private List<Ped> _pedsToRemove = new List<Ped>();

    /// <summary>
    /// Drops tracked peds that no longer exist, have died or are farther than 160 m. It then scans
    /// peds within 150 m and adds blips for species not yet collected. The wider drop radius means
    /// a ped slightly outside the scan range keeps its blip instead of flickering.
    /// </summary>
    private void UpdateLiveAnimalBlips()
    {
        _pedsToRemove.Clear();
        Vector3 playerPos = Game.Player.Character.Position;
        
        foreach (var kvp in liveAnimalBlips)
        {
            if (!kvp.Key.Exists() || !kvp.Key.IsAlive || kvp.Key.Position.DistanceToSquared(playerPos) > 160f * 160f)
                _pedsToRemove.Add(kvp.Key);
        }
        foreach (var ped in _pedsToRemove)
        {
            if (liveAnimalBlips[ped].Exists()) liveAnimalBlips[ped].Delete();
            liveAnimalBlips.Remove(ped);
        }
        
        var seenAnimals = new HashSet<string>();
        // Seeded with the species that already have blips, so at most one ped per species is
        // tagged at a time.
        foreach (var kvp in liveAnimalBlips) if (kvp.Value.Exists()) seenAnimals.Add(kvp.Value.Name);
        var collectedIdxs = collectedIndexes["Wildlife Photographs"];
        var peds = World.GetNearbyPeds(Game.Player.Character.Position, 150f);
        foreach (var ped in peds)
        {
            int hash = ped.Model.Hash;
            if (ped.IsAlive && _animalHashes.TryGetValue(hash, out string name))
            {
                // The species' index in _animalNamesOrdered is checked against the Wildlife
                // progress, so photographed species are skipped.
                int animalIndex = _animalNamesOrdered.IndexOf(name);
                if (collectedIdxs.Contains(animalIndex) || seenAnimals.Contains(name)) continue;
                if (!liveAnimalBlips.ContainsKey(ped))
                {
                    var blip = ped.AddBlip();
                    blip.Sprite = (BlipSprite)141;
                    blip.Color = (BlipColor)0;
                    blip.Name = name;
                    
                    liveAnimalBlips.Add(ped, blip);
                    seenAnimals.Add(name);
                }
            }
        }
    }

    // 统一设置收集状态的方法，处理菜单勾选、Blip更新与保存
    private void SetCollectibleState(string type, int index, bool collected, bool save = true)
    {
        // 更新已收集索引列表
        if (collected)
        {
            // All changes to collected state go through this method, in a fixed order: index list,
            // Collected checkbox, static blip, group completion, then save. The Contains checks
            // keep the list free of duplicates, so Count can be compared with the coordinate
            // count.
            if (!collectedIndexes[type].Contains(index))
                collectedIndexes[type].Add(index);
        }
        else
        {
            if (collectedIndexes[type].Contains(index))
                collectedIndexes[type].Remove(index);
        }

        // 更新该类型的已收集菜单勾选状态（程序化修改时需屏蔽事件）
        if (_collectedCheckboxItems.ContainsKey(type) && index < _collectedCheckboxItems[type].Count)
        {
            // Keeps the Collected checkbox handler from running for this change made in code.
            _ignoreCheckboxEvent = true;   // 开启静默模式
            _collectedCheckboxItems[type][index].Checked = collected;
            _ignoreCheckboxEvent = false;  // 结束静默模式
        }

        var coords = GetCoords(type);
        if (index < coords.Count)
        {
            Vector3 pos = coords[index];
            if (collected)
            {
                // 刷掉对应坐标的图标
                if (activeBlips.ContainsKey(type))
                {
                    // Blips do not store their index, so the blip for this point is found by
                    // position within 1 m of the coordinate.
                    var blip = activeBlips[type].FirstOrDefault(b => b.Position.DistanceTo(pos) < 1f);
                    if (blip != null)
                    {
                        blip.Delete();
                        activeBlips[type].Remove(blip);
                    }
                }
            }
            else
            {
                // 未收集时，若该组已启用，刷出图标
                if (enabledGroups.Contains(type))
                {
                    // Unchecking a point whose blip is still on the map must not add a second
                    // blip.
                    bool alreadyExists = false;
                    if (activeBlips.ContainsKey(type))
                        alreadyExists = activeBlips[type].Any(b => b.Position.DistanceTo(pos) < 1f);
                    if (!alreadyExists)
                    {
                        Blip blip = World.CreateBlip(pos);
                        ConfigureBlip(blip, type, index);
                        activeBlips[type].Add(blip);
                    }
                }
            }
        }

        // 更新“Collectibles”菜单中该类型勾选框的状态（根据新的计数）
        var collectibleItem = _collectiblesCheckboxItems.FirstOrDefault(x => x.Title == type);
        if (collectibleItem != null)
        {
            // When the last point is collected, the group checkbox is unchecked and disabled, the
            // group is turned off and its blips removed. Unchecking any point later makes the
            // checkbox usable again but does not turn the group back on.
            bool isCompleted = collectedIndexes[type].Count >= GetCoords(type).Count;
            if (isCompleted)
            {
                if (collectibleItem.Enabled)   // 仅当之前可用时才重置
                {
                    collectibleItem.Checked = false;
                    collectibleItem.Enabled = false;
                    // 如果之前已启用，强制关闭
                    if (enabledGroups.Contains(type))
                    {
                        enabledGroups.Remove(type);
                        RemoveBlipsForGroup(type);
                        if (type == "Wildlife Photographs") ClearLiveAnimals();
                    }
                }
            }
            else
            {
                if (!collectibleItem.Enabled)  // 仅当之前禁用时才解锁
                {
                    collectibleItem.Enabled = true;
                }
            }
        }

        // 保存进度
        if (save)
            SaveProgress();
    }

    /// <summary>
    /// Takes the first coordinate within 5 m of the blip (25 is 5 squared). The blip is deleted in
    /// every case, but the point is marked collected only if a coordinate matched.
    /// </summary>
    private void RemoveSpecificBlip(string group, Blip b)
    {
        var coords = GetCoords(group);
        int index = -1;
        Vector3 bPos = b.Position;
        for (int i = 0; i < coords.Count; i++)
        {
            if (coords[i].DistanceToSquared(bPos) < 25f) // 5米平方
            {
                index = i;
                break;
            }
        }
        if (b.Exists()) b.Delete();
        if (activeBlips.ContainsKey(group))
            activeBlips[group].Remove(b);
        if (index != -1)
        {
            // 使用公共方法标记为已收集
            SetCollectibleState(group, index, true, save: true);
        }
    }

    /// <summary>
    /// Binding takes priority, so a key pressed while binding never opens the menu or removes a
    /// blip. Escape ends binding and keeps the old key.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // 菜单呼出键绑定逻辑
        if (_isBindingMenuKey)
        {
            if (e.KeyCode != Keys.Escape)
            {
                _menuKey = e.KeyCode;
                SaveSettings();
            }
            _isBindingMenuKey = false;
            _menuKeyItem.AltTitle = _menuKey.ToString();
        }
        // 删除 Blip 键绑定逻辑
        else if (_isBindingRemoveKey)
        {
            if (e.KeyCode != Keys.Escape)
            {
                _removeKey = e.KeyCode;
                SaveSettings();
            }
            _isBindingRemoveKey = false;
            _removeKeyItem.AltTitle = _removeKey.ToString();
        }
        else
        {
            // The two checks are separate, so if both bindings use the same key, one press toggles
            // the menu and also removes a blip.
            if (e.KeyCode == _menuKey)
            {
                _mainMenu.Visible = !_mainMenu.Visible;
                Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET", false);
            }
            if (e.KeyCode == _removeKey)
            {
                RemoveNearestBlip();
            }
        }
    }

    /// <summary>
    /// Looks first for the blip nearest the waypoint within 200 m, then, failing that, for the one
    /// nearest the player within 100 m, both measured on X and Y. The waypoint is cleared only when
    /// the removed blip came from the waypoint search.
    /// </summary>
    private void RemoveNearestBlip()
    {
        string closestGroup = "";
        Blip closestBlip = null;
        bool isWaypoint = false;

        // 优先检查 Waypoint
        if (Game.IsWaypointActive)
        {
            Vector3 wp = World.WaypointPosition;
            var wp2 = new Vector2(wp.X, wp.Y);
            // Starting the minimum at the radius means only blips inside it qualify; each closer
            // blip lowers the bar.
            float wpMinDistSq = 200f * 200f; // 200米平方

            foreach (var kvp in activeBlips)
            {
                foreach (var b in kvp.Value)
                {
                    float distSq = Vector2.DistanceSquared(new Vector2(b.Position.X, b.Position.Y), wp2);
                    if (distSq < wpMinDistSq)  // 比较平方距离
                    {
                        wpMinDistSq = distSq;
                        closestGroup = kvp.Key;
                        closestBlip = b;
                        isWaypoint = true;
                    }
                }
            }
        }

        // 如果没有 Waypoint 或者没找到，则找主角最近的
        if (closestBlip == null)
        {
            Vector3 playerPos = Game.Player.Character.Position;
            var p2 = new Vector2(playerPos.X, playerPos.Y);
            float minDistSq = 100f * 100f; // 100米平方

            foreach (var kvp in activeBlips)
            {
                foreach (var b in kvp.Value)
                {
                    float distSq = Vector2.DistanceSquared(new Vector2(b.Position.X, b.Position.Y), p2);
                    if (distSq < minDistSq)
                    {
                        minDistSq = distSq;
                        closestGroup = kvp.Key;
                        closestBlip = b;
                    }
                }
            }
        }

        // 执行删除
        if (closestBlip != null)
        {
            RemoveSpecificBlip(closestGroup, closestBlip);
            if (isWaypoint)
            {
                Function.Call(Hash.SET_WAYPOINT_OFF);
            }
        }
    }

    // ======== 图标刷新与删除 ========

    private void CreateBlipsForGroup(string type)
    {
        // Adds blips for every uncollected point. Callers only call this after enabledGroups.Add
        // succeeds, which prevents duplicates.
        var coords = GetCoords(type);
        for (int i = 0; i < coords.Count; i++)
        {
            if (!collectedIndexes[type].Contains(i))
            {
                Blip blip = World.CreateBlip(coords[i]);
                ConfigureBlip(blip, type, i);
                activeBlips[type].Add(blip);
            }
        }
    }

    /// <summary>
    /// Deletes the group's static blips and empties its list. Live animal blips are handled by
    /// ClearLiveAnimals.
    /// </summary>
    private void RemoveBlipsForGroup(string type)
    {
        if (activeBlips.ContainsKey(type))
        {
            foreach (var b in activeBlips[type])
                if (b.Exists()) b.Delete();
            activeBlips[type].Clear();
        }
    }

    private void ClearLiveAnimals()
    {
        foreach (var kvp in liveAnimalBlips)
        {
            if (kvp.Value.Exists())
                kvp.Value.Delete();
        }
        liveAnimalBlips.Clear();
    }

    /// <summary>
    /// Only static blips are updated; live animal blips keep their own settings.
    /// </summary>
    private void RefreshBlipDisplay()
    {
        foreach (var blips in activeBlips.Values)
        {
            foreach (var b in blips)
            {
                if (b.Exists())
                    b.IsShortRange = !_showOnMinimap;
            }
        }
    }

    /// <summary>
    /// Sets the short-range flag from the minimap setting, then a sprite, colour and scale for each
    /// type.
    /// </summary>
    private void ConfigureBlip(Blip b, string type, int index = -1)
    {
        b.IsShortRange = !_showOnMinimap;
        
        switch (type)
        {
            case "Nuclear Waste": 
                b.Sprite = (BlipSprite)654; b.Color = (BlipColor)46; b.Scale = 1.0f; break;
            case "Hidden Packages":
                b.Sprite = (BlipSprite)408; b.Color = (BlipColor)64; b.Scale = 1.0f; break;
            case "Peyote Plants":
                b.Sprite = (BlipSprite)469; b.Color = (BlipColor)69; b.Scale = 1.0f; break;
            case "Spaceship Parts":
                b.Sprite = (BlipSprite)600; b.Color = (BlipColor)75; b.Scale = 1.0f; break;
            case "Submarine Parts":
                b.Sprite = (BlipSprite)308; b.Color = (BlipColor)18; b.Scale = 1.0f; break;
            case "Epsilon Tracts":
                b.Sprite = (BlipSprite)206; b.Color = (BlipColor)77; b.Scale = 1.0f; break;
            case "Letter Scraps":
                b.Sprite = (BlipSprite)764; b.Color = (BlipColor)21; b.Scale = 1.0f; break;
            case "Stunt Jumps":
                b.Sprite = (BlipSprite)559; b.Color = (BlipColor)4; b.Scale = 1.0f; break;
            case "Knife Flights":
                b.Sprite = (BlipSprite)424; b.Color = (BlipColor)27; b.Scale = 1.0f; break;
            case "Monkey Mosaics":
                b.Sprite = (BlipSprite)671; b.Color = (BlipColor)47; b.Scale = 1.0f; break;
            case "Wildlife Photographs":
                b.Sprite = (BlipSprite)141; b.Color = (BlipColor)60; b.Scale = 1.0f; break;
            default:
                // Types not listed above get these values and keep their current scale.
                b.Sprite = (BlipSprite)1; b.Color = (BlipColor)0; break;
        }

        // 设置名字：如果是野生动物且有对应动物名则使用动物名，否则“类型 + 序号”
        if (type == "Wildlife Photographs" && index != -1 && index < _animalNamesOrdered.Count)
        {
            b.Name = _animalNamesOrdered[index];
        }
        else if (index != -1)
        {
            b.Name = $"{type} {index + 1}";
        }
        else
        {
            b.Name = type;
        }
    }
    
    /// <summary>
    /// With no file, the field defaults stay. Groups marked true under COLLECTIBLES get blips at
    /// once, using the progress loaded just before.
    /// </summary>
    private void LoadSettings()
    {
        if (!File.Exists(iniPath)) return;
        var ini = ScriptSettings.Load(iniPath);

        _menuKey = ini.GetValue<Keys>("SETTINGS", "OpenMenuKey", Keys.F10);
        _removeKey = ini.GetValue<Keys>("SETTINGS", "RemoveBlipKey", Keys.NumPad0);
        _showOnMinimap = ini.GetValue<bool>("SETTINGS", "ShowOnMinimap", false);
        _autoRemoveClose = ini.GetValue<bool>("SETTINGS", "AutoRemoveClose", false);

        foreach (var type in types)
        {
            if (ini.GetValue<bool>("COLLECTIBLES", type, false))
            {
                if (enabledGroups.Add(type))
                    CreateBlipsForGroup(type);
            }
        }
    }

    /// <summary>
    /// Loads the existing file first so the PROGRESS section survives. Every type is written as
    /// true or false.
    /// </summary>
    private void SaveSettings()
    {
        var ini = ScriptSettings.Load(iniPath);
        ini.SetValue("SETTINGS", "OpenMenuKey", _menuKey);
        ini.SetValue("SETTINGS", "RemoveBlipKey", _removeKey);
        ini.SetValue("SETTINGS", "ShowOnMinimap", _showOnMinimap);
        ini.SetValue("SETTINGS", "AutoRemoveClose", _autoRemoveClose);
        foreach (var type in types)
        {
            ini.SetValue("COLLECTIBLES", type, enabledGroups.Contains(type));
        }
        ini.Save();
    }

    /// <summary>
    /// Loads the file first so SETTINGS is kept. Wildlife is written as species names; other types
    /// are written as sorted 1-based numbers, so indexes {4, 0, 2} become "1,3,5".
    /// </summary>
    private void SaveProgress()
    {
        var ini = ScriptSettings.Load(iniPath);
        foreach (var kvp in collectedIndexes)
        {
            if (kvp.Key == "Wildlife Photographs")
            {
                // Names are written in the order they were collected, without sorting.
                var names = kvp.Value.Select(i => _animalNamesOrdered[i]);
                ini.SetValue("PROGRESS", kvp.Key, string.Join(",", names));
            }
            else
            {
                var sortedIndexes = kvp.Value.OrderBy(x => x).Select(x => x + 1);
                ini.SetValue("PROGRESS", kvp.Key, string.Join(",", sortedIndexes));
            }
        }
        ini.Save();
    }

    /// <summary>
    /// Reverses SaveProgress: "1,3,5" gives [0, 2, 4], and unknown Wildlife names are skipped.
    /// int.Parse throws on any entry that is not a number, and that exception goes out to the
    /// constructor.
    /// </summary>
    private void LoadProgress()
    {
        if (!File.Exists(iniPath)) return;
        var ini = ScriptSettings.Load(iniPath);

        foreach (var type in types)
        {
            string data = ini.GetValue<string>("PROGRESS", type, "");
            if (!string.IsNullOrEmpty(data))
            {
                if (type == "Wildlife Photographs")
                {
                    var names = data.Split(',');
                    foreach (var name in names)
                    {
                        int i = _animalNamesOrdered.IndexOf(name);
                        if (i != -1 && !collectedIndexes[type].Contains(i))
                            collectedIndexes[type].Add(i);
                    }
                }
                else
                {
                    // Replaces the whole list from the file; duplicate numbers in the file are
                    // kept as they are.
                    collectedIndexes[type] = data.Split(',').Select(int.Parse).Select(x => x - 1).ToList();
                }
            }
        }
    }
}
