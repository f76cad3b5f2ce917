// Stand-in for the host game's API: the small world that each new campaign starts on.
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.MountAndBlade
{
    /// <summary>
    /// Two cultures and kingdoms at war: the player's empire, with his clan's fiefs and two vassal
    /// clans, and Vlandia; two independent clans and a minor faction; items of every kind.
    /// </summary>
    internal static class SmallWorld
    {
        private static Campaign campaign;
        private static MBObjectManager objects;

        internal static void Build(Campaign current)
        {
            campaign = current;
            objects = MBObjectManager.Instance;
            GameTexts.SetText("str_html_influence_icon", "<img src=\"Icons\\Influence\">");

            AddWeapon("spatha", "Spatha", ItemObject.ItemTypeEnum.OneHandedWeapon, WeaponClass.OneHandedSword, w => { w.SwingDamageType = DamageTypes.Cut; w.SwingSpeed = 90; w.SwingDamage = 32; });
            AddWeapon("arming_sword", "Arming Sword", ItemObject.ItemTypeEnum.OneHandedWeapon, WeaponClass.OneHandedSword, w => { w.SwingDamageType = DamageTypes.Cut; w.SwingSpeed = 92; w.SwingDamage = 30; w.ThrustDamageType = DamageTypes.Pierce; w.ThrustSpeed = 88; w.ThrustDamage = 20; });
            AddWeapon("crafted_blade", "Bright Blade", ItemObject.ItemTypeEnum.OneHandedWeapon, WeaponClass.OneHandedSword, w => { w.SwingDamageType = DamageTypes.Cut; w.SwingSpeed = 95; w.SwingDamage = 35; }).IsCraftedByPlayer = true;
            AddWeapon("great_sword", "Great Sword", ItemObject.ItemTypeEnum.TwoHandedWeapon, WeaponClass.TwoHandedSword, w => { w.SwingDamageType = DamageTypes.Cut; w.SwingSpeed = 80; w.SwingDamage = 45; });
            AddWeapon("long_spear", "Long Spear", ItemObject.ItemTypeEnum.Polearm, WeaponClass.TwoHandedPolearm, w => { w.ThrustDamageType = DamageTypes.Pierce; w.ThrustSpeed = 85; w.ThrustDamage = 35; });
            AddWeapon("round_shield", "Round Shield", ItemObject.ItemTypeEnum.Shield, WeaponClass.SmallShield, w => { w.SwingSpeed = 80; w.MaxDataValue = 120; });
            AddWeapon("javelins", "Javelins", ItemObject.ItemTypeEnum.Thrown, WeaponClass.Javelin, w => { w.WeaponLength = 110; w.MissileDamage = 40; w.MissileSpeed = 25; w.Accuracy = 80; w.MaxDataValue = 3; });
            AddWeapon("arrows", "Arrows", ItemObject.ItemTypeEnum.Arrows, WeaponClass.Arrow, w => { w.Accuracy = 90; w.ThrustDamage = 5; w.MaxDataValue = 30; });
            AddWeapon("bolts", "Bolts", ItemObject.ItemTypeEnum.Bolts, WeaponClass.Bolt, w => { w.Accuracy = 95; w.ThrustDamage = 8; w.MaxDataValue = 20; });
            AddWeapon("hunting_bow", "Hunting Bow", ItemObject.ItemTypeEnum.Bow, WeaponClass.Bow, w => { w.SwingSpeed = 70; w.ThrustDamage = 40; w.Accuracy = 85; w.MissileSpeed = 60; });
            AddWeapon("light_crossbow", "Light Crossbow", ItemObject.ItemTypeEnum.Crossbow, WeaponClass.Crossbow, w => { w.SwingSpeed = 50; w.ThrustDamage = 60; w.Accuracy = 95; w.MissileSpeed = 80; });
            AddArmor("nasal_helmet", "Nasal Helmet", ItemObject.ItemTypeEnum.HeadArmor, new ArmorComponent { HeadArmor = 30 });
            AddArmor("mail_hauberk", "Mail Hauberk", ItemObject.ItemTypeEnum.BodyArmor, new ArmorComponent { BodyArmor = 45, ArmArmor = 5, LegArmor = 5 });
            AddArmor("leather_gloves", "Leather Gloves", ItemObject.ItemTypeEnum.HandArmor, new ArmorComponent { ArmArmor = 10 });
            AddArmor("leather_boots", "Leather Boots", ItemObject.ItemTypeEnum.LegArmor, new ArmorComponent { LegArmor = 15 });
            AddArmor("wool_cape", "Wool Cape", ItemObject.ItemTypeEnum.Cape, new ArmorComponent { BodyArmor = 3 });
            AddArmor("mail_barding", "Mail Barding", ItemObject.ItemTypeEnum.HorseHarness, new ArmorComponent { BodyArmor = 20 });
            var horse = AddItem("riding_horse", "Riding Horse", ItemObject.ItemTypeEnum.Horse);
            horse.HorseComponent = new HorseComponent { ChargeDamage = 5, Speed = 45, Maneuver = 50, HitPoints = 200 };
            horse.ItemCategory = objects.RegisterObject(new ItemCategory { StringId = "horse", Name = new TextObject("Horse") });
            AddItem("grain", "Grain", ItemObject.ItemTypeEnum.Goods);
            AddItem("meat", "Meat", ItemObject.ItemTypeEnum.Goods);

            var empire = AddCulture("empire", "Empire", "Corenid", "Maregos");
            var vlandia = AddCulture("vlandia", "Vlandia", "Rovar", "Valand");

            var empireKingdom = AddKingdom("empire_kingdom", "Empire", empire, 800);
            var vlandiaKingdom = AddKingdom("vlandia_kingdom", "Vlandia", vlandia, 500);
            empireKingdom.SetAtWar(vlandiaKingdom, true);
            vlandiaKingdom.SetAtWar(empireKingdom, true);
            empireKingdom.ActivePolicies.Add(DefaultPolicies.RoyalGuard);

            var playerClan = AddClan("player_clan", "Player's Clan", empire, empireKingdom, 4);
            playerClan.Influence = 1000;
            var lykos = AddSettlement("town_lykos", "Lykos", empire, playerClan, false, 4500, 10, 10, "Ambela");
            AddSettlement("town_ostal", "Ostal Ford", vlandia, playerClan, false, 9500, 60, 10, "Rindel");
            AddSettlement("castle_ereb", "Ereb Castle", empire, playerClan, true, 1200, 20, 30);
            var mainHero = AddHero("main_hero", "Player", empire, false, 30, playerClan, lykos);
            Hero.MainHero = mainHero;
            mainHero.Gold = 10000;
            playerClan.SetLeader(mainHero);
            empireKingdom.RulingClan = playerClan;
            var companion = AddHero("companion", "Wanderer", empire, false, 28, playerClan, lykos, false);
            companion.CompanionOf = playerClan;

            var mainParty = playerClan.CreateNewMobilePartyAtPosition(mainHero, new Vec2(10, 12));
            MobileParty.MainParty = mainParty;
            mainParty.MemberRoster.AddToCounts(mainHero.CharacterObject, 1);
            mainParty.MemberRoster.AddToCounts(objects.GetObject<CharacterObject>("empire_cataphract"), 5);
            mainParty.MemberRoster.AddToCounts(objects.GetObject<CharacterObject>("empire_legionary"), 5);
            mainParty.MemberRoster.AddToCounts(empire.BasicTroop, 10);

            var vassal1 = AddNobleClan("clan_corenid", "Corenid", empire, empireKingdom, 3, 30);
            AddSettlement("town_varna", "Varna", empire, vassal1, false, 3500, 30, 10, "Pelos");
            var vassal2 = AddNobleClan("clan_maregos", "Maregos", empire, empireKingdom, 3, 30);
            AddSettlement("town_amitatys", "Amitatys", empire, vassal2, false, 3000, 30, 40, "Sata");
            AddSettlement("castle_maregos", "Maregos Castle", empire, vassal2, true, 1000, 35, 45);

            var vlandiaRulers = AddNobleClan("clan_rovar", "Rovar", vlandia, vlandiaKingdom, 5, -20);
            vlandiaKingdom.RulingClan = vlandiaRulers;
            AddSettlement("town_pravend", "Pravend", vlandia, vlandiaRulers, false, 5000, 100, 0, "Rhemtoil");
            var vlandiaVassal = AddNobleClan("clan_valand", "Valand", vlandia, vlandiaKingdom, 3, -10);
            AddSettlement("castle_valand", "Valand Castle", vlandia, vlandiaVassal, true, 1000, 110, 20);

            AddSettlement("castle_sorn", "Sorn Castle", empire, AddNobleClan("clan_sorn", "Sorn", empire, null, 2, 0), true, 800, 0, 60);
            AddSettlement("castle_haen", "Haen Castle", vlandia, AddNobleClan("clan_haen", "Haen", vlandia, null, 2, 0), true, 800, 110, 10);
            AddNobleClan("clan_forest", "Forest Folk", empire, null, 1, 0).IsMinorFaction = true;
        }

        private static ItemObject AddItem(string id, string name, ItemObject.ItemTypeEnum type) =>
            objects.RegisterObject(new ItemObject { StringId = id, Name = new TextObject(name), Type = type, Weight = 2f, Tier = 2 });

        private static ItemObject AddWeapon(string id, string name, ItemObject.ItemTypeEnum type, WeaponClass weaponClass, Action<WeaponComponentData> configure)
        {
            var weapon = new WeaponComponentData { WeaponClass = weaponClass, WeaponTier = 2 };
            configure(weapon);
            var item = AddItem(id, name, type);
            item.WeaponComponent = new WeaponComponent();
            item.WeaponComponent.Weapons.Add(weapon);
            return item;
        }

        private static void AddArmor(string id, string name, ItemObject.ItemTypeEnum type, ArmorComponent armor) => AddItem(id, name, type).ArmorComponent = armor;

        private static Equipment NobleGear()
        {
            var equipment = new Equipment();
            foreach (var (slot, id) in new[] { (EquipmentIndex.Weapon0, "arming_sword"), (EquipmentIndex.Weapon1, "round_shield"), (EquipmentIndex.Head, "nasal_helmet"), (EquipmentIndex.Body, "mail_hauberk"), (EquipmentIndex.Gloves, "leather_gloves"), (EquipmentIndex.Leg, "leather_boots"), (EquipmentIndex.Cape, "wool_cape") })
            {
                equipment[slot] = new EquipmentElement(objects.GetObject<ItemObject>(id));
            }
            return equipment;
        }

        private static CharacterObject AddCharacter(string id, string name, CultureObject culture, int level, bool isFemale = false, Occupation occupation = Occupation.Soldier)
        {
            var character = new CharacterObject { StringId = id, Name = new TextObject(name), Culture = culture, Level = level, IsFemale = isFemale, Occupation = occupation };
            character.SetEquipments(new[] { occupation == Occupation.Lord || occupation == Occupation.Wanderer ? NobleGear() : new Equipment(), new Equipment(true) });
            return objects.RegisterObject(character);
        }

        private static CultureObject AddCulture(string id, string name, params string[] clanNames)
        {
            var culture = objects.RegisterObject(new CultureObject { StringId = id, Name = new TextObject(name) });
            culture.ClanNameList.AddRange(clanNames.Select(n => new TextObject(n)));
            culture.Townsman = AddCharacter("townsman_" + id, "Townsman", culture, 1, false, Occupation.Townsfolk);
            culture.Townsman.BodyPropertyRange = objects.RegisterObject(new MBBodyProperty { StringId = "townsman_" + id });
            culture.Townswoman = AddCharacter("townswoman_" + id, "Townswoman", culture, 1, true, Occupation.Townsfolk);
            culture.Townswoman.BodyPropertyRange = objects.RegisterObject(new MBBodyProperty { StringId = "townswoman_" + id });
            culture.BasicTroop = AddCharacter(id + "_recruit", "Recruit", culture, 6);
            culture.EliteBasicTroop = AddCharacter(id + "_squire", "Squire", culture, 11);
            AddCharacter(id + "_legionary", "Veteran", culture, 26);
            AddCharacter(id + "_cataphract", "Cataphract", culture, 31);
            AddCharacter("lord_" + id + "_male", "Lord", culture, 20, false, Occupation.Lord).IsTemplate = true;
            AddCharacter("lord_" + id + "_female", "Lady", culture, 20, true, Occupation.Lord).IsTemplate = true;
            return culture;
        }

        private static Kingdom AddKingdom(string id, string name, CultureObject culture, float strength)
        {
            var kingdom = new Kingdom { StringId = id, Name = new TextObject(name), Culture = culture, TotalStrength = strength, Banner = new Banner((uint)id.GetHashCode(), 0xFFFFFFFF) };
            campaign.Kingdoms.Add(kingdom);
            return kingdom;
        }

        private static Clan AddClan(string id, string name, CultureObject culture, Kingdom kingdom, int tier)
        {
            var clan = Clan.CreateClan(id);
            clan.InitializeClan(new TextObject(name), new TextObject(name), culture, new Banner((uint)id.GetHashCode(), 0xFFEEDDCC));
            clan.Kingdom = kingdom;
            clan.SetTier(tier);
            return clan;
        }

        /// <summary>A clan led by a noble man married to a noble woman, both in full armour.</summary>
        private static Clan AddNobleClan(string id, string name, CultureObject culture, Kingdom kingdom, int tier, int relationWithPlayer)
        {
            var clan = AddClan(id, name, culture, kingdom, tier);
            var leader = AddHero(id + "_leader", name + " Lord", culture, false, 45, clan, null);
            var lady = AddHero(id + "_lady", name + " Lady", culture, true, 42, clan, null);
            leader.Spouse = lady;
            lady.Spouse = leader;
            clan.SetLeader(leader);
            leader.SetPersonalRelation(Hero.MainHero, relationWithPlayer);
            return clan;
        }

        private static Hero AddHero(string id, string name, CultureObject culture, bool isFemale, float age, Clan clan, Settlement home, bool isNoble = true)
        {
            var character = AddCharacter(id, name, culture, 20, isFemale, isNoble ? Occupation.Lord : Occupation.Wanderer);
            var hero = new Hero(character) { Clan = clan, Age = age, IsNoble = isNoble, HomeSettlement = home, Occupation = character.Occupation, Gold = 1000 };
            campaign.Heroes.Add(hero);
            return hero;
        }

        private static Settlement AddSettlement(string id, string name, CultureObject culture, Clan owner, bool isCastle, float prosperity, float x, float y, params string[] villages)
        {
            var settlement = new Settlement { StringId = id, Name = new TextObject(name), Culture = culture, OwnerClan = owner, Town = new Town { Prosperity = prosperity, IsCastle = isCastle }, Position2D = new Vec2(x, y) };
            settlement.BoundVillages.AddRange(villages.Select(v => new Village { Name = new TextObject(v) }));
            campaign.Settlements.Add(settlement);
            objects.RegisterObject(settlement);
            return settlement;
        }
    }
}
