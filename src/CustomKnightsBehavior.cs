/*
 * Runs an in-campaign editor for one template character, fetched each time by the id
 * "_knight_placeholder", and keeps a persisted CustomKnight record in step with it. CreateVMLayer
 * opens a Gauntlet layer bound to CustomKnightsVM, and the static methods here change the
 * character's gear, skills, name, culture and gender. A gear change is a chain of three inquiry
 * steps, each started on the next tick: pick battle equipment sets (stored in the shared
 * updateSlots list), pick an item, then write it into every chosen set. Equipment and skills are
 * replaced by building new roster or skills objects and setting non-public fields through
 * reflection. The record is saved with the campaign under "_custom_knight", and on session launch
 * a keep and castle menu option is added that opens the editor for the kingdom leader.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Engine.Screens;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem.GameMenus;

namespace BetterPlayerKingdom
{
    /// <summary>
    /// All editing lives in static members, which inquiry callbacks and other code reach without an
    /// instance; the instance itself only registers the session-launch listener and syncs the saved
    /// record.
    /// </summary>
    internal class CustomKnightsBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// The open editor layer, or null when closed. CreateVMLayer treats null as permission to
        /// open, so a second call while the layer is open does nothing.
        /// </summary>
        private static GauntletLayer layer;
        /// <summary>
        /// Movie loaded into the layer; DeleteVMLayer releases it before removing the layer and
        /// then clears it.
        /// </summary>
        private static GauntletMovie gauntletMovie;
        /// <summary>
        /// Created on the first opening and kept afterwards, since DeleteVMLayer does not clear it;
        /// every edit method refreshes it so the screen shows the changed character.
        /// </summary>
        private static CustomKnightsVM customKnightsVM;
        /// <summary>
        /// Persisted record mirroring the template's name, culture and gender. It is read and
        /// written by SyncData and created or updated in GameStart.
        /// </summary>
        public static CustomKnight customKnight;
        /// <summary>
        /// Indexes 0 to 3 of the battle equipment sets picked in UpgradeGear. It carries the choice
        /// across the later inquiry steps until UpgradeGearFinalize reads it.
        /// </summary>
        public static List<int> updateSlots;

        /// <summary>
        /// Builds the layer at order 1000, loads the "CustomKnights" movie against the view model,
        /// takes all input, and puts the layer on top of the current screen with focus.
        /// </summary>
        public static void CreateVMLayer()
        {
            if (layer == null)
            {
                layer = new GauntletLayer(1000, "GauntletLayer", false);
                if (customKnightsVM == null)
                {
                    customKnightsVM = new CustomKnightsVM();
                }
                // Values are refreshed before the movie is loaded, so the bindings start from the
                // character's current state even when the view model is reused.
                customKnightsVM.RefreshValues();
                gauntletMovie = (GauntletMovie)layer.LoadMovie("CustomKnights", customKnightsVM);
                // Restricting every input kind keeps keys and clicks on this layer instead of the
                // menu underneath.
                layer.InputRestrictions.SetInputRestrictions(true, TaleWorlds.Library.InputUsageMask.All);
                ScreenManager.TopScreen.AddLayer(layer);
                layer.IsFocusLayer = true;
                ScreenManager.TrySetFocus(layer);
            }
        }

        /// <summary>
        /// Undoes CreateVMLayer in reverse: input restrictions, focus, movie, then the layer
        /// itself.
        /// </summary>
        public static void DeleteVMLayer()
        {
            // The layer is removed from whatever screen is on top now, which must be the screen it
            // was added to.
            ScreenBase screen = ScreenManager.TopScreen;
            if (layer != null)
            {
                layer.InputRestrictions.ResetInputRestrictions();
                layer.IsFocusLayer = false;
                if (gauntletMovie != null)
                {
                    layer.ReleaseMovie(gauntletMovie);
                }
                screen.RemoveLayer(layer);
            }
            // The fields are cleared even when no layer was open, so a repeated call only resets
            // them. The view model is kept.
            layer = null;
            gauntletMovie = null;
        }

        /// <summary>
        /// First gear step. The string key is mapped to a slot by ToEquipmentSlot, and the current
        /// item in that slot is listed for each of the first four battle sets, labelled 1 to 4 with
        /// identifiers 0 to 3.
        /// </summary>
        public static void UpgradeGear(string equipmentType)
        {
            List<InquiryElement> list = new List<InquiryElement>();
            CharacterObject character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            // Civilian sets are filtered out, so indexes 0 to 3 below count only battle sets; the
            // character must have at least four of them.
            List<Equipment> allEquip = character.AllEquipments.Where(x => !x.IsCivilian).ToList();

            // An empty slot is shown as "Empty" with a blank image instead of reading a name from
            // a null item.
            list.Add(new InquiryElement(0, "1 : " + (allEquip[0][ToEquipmentSlot(equipmentType)].Item == null ? "Empty" : allEquip[0][ToEquipmentSlot(equipmentType)].Item.Name.ToString()), allEquip[0][ToEquipmentSlot(equipmentType)].Item == null ? new ImageIdentifier() : new ImageIdentifier(allEquip[0][ToEquipmentSlot(equipmentType)].Item, "")));
            list.Add(new InquiryElement(1, "2 : " + (allEquip[1][ToEquipmentSlot(equipmentType)].Item == null ? "Empty" : allEquip[1][ToEquipmentSlot(equipmentType)].Item.Name.ToString()), allEquip[1][ToEquipmentSlot(equipmentType)].Item == null ? new ImageIdentifier() : new ImageIdentifier(allEquip[1][ToEquipmentSlot(equipmentType)].Item, "")));
            list.Add(new InquiryElement(2, "3 : " + (allEquip[2][ToEquipmentSlot(equipmentType)].Item == null ? "Empty" : allEquip[2][ToEquipmentSlot(equipmentType)].Item.Name.ToString()), allEquip[2][ToEquipmentSlot(equipmentType)].Item == null ? new ImageIdentifier() : new ImageIdentifier(allEquip[2][ToEquipmentSlot(equipmentType)].Item, "")));
            list.Add(new InquiryElement(3, "4 : " + (allEquip[3][ToEquipmentSlot(equipmentType)].Item == null ? "Empty" : allEquip[3][ToEquipmentSlot(equipmentType)].Item.Name.ToString()), allEquip[3][ToEquipmentSlot(equipmentType)].Item == null ? new ImageIdentifier() : new ImageIdentifier(allEquip[3][ToEquipmentSlot(equipmentType)].Item, "")));

            // Up to four sets may be selected at once. The selected identifiers feed updateSlots.
            InformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData("Select variartions sets to change", "", list, true, 4, "Continue", null, (List<InquiryElement> args) =>
            {
                // An empty selection returns without hiding the inquiry or changing updateSlots.
                if (args != null && !args.Any())
                {
                    return;
                }
                InformationManager.HideInquiry();
                // A new list replaces any earlier selection, so sets chosen in a previous run are
                // not carried over.
                updateSlots = new List<int>();
                foreach (InquiryElement element in args)
                {
                    updateSlots.Add((int)element.Identifier);
                }
                // The item picker is opened on the next tick, after this inquiry has been hidden,
                // rather than from inside its callback.
                SubModule.ExecuteActionOnNextTick(delegate ()
                {
                    UpgradeGearSelectItem(equipmentType);
                });
            }, null), false);
        }

        /// <summary>
        /// Second gear step. Offers an "Empty" entry plus every registered item whose type fits the
        /// slot, and allows exactly one choice. For example, "Horse" maps to EquipmentIndex.Horse,
        /// which admits only the Horse item type.
        /// </summary>
        public static void UpgradeGearSelectItem(string equipmentType)
        {
            List<InquiryElement> list = new List<InquiryElement>();
            // Its null identifier reaches UpgradeGearFinalize as a null item, and
            // ChangeUnitEquipment turns that into a default element that clears the slot.
            list.Add(new InquiryElement(null, "Empty", new ImageIdentifier()));
            var allItems = MBObjectManager.Instance.GetObjectTypeList<ItemObject>();
            foreach (ItemObject item in allItems)
            {
                // An unknown key maps to EquipmentIndex.None, which gives an empty type list, so
                // only "Empty" is offered.
                if (getRequiredItemType(ToEquipmentSlot(equipmentType)).Contains(item.Type))
                {
                    list.Add(new InquiryElement(item, item.Name.ToString(), new ImageIdentifier(item, ""), true, GetHint(item)));
                }
            }
            // Compare puts "Empty" first, then items not crafted by the player in name order, then
            // player-crafted items in name order.
            list.Sort(Compare);

            InformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData("Select new equipment", "", list, true, 1, "Continue", null, (List<InquiryElement> args) =>
            {
                if (args != null && !args.Any())
                {
                    return;
                }
                InformationManager.HideInquiry();
                // The "as" cast yields null for the "Empty" entry instead of throwing.
                ItemObject item = args.Select(element => element.Identifier as ItemObject).First();
                SubModule.ExecuteActionOnNextTick(delegate ()
                {
                    UpgradeGearFinalize(ToEquipmentSlot(equipmentType), item);
                });
            }, null), false);
        }

        /// <summary>
        /// Builds the multi-line tooltip for an item in the picker: name, type text and weight,
        /// then stats that depend on whether the item has an armour, weapon or horse component,
        /// checked in that order.
        /// </summary>
        private static string GetHint(ItemObject item)
        {
            string hint = "";
            hint += item.Name + "\n";
            // The type text is looked up by the enum's integer value appended to
            // "str_inventory_type_".
            hint += GameTexts.FindText("str_inventory_type_" + ((int)item.Type).ToString(), null) + "\n";
            hint += "{=4Dd2xgPm}Weight : " + item.Weight.ToString() + "\n";
            if (item.HasArmorComponent)
            {
                if (Campaign.Current != null)
                {
                    // The tier is printed as its value plus one, and only while a campaign is
                    // running.
                    hint += "{=US7UmBbt}Armor Tier : " + ((int)(item.Tier + 1)).ToString() + "\n";
                }
                // Zero armour values are left out, so a helmet shows only its head armour line.
                if (item.ArmorComponent.HeadArmor != 0)
                {
                    hint += "{=O3dhjtOS}Head Armor : " + item.ArmorComponent.HeadArmor.ToString() + "\n";
                }
                if (item.ArmorComponent.BodyArmor != 0)
                {
                    // A horse harness stores its protection as body armour, so that value gets the
                    // horse armour label instead.
                    if (item.Type == ItemObject.ItemTypeEnum.HorseHarness)
                    {
                        hint += "{=kftE5nvv}Horse Armor : " + item.ArmorComponent.BodyArmor.ToString() + "\n";
                    }
                    else
                    {
                        hint += "{=HkfY3Ds5}Body Armor : " + item.ArmorComponent.BodyArmor.ToString() + "\n";
                    }
                }
                if (item.ArmorComponent.ArmArmor != 0)
                {
                    hint += "{=kx7q8ybD}Arm Armor : " + item.ArmorComponent.ArmArmor.ToString() + "\n";
                }
                if (item.ArmorComponent.LegArmor != 0)
                {
                    hint += "{=eIws123Z}Leg Armor : " + item.ArmorComponent.LegArmor.ToString() + "\n";
                }
            }
            else if (item.WeaponComponent != null && item.Weapons.Count > 0)
            {
                // Only the first weapon usage of the item is described.
                WeaponComponentData weapon = item.Weapons[0];
                hint += "{=sqdzHOPe}Class : " + GameTexts.FindText("str_inventory_weapon", ((int)weapon.WeaponClass).ToString())?.ToString() + "\n";
                hint += "{=hn9TPqhK}Weapon Tier : " + ((int)(weapon.WeaponTier + 1)).ToString() + "\n";
                // The stats shown depend on the item type derived from the weapon class, not on
                // item.Type.
                switch (WeaponComponentData.GetItemTypeFromWeaponClass(weapon.WeaponClass))
                {
                    case ItemObject.ItemTypeEnum.OneHandedWeapon:
                    case ItemObject.ItemTypeEnum.TwoHandedWeapon:
                    case ItemObject.ItemTypeEnum.Polearm:
                        // Swing and thrust lines each appear only if the weapon has a valid damage
                        // type for that attack, so a thrust-only spear shows no swing lines.
                        if (weapon.SwingDamageType != DamageTypes.Invalid)
                        {
                            hint += "{=sVZaIPoQ}Swing Speed : " + item.WeaponComponent.Weapons[0].SwingSpeed.ToString() + "\n";
                            hint += "{=QeToaiLt}Swing Damage : " + item.WeaponComponent.Weapons[0].SwingDamage.ToString() + "\n";
                        }
                        if (weapon.ThrustDamageType != DamageTypes.Invalid)
                        {
                            hint += "{=4uMWNDoi}Thrust Speed : " + item.WeaponComponent.Weapons[0].ThrustSpeed.ToString() + "\n";
                            hint += "{=dO95yR9b}Thrust Damage : " + item.WeaponComponent.Weapons[0].ThrustDamage.ToString() + "\n";
                        }
                        break;
                    // Thrown weapons show length, missile stats and stack size; the stack count is
                    // read without a modifier.
                    case ItemObject.ItemTypeEnum.Thrown:
                        hint += "{=ZcybPatO}Weapon Length : " + item.WeaponComponent.Weapons[0].WeaponLength.ToString() + "\n";
                        hint += "{=s31DnnAf}Damage : " + item.WeaponComponent.Weapons[0].MissileDamage.ToString() + "\n";
                        hint += "{=bAqDnkaT}Missile Speed : " + item.WeaponComponent.Weapons[0].MissileSpeed.ToString() + "\n";
                        hint += "{=TAnabTdy}Accuracy : " + item.WeaponComponent.Weapons[0].Accuracy.ToString() + "\n";
                        hint += "{=twtbH1zv}Stack Amount : " + item.WeaponComponent.Weapons[0].GetModifiedStackCount(null).ToString() + "\n";
                        break;
                    // For shields the speed line uses swing speed and the hit points are read
                    // without a modifier.
                    case ItemObject.ItemTypeEnum.Shield:
                        hint += "{=6GSXsdeX}Speed : " + item.WeaponComponent.Weapons[0].SwingSpeed.ToString() + "\n";
                        hint += "{=oBbiVeKE}Hit Points : " + item.WeaponComponent.Weapons[0].GetModifiedMaximumHitPoints(null).ToString() + "\n";
                        break;
                    case ItemObject.ItemTypeEnum.Bow:
                    case ItemObject.ItemTypeEnum.Crossbow:
                        // For bows and crossbows the damage line comes from thrust damage.
                        hint += "{=6GSXsdeX}Speed : " + item.WeaponComponent.Weapons[0].SwingSpeed.ToString() + "\n";
                        hint += "{=s31DnnAf}Damage : " + item.WeaponComponent.Weapons[0].ThrustDamage.ToString() + "\n";
                        hint += "{=TAnabTdy}Accuracy : " + item.WeaponComponent.Weapons[0].Accuracy.ToString() + "\n";
                        hint += "{=bAqDnkaT}Missile Speed : " + item.WeaponComponent.Weapons[0].MissileSpeed.ToString() + "\n";
                        break;
                }
                // Ammunition gets accuracy, damage and stack lines and returns at once.
                if (weapon.IsAmmo)
                {
                    hint += "{=TAnabTdy}Accuracy : " + item.WeaponComponent.Weapons[0].Accuracy.ToString() + "\n";
                    hint += "{=s31DnnAf}Damage : " + item.WeaponComponent.Weapons[0].ThrustDamage.ToString() + "\n";
                    hint += "{=twtbH1zv}Stack Amount : " + item.WeaponComponent.Weapons[0].GetModifiedStackCount(null).ToString() + "\n";
                    return hint;
                }
            }
            else if (item.HasHorseComponent)
            {
                // Only mounts get horse stats. A horse-component item that is not a mount keeps
                // just the name, type and weight lines.
                if (item.HorseComponent.IsMount)
                {
                    hint += "{=8BlMRMiR}Horse Tier : " + ((int)(item.Tier + 1)).ToString() + "\n";
                    hint += "{=Mfbc4rQR}Charge Damage : " + item.HorseComponent.ChargeDamage.ToString() + "\n";
                    hint += "{=6GSXsdeX}Speed : " + item.HorseComponent.Speed.ToString() + "\n";
                    hint += "{=rg7OuWS2}Maneuver : " + item.HorseComponent.Maneuver.ToString() + "\n";
                    hint += "{=oBbiVeKE}Hit Points : " + item.HorseComponent.HitPoints.ToString() + "\n";
                    hint += "{=ZUgoQ1Ws}Horse Type : " + item.ItemCategory.GetName().ToString() + "\n";
                    return hint;
                }
            }
            return hint;
        }

        /// <summary>
        /// Last gear step. Writes the item into the given slot of each battle set listed in
        /// updateSlots, then recomputes the formation, refreshes the view and calls SaveUpdate on
        /// the record. Each selected set rebuilds the whole roster once, so choosing sets 1 and 3
        /// gives two rebuilds.
        /// </summary>
        private static void UpgradeGearFinalize(EquipmentIndex equipmentIndex, ItemObject item)
        {
            if (updateSlots.Contains(0))
            {
                ChangeUnitEquipment((int)equipmentIndex, Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder"), item, 0);
            }
            if (updateSlots.Contains(1))
            {
                ChangeUnitEquipment((int)equipmentIndex, Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder"), item, 1);
            }
            if (updateSlots.Contains(2))
            {
                ChangeUnitEquipment((int)equipmentIndex, Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder"), item, 2);
            }
            if (updateSlots.Contains(3))
            {
                ChangeUnitEquipment((int)equipmentIndex, Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder"), item, 3);
            }
            // The formation is recomputed after the gear changes because a new horse or bow can
            // move the character to another class.
            SetDefaultGroup();
            customKnightsVM.RefreshValues();
            customKnight.SaveUpdate();
        }

        /// <summary>
        /// Maps the highest combat skill to a tier from 2 to 7 using strict thresholds: 301 gives
        /// 7, exactly 300 gives 6, 61 gives 3, and 60 or less gives 2.
        /// </summary>
        private static int CalcTier()
        {
            int highestSkill = findHighestStat();
            if (highestSkill > 300)
            {
                return 7;
            }
            else if (highestSkill > 200)
            {
                return 6;
            }
            else if (highestSkill > 150)
            {
                return 5;
            }
            else if (highestSkill > 100)
            {
                return 4;
            }
            else if (highestSkill > 60)
            {
                return 3;
            }
            else return 2;
        }

        /// <summary>
        /// Returns the largest of the eight weapon and movement skills, or 0 if none is above zero.
        /// </summary>
        private static int findHighestStat()
        {
            int highest = 0;
            CharacterObject character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            if (character.GetSkillValue(DefaultSkills.OneHanded) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.OneHanded);
            }
            if (character.GetSkillValue(DefaultSkills.TwoHanded) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.TwoHanded);
            }
            if (character.GetSkillValue(DefaultSkills.Polearm) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.Polearm);
            }
            if (character.GetSkillValue(DefaultSkills.Bow) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.Bow);
            }
            if (character.GetSkillValue(DefaultSkills.Crossbow) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.Crossbow);
            }
            if (character.GetSkillValue(DefaultSkills.Throwing) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.Throwing);
            }
            if (character.GetSkillValue(DefaultSkills.Riding) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.Riding);
            }
            if (character.GetSkillValue(DefaultSkills.Athletics) > highest)
            {
                highest = character.GetSkillValue(DefaultSkills.Athletics);
            }
            return highest;
        }

        /// <summary>
        /// Rebuilds the equipment list with one element changed. The set index counts within the
        /// battle sets, or within the civilian sets when isCivilian is true, and the slot is an
        /// EquipmentIndex value as an int.
        /// </summary>
        private static void ChangeUnitEquipment(int slot, CharacterObject character, ItemObject item, int set, bool isCivilian = false)
        {
            List<Equipment> civEquipments = character.AllEquipments.Where(x => x.IsCivilian).ToList();
            List<Equipment> equipments = character.AllEquipments.Where(x => !x.IsCivilian).ToList();

            // A null item becomes the default element, which empties the slot.
            EquipmentElement selectedUnitNewEquipment = item == null ? default : new EquipmentElement(item);

            if (isCivilian)
                civEquipments[set][slot] = selectedUnitNewEquipment;
            else
                equipments[set][slot] = selectedUnitNewEquipment;
            // In the new roster all battle sets come first, followed by the civilian sets.
            equipments.AddRange(civEquipments);
            UpdateSelectedUnitEquipment(character, equipments);
        }

        /// <summary>
        /// Stores the list in a new MBEquipmentRoster's private "_equipments" field, assigns that
        /// roster to the character's "_equipmentRoster", then calls InitializeEquipmentsOnLoad on
        /// the character.
        /// </summary>
        private static void UpdateSelectedUnitEquipment(CharacterObject character, List<Equipment> equipments)
        {
            MBEquipmentRoster mbequipmentRoster = new MBEquipmentRoster();
            GetInstanceField(mbequipmentRoster, "_equipments").SetValue(mbequipmentRoster, equipments);
            // The generic argument is given explicitly because typeof(T) decides where the field
            // is searched, and reflection does not find a base class's private field through a
            // derived type.
            GetInstanceField<BasicCharacterObject>(character, "_equipmentRoster").SetValue(character, mbequipmentRoster);
            character.InitializeEquipmentsOnLoad(character);
        }

        /// <summary>
        /// Returns the FieldInfo for a field declared on T. It returns null if no such field exists,
        /// and the callers use the result directly.
        /// </summary>
        internal static FieldInfo GetInstanceField<T>(T instance, string fieldName)
        {
            BindingFlags bindFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return typeof(T).GetField(fieldName, bindFlags);
        }

        /// <summary>
        /// Sort comparer for the picker. An entry with no item sorts first; two items with the same
        /// crafted-by-player state are ordered by name using the current culture, and otherwise the
        /// player-crafted item sorts after the other.
        /// </summary>
        private static int Compare(InquiryElement x, InquiryElement y)
        {
            if (x == null || x.Identifier == null)
            {
                return -1;
            }
            else if (y == null || y.Identifier == null)
            {
                return 1;
            }
            else if ((((ItemObject)x.Identifier).IsCraftedByPlayer && ((ItemObject)y.Identifier).IsCraftedByPlayer) || (!((ItemObject)x.Identifier).IsCraftedByPlayer && !((ItemObject)y.Identifier).IsCraftedByPlayer))
            {
                return string.Compare(((ItemObject)x.Identifier).Name.ToString(), ((ItemObject)y.Identifier).Name.ToString());
            }
            else if (((ItemObject)x.Identifier).IsCraftedByPlayer)
            {
                return 1;
            }
            else if (((ItemObject)y.Identifier).IsCraftedByPlayer)
            {
                return -1;
            }
            else return 0;
        }

        /// <summary>
        /// Builds a new MBCharacterSkills object, registered with the object manager under the
        /// character's id, that copies the eight combat skills and applies the change to one of
        /// them. The object is swapped into the CharacterSkills field, and the level is then
        /// recalculated from the tier. Only these eight skills are carried into the new object.
        /// </summary>
        public static void UpdateSkill(SkillObject skill, int amount)
        {
            CharacterObject character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            MBCharacterSkills newSkills = MBObjectManager.Instance.CreateObject<MBCharacterSkills>(character.StringId);
            newSkills.Skills.SetPropertyValue(DefaultSkills.Crossbow, character.GetSkillValue(DefaultSkills.Crossbow));
            newSkills.Skills.SetPropertyValue(DefaultSkills.Bow, character.GetSkillValue(DefaultSkills.Bow));
            newSkills.Skills.SetPropertyValue(DefaultSkills.Throwing, character.GetSkillValue(DefaultSkills.Throwing));
            newSkills.Skills.SetPropertyValue(DefaultSkills.OneHanded, character.GetSkillValue(DefaultSkills.OneHanded));
            newSkills.Skills.SetPropertyValue(DefaultSkills.TwoHanded, character.GetSkillValue(DefaultSkills.TwoHanded));
            newSkills.Skills.SetPropertyValue(DefaultSkills.Polearm, character.GetSkillValue(DefaultSkills.Polearm));
            newSkills.Skills.SetPropertyValue(DefaultSkills.Athletics, character.GetSkillValue(DefaultSkills.Athletics));
            newSkills.Skills.SetPropertyValue(DefaultSkills.Riding, character.GetSkillValue(DefaultSkills.Riding));
            // The new value is clamped to the range 0 to 330: 320 + 20 gives 330, and 5 - 10 gives
            // 0.
            newSkills.Skills.SetPropertyValue(skill, Math.Min(330, (character.GetSkillValue(skill) + amount) > 0 ? character.GetSkillValue(skill) + amount : 0));
            // The field is looked up on the runtime type. If it is not found, the skills are left
            // unchanged, but the level and save steps still run.
            FieldInfo field = character.GetType().GetField("CharacterSkills", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (null != field)
            {
                field.SetValue(character, newSkills);
            }
            // Level is five per tier plus one. For example, a highest skill of 150 gives tier 4
            // and level 21, and the possible levels run from 11 to 36.
            character.Level = (5 * CalcTier()) + 1;
            customKnightsVM.RefreshValues();
            customKnight.SaveUpdate();
        }

        /// <summary>
        /// Opens a text prompt whose confirm button passes the entered text to newName; cancelling
        /// has no callback.
        /// </summary>
        public static void rename()
        {
            InformationManager.ShowTextInquiry(new TextInquiryData("Rename", "Enter new name", true, true, "Procede", "Cancel", newName, null), false);
        }

        /// <summary>
        /// Sets the name on both the saved record and the live character. Unlike the gear and skill
        /// edits, it does not call SaveUpdate.
        /// </summary>
        private static void newName(string s)
        {
            CharacterObject character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            customKnight.Name = s;
            character.Name = new TextObject(s);
            customKnightsVM.RefreshValues();
        }

        /// <summary>
        /// Offers one entry per distinct culture among the campaign's kingdoms, shown with the
        /// banner of the first kingdom found with that culture, and allows a single choice.
        /// </summary>
        public static void ChangeCulture()
        {
            List<CultureObject> cultures = new List<CultureObject>();
            List<InquiryElement> elements = new List<InquiryElement>();
            foreach (Kingdom kingdom in Campaign.Current.Kingdoms)
            {
                // The cultures list exists only to skip duplicates, so two kingdoms sharing a
                // culture produce one entry.
                if (kingdom != null && !cultures.Contains(kingdom.Culture))
                {
                    cultures.Add(kingdom.Culture);
                    elements.Add(new InquiryElement(kingdom.Culture, kingdom.Culture.Name.ToString(), new ImageIdentifier(kingdom.Banner)));
                }
            }

            InformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData("Select Culture", "", elements, true, 1, "Continue", null, (List<InquiryElement> args) =>
            {
                if (args != null && !args.Any())
                {
                    return;
                }
                InformationManager.HideInquiry();
                CultureObject culture = args.Select(element => element.Identifier as CultureObject).First();
                SubModule.ExecuteActionOnNextTick(delegate ()
                {
                    SetCulture(culture);
                });
            }, null), false);
        }

        /// <summary>
        /// Chooses the formation from the first equipment set. A horse together with a bow or
        /// crossbow gives horse archer. A horse alone gives cavalry, a bow or crossbow alone gives
        /// ranged, and anything else gives infantry. Each group number matches its class.
        /// </summary>
        public static void SetDefaultGroup()
        {
            CharacterObject character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            // The horse archer test comes first; otherwise a mounted bowman would match the
            // cavalry branch.
            if (isRanged(character) && character.Equipment[EquipmentIndex.Horse].Item != null)
            {
                typeof(CharacterObject).GetProperty("DefaultFormationClass").SetValue(character, FormationClass.HorseArcher, null);
                character.DefaultFormationGroup = 3;
            }
            else if (character.Equipment[EquipmentIndex.Horse].Item != null)
            {
                typeof(CharacterObject).GetProperty("DefaultFormationClass").SetValue(character, FormationClass.Cavalry, null);
                character.DefaultFormationGroup = 2;
            }
            else if (isRanged(character))
            {
                typeof(CharacterObject).GetProperty("DefaultFormationClass").SetValue(character, FormationClass.Ranged, null);
                character.DefaultFormationGroup = 1;
            }
            else
            {
                typeof(CharacterObject).GetProperty("DefaultFormationClass").SetValue(character, FormationClass.Infantry, null);
                character.DefaultFormationGroup = 0;
            }
        }

        /// <summary>
        /// Checks the four weapon slots of the character's first equipment set for a bow or
        /// crossbow.
        /// </summary>
        private static bool isRanged(CharacterObject character)
        {
            for (int i = 0; i < 4; i++)
            {
                ItemObject item = character.Equipment[i].Item;
                if (item != null && (item.ItemType == ItemObject.ItemTypeEnum.Bow || item.ItemType == ItemObject.ItemTypeEnum.Crossbow))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the culture on both the record and the character, then takes the body ranges from
        /// the new culture.
        /// </summary>
        private static void SetCulture(CultureObject culture)
        {
            CharacterObject character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            customKnight.Culture = culture;
            character.Culture = culture;
            updateAppearance(character);
            customKnightsVM.RefreshValues();
        }

        /// <summary>
        /// The record gets the negated value before the character flips, so both end with the same
        /// new gender.
        /// </summary>
        public static void ChangeGender()
        {
            CharacterObject character = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");
            customKnight.IsFemale = !character.IsFemale;
            character.IsFemale = !character.IsFemale;
            updateAppearance(character);
            customKnightsVM.RefreshValues();
        }

        /// <summary>
        /// Copies the body property range of the culture's townswoman or townsman, chosen by
        /// gender. If the culture lacks that character, the empire townsperson of the same gender
        /// is used instead.
        /// </summary>
        private static void updateAppearance(CharacterObject character)
        {
            if ((character.IsFemale ? character.Culture.Townswoman : character.Culture.Townsman) != null)
            {
                AccessTools.Property(typeof(CharacterObject), "BodyPropertyRange").SetValue(character, character.IsFemale ? character.Culture.Townswoman.BodyPropertyRange : character.Culture.Townsman.BodyPropertyRange, null);
            }
            else
            {
                AccessTools.Property(typeof(CharacterObject), "BodyPropertyRange").SetValue(character, character.IsFemale ? Game.Current.ObjectManager.GetObject<CharacterObject>("townswoman_empire").BodyPropertyRange : Game.Current.ObjectManager.GetObject<CharacterObject>("townsman_empire").BodyPropertyRange, null);
            }
        }

        /// <summary>
        /// Maps the string keys used by the editor to equipment slots with exact, case-sensitive
        /// matches. "Wep0" is the first weapon slot, and any other string gives
        /// EquipmentIndex.None.
        /// </summary>
        private static EquipmentIndex ToEquipmentSlot(string equipment)
        {
            if (equipment == "Wep0")
            {
                return EquipmentIndex.WeaponItemBeginSlot;
            }
            if (equipment == "Wep1")
            {
                return EquipmentIndex.Weapon1;
            }
            if (equipment == "Wep2")
            {
                return EquipmentIndex.Weapon2;
            }
            if (equipment == "Wep3")
            {
                return EquipmentIndex.Weapon3;
            }
            if (equipment == "Head")
            {
                return EquipmentIndex.Head;
            }
            if (equipment == "Cape")
            {
                return EquipmentIndex.Cape;
            }
            if (equipment == "Body")
            {
                return EquipmentIndex.Body;
            }
            if (equipment == "Gloves")
            {
                return EquipmentIndex.Gloves;
            }
            if (equipment == "Leg")
            {
                return EquipmentIndex.Leg;
            }
            if (equipment == "Horse")
            {
                return EquipmentIndex.Horse;
            }
            if (equipment == "Harness")
            {
                return EquipmentIndex.HorseHarness;
            }
            else return EquipmentIndex.None;
        }

        /// <summary>
        /// Lists the item types allowed in a slot. All four weapon slots share one list, and None
        /// or any other slot gives an empty list.
        /// </summary>
        private static List<ItemObject.ItemTypeEnum> getRequiredItemType(EquipmentIndex equipmentIndex)
        {
            List<ItemObject.ItemTypeEnum> list = new List<ItemObject.ItemTypeEnum>();
            if (equipmentIndex == EquipmentIndex.WeaponItemBeginSlot || equipmentIndex == EquipmentIndex.Weapon1 || equipmentIndex == EquipmentIndex.Weapon2 || equipmentIndex == EquipmentIndex.Weapon3)
            {
                list.Add(ItemObject.ItemTypeEnum.OneHandedWeapon);
                list.Add(ItemObject.ItemTypeEnum.Shield);
                list.Add(ItemObject.ItemTypeEnum.Thrown);
                list.Add(ItemObject.ItemTypeEnum.Arrows);
                list.Add(ItemObject.ItemTypeEnum.Bow);
                list.Add(ItemObject.ItemTypeEnum.Bolts);
                list.Add(ItemObject.ItemTypeEnum.Crossbow);
                list.Add(ItemObject.ItemTypeEnum.Pistol);
                list.Add(ItemObject.ItemTypeEnum.Musket);
                list.Add(ItemObject.ItemTypeEnum.Bullets);
                list.Add(ItemObject.ItemTypeEnum.Polearm);
                list.Add(ItemObject.ItemTypeEnum.TwoHandedWeapon);
            }
            else if (equipmentIndex == EquipmentIndex.Head)
            {
                list.Add(ItemObject.ItemTypeEnum.HeadArmor);
            }
            else if (equipmentIndex == EquipmentIndex.Cape)
            {
                list.Add(ItemObject.ItemTypeEnum.Cape);
            }
            else if (equipmentIndex == EquipmentIndex.Body)
            {
                list.Add(ItemObject.ItemTypeEnum.BodyArmor);
            }
            else if (equipmentIndex == EquipmentIndex.Gloves)
            {
                list.Add(ItemObject.ItemTypeEnum.HandArmor);
            }
            else if (equipmentIndex == EquipmentIndex.Leg)
            {
                list.Add(ItemObject.ItemTypeEnum.LegArmor);
            }
            else if (equipmentIndex == EquipmentIndex.Horse)
            {
                list.Add(ItemObject.ItemTypeEnum.Horse);
            }
            else if (equipmentIndex == EquipmentIndex.HorseHarness)
            {
                list.Add(ItemObject.ItemTypeEnum.HorseHarness);
            }
            return list;
        }

        /// <summary>
        /// The listener is not serialized, so it is registered again every time the behaviour is
        /// created.
        /// </summary>
        public override void RegisterEvents()
        {
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, GameStart);
        }

        private void GameStart(CampaignGameStarter campaignStarter)
        {
            // A new record is made only when none exists; an existing one is brought up to date
            // through Update instead.
            if (customKnight == null)
            {
                customKnight = new CustomKnight();
            }
            else
            {
                customKnight.Update();
            }
            // Adds the editor entry to the town keep menu. The option is hidden unless the main
            // hero leads a kingdom, and shown but disabled without the Royal Guard policy or
            // outside a settlement of the hero's kingdom; choosing it opens the editor layer.
            campaignStarter.AddGameMenuOption("town_keep", "change_royal_guard", "Change Royal Guard Template and Promote Guards", delegate (MenuCallbackArgs args)
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                args.IsEnabled = true;
                if (Hero.MainHero.Clan.Kingdom == null || Hero.MainHero.Clan.Kingdom.Leader != Hero.MainHero)
                {
                    return false;
                }
                if (!Hero.MainHero.Clan.Kingdom.HasPolicy(DefaultPolicies.RoyalGuard))
                {
                    args.IsEnabled = false;
                    args.Tooltip = new TextObject("Must pass Royal Guard kingdom policy first");
                }
                // When both checks fail, this tooltip replaces the policy tooltip.
                if (Settlement.CurrentSettlement.OwnerClan.Kingdom == null || Settlement.CurrentSettlement.OwnerClan.Kingdom.Leader != Hero.MainHero)
                {
                    args.IsEnabled = false;
                    args.Tooltip = new TextObject("Only avalible at towns owned by your kingdom");
                }
                return true;
            }, (MenuCallbackArgs args) => CreateVMLayer(), false, 1, false);
            
            // The same option for the castle menu, which needs its own option id.
            campaignStarter.AddGameMenuOption("castle", "change_royal_guard_2", "Change Royal Guard Template and Promote Guards", delegate (MenuCallbackArgs args)
            {
                args.optionLeaveType = GameMenuOption.LeaveType.Manage;
                args.IsEnabled = true;
                if (Hero.MainHero.Clan.Kingdom == null || Hero.MainHero.Clan.Kingdom.Leader != Hero.MainHero)
                {
                    return false;
                }
                if (!Hero.MainHero.Clan.Kingdom.HasPolicy(DefaultPolicies.RoyalGuard))
                {
                    args.IsEnabled = false;
                    args.Tooltip = new TextObject("Must pass Royal Guard kingdom policy first");
                }
                if (Settlement.CurrentSettlement.OwnerClan.Kingdom == null || Settlement.CurrentSettlement.OwnerClan.Kingdom.Leader != Hero.MainHero)
                {
                    args.IsEnabled = false;
                    args.Tooltip = new TextObject("Only avalible at towns owned by your kingdom");
                }
                return true;
            }, (MenuCallbackArgs args) => CreateVMLayer(), false, 1, false);
        }

        /// <summary>
        /// The same call writes the record on save and fills the static field on load, under the
        /// key "_custom_knight".
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData<CustomKnight>("_custom_knight", ref customKnight);
        }
    }
}
