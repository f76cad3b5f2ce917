/*
 * Keeps a saveable copy of the character object with id "_knight_placeholder": its name, level,
 * culture, gender, eight combat skills and four non-civilian equipment sets. SaveUpdate reads
 * these values from the live object, the SaveableProperty properties carry them through the save
 * system, and Update writes them back onto the live object. Update replaces the object's equipment
 * roster, skills and body range through reflection, then calls
 * CustomKnightsBehavior.SetDefaultGroup. Both SaveUpdate and Update need the live object to exist
 * and to have at least four non-civilian equipment sets.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem;
using TaleWorlds.SaveSystem;

namespace BetterPlayerKingdom
{
	internal class CustomKnight
	{
		/// <summary>
		/// First battle set, exposed as Equipment; the other three sets fall back to it in Update
		/// when they are null.
		/// </summary>
		private Equipment _equipment;

        private Equipment _equipment2;

        private Equipment _equipment3;

        private Equipment _equipment4;

        private int _level;

		private int _athletics;

		private int _riding;

		private int _one_hand;

		private int _two_hand;

		private int _polearm;

		private int _bow;

		private int _throwing;

		private int _crossbow;

		private string _name;

		private CultureObject _culture;

		private bool _is_female;

		/// <summary>
		/// A new instance starts as a copy of the live object's current values.
		/// </summary>
		public CustomKnight()
		{
            this.SaveUpdate();
        }

        /// <summary>
        /// Fills every field from the live object. With fewer than four non-civilian sets,
        /// standard_equipment[3] throws ArgumentOutOfRangeException.
        /// </summary>
        public void SaveUpdate()
        {
            var knight = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");

            // Civilian sets are removed first, so indexes 0 to 3 below are the battle sets in
            // roster order.
            var standard_equipment = knight.AllEquipments.Where(x => !x.IsCivilian).ToList();

            _name = knight.Name.ToString();
            _level = knight.Level;

            this._equipment = standard_equipment[0];
            this._equipment2 = standard_equipment[1];
            this._equipment3 = standard_equipment[2];
            this._equipment4 = standard_equipment[3];
            this._athletics = knight.GetSkillValue(DefaultSkills.Athletics);
            this._riding = knight.GetSkillValue(DefaultSkills.Riding);
            this._one_hand = knight.GetSkillValue(DefaultSkills.OneHanded);
            this._two_hand = knight.GetSkillValue(DefaultSkills.TwoHanded);
            this._polearm = knight.GetSkillValue(DefaultSkills.Polearm);
            this._bow = knight.GetSkillValue(DefaultSkills.Bow);
            this._throwing = knight.GetSkillValue(DefaultSkills.Throwing);
            this._crossbow = knight.GetSkillValue(DefaultSkills.Crossbow);
            this._culture = knight.Culture;
            this._is_female = knight.IsFemale;
        }

        /// <summary>
        /// The numbers are the keys in save data; ids 2 to 17 are each used once in this class.
        /// </summary>
        [SaveableProperty(2)]
        public int Level
        {
            get
            {
                return this._level;
            }
            set
            {
                this._level = value;
            }
        }

        [SaveableProperty(3)]
        public Equipment Equipment
        {
            get
            {
                return this._equipment;
            }
            set
            {
                this._equipment = value;
            }
        }

        [SaveableProperty(4)]
        public int Athletics
        {
            get
            {
                return this._athletics;
            }
            set
            {
                this._athletics = value;
            }
        }

        [SaveableProperty(5)]
        public int Riding
        {
            get
            {
                return this._riding;
            }
            set
            {
                this._riding = value;
            }
        }

        [SaveableProperty(6)]
        public int OneHand
        {
            get
            {
                return this._one_hand;
            }
            set
            {
                this._one_hand = value;
            }
        }

        [SaveableProperty(7)]
        public int TwoHand
        {
            get
            {
                return this._two_hand;
            }
            set
            {
                this._two_hand = value;
            }
        }

        [SaveableProperty(8)]
        public int Polearm
        {
            get
            {
                return this._polearm;
            }
            set
            {
                this._polearm = value;
            }
        }

        [SaveableProperty(9)]
        public int Bow
        {
            get
            {
                return this._bow;
            }
            set
            {
                this._bow = value;
            }
        }

        [SaveableProperty(10)]
        public int Throwing
        {
            get
            {
                return this._throwing;
            }
            set
            {
                this._throwing = value;
            }
        }

        [SaveableProperty(11)]
        public int Crossbow
        {
            get
            {
                return this._crossbow;
            }
            set
            {
                this._crossbow = value;
            }
        }

        [SaveableProperty(12)]
        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }

        /// <summary>
        /// Can be null when loaded data holds no value for it; Update then sets it to Equipment.
        /// </summary>
        [SaveableProperty(13)]
        public Equipment Equipment2
        {
            get
            {
                return _equipment2;
            }
            set
            {
                _equipment2 = value;
            }
        }

        [SaveableProperty(14)]
        public Equipment Equipment3
        {
            get
            {
                return _equipment3;
            }
            set
            {
                _equipment3 = value;
            }
        }

        [SaveableProperty(15)]
        public Equipment Equipment4
        {
            get
            {
                return _equipment4;
            }
            set
            {
                _equipment4 = value;
            }
        }

        [SaveableProperty(16)]
        public CultureObject Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                _culture = value;
            }
        }

        [SaveableProperty(17)]
        public bool IsFemale
        {
            get
            {
                return _is_female;
            }
            set
            {
                _is_female = value;
            }
        }

        /// <summary>
        /// Writes the stored values onto the live object in this order: equipment, skills, name,
        /// level, gender, culture, then body range. Body range comes last because it is chosen from
        /// the culture and gender set just before it.
        /// </summary>
        public void Update()
        {
            var knight = Game.Current.ObjectManager.GetObject<CharacterObject>("_knight_placeholder");

			var slots = new EquipmentIndex[]
			{
				EquipmentIndex.Weapon0,
				EquipmentIndex.Weapon1,
				EquipmentIndex.Weapon2,
				EquipmentIndex.Weapon3,
				EquipmentIndex.Head,
				EquipmentIndex.Cape,
				EquipmentIndex.Body,
				EquipmentIndex.Gloves,
				EquipmentIndex.Leg,
				EquipmentIndex.Horse,
				EquipmentIndex.HorseHarness
			};

            // A missing set is replaced by the first set, so the live object gets that set's items
            // in its own set 2, 3 or 4.
            if (Equipment2 == null)
            {
                Equipment2 = Equipment;
            }

            if (Equipment3 == null)
            {
                Equipment3 = Equipment;
            }

            if (Equipment4 == null)
            {
                Equipment4 = Equipment;
            }

            var equipments = new Equipment[]
            {
                Equipment,
                Equipment2,
                Equipment3,
                Equipment4

            };

            // Each of the 11 slots is written into each of the 4 sets, and each call rebuilds the
            // whole roster, so one Update does 44 rebuilds.
            foreach (var slot in slots)
			{
				// i runs 0 to 3, matching the four entries in equipments. ChangeUnitEquipment uses
				// i as the index into the live object's non-civilian sets.
				for (int i = 0; i <= 3; i++)
				{
					// A saved empty slot is written as a cleared slot; only an item without a name is
					// skipped.
					if (equipments[i] != null && (equipments[i].GetEquipmentFromSlot(slot).Item == null || equipments[i].GetEquipmentFromSlot(slot).Item.Name != null))
					{
						this.ChangeUnitEquipment((int)slot, knight, equipments[i].GetEquipmentFromSlot(slot).Item, i, false);
					}
				}
			}

            // The new skill object is keyed by the character's StringId and receives the eight
            // stored values below.
            var skill_object = MBObjectManager.Instance.CreateObject<MBCharacterSkills>(knight.StringId);


            skill_object.Skills.SetPropertyValue(DefaultSkills.Crossbow, Crossbow);

            skill_object.Skills.SetPropertyValue(DefaultSkills.Bow, Bow);

            skill_object.Skills.SetPropertyValue(DefaultSkills.Throwing, Throwing);

            skill_object.Skills.SetPropertyValue(DefaultSkills.OneHanded, OneHand);

            skill_object.Skills.SetPropertyValue(DefaultSkills.TwoHanded, TwoHand);

            skill_object.Skills.SetPropertyValue(DefaultSkills.Polearm, Polearm);

            skill_object.Skills.SetPropertyValue(DefaultSkills.Athletics, Athletics);

            skill_object.Skills.SetPropertyValue(DefaultSkills.Riding, Riding);

            // The field is looked up by name; if it is not found, skills stay unchanged while the
            // remaining steps still run.
            var field = knight.GetType().GetField("CharacterSkills", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);


            // Update skills
            if (null != field)
            {
                field.SetValue(knight, skill_object);
            }

            // The stored plain string is wrapped in a new TextObject, because Name is saved as a
            // string rather than as text.
            knight.Name = new TextObject(_name);
            knight.Level = Level;

            knight.IsFemale = IsFemale;

            // The stored culture is used only when it and its Name are set. Otherwise the property
            // takes the live object's culture, so the stored value matches what the object
            // actually has.
            if (Culture != null && Culture.Name != null)
            {
                knight.Culture = Culture;
            } else
            {
                Culture = knight.Culture;
            }

            // Uses the culture's Townswoman or Townsman template, matching IsFemale, as the source
            // of the body range. When that template is null, the "townswoman_empire" or
            // "townsman_empire" object is used instead.
            if ((IsFemale ? Culture.Townswoman : Culture.Townsman) != null)
            {
                AccessTools.Property(typeof(CharacterObject), "BodyPropertyRange").SetValue(knight, IsFemale ? Culture.Townswoman.BodyPropertyRange : Culture.Townsman.BodyPropertyRange, null);
            }
            else
            {
                AccessTools.Property(typeof(CharacterObject), "BodyPropertyRange").SetValue(knight, IsFemale ? Game.Current.ObjectManager.GetObject<CharacterObject>("townswoman_empire").BodyPropertyRange : Game.Current.ObjectManager.GetObject<CharacterObject>("townsman_empire").BodyPropertyRange, null);
            }

            // Runs after every change to the live object is in place.
            CustomKnightsBehavior.SetDefaultGroup();
        }

		/// <summary>
		/// Replaces one slot in one set. It splits AllEquipments into civilian and battle lists,
		/// writes into set `set` at index `slot` an element built from the item alone (an empty
		/// element when item is null), and installs the battle sets followed by the civilian sets
		/// as the new roster.
		/// </summary>
		private void ChangeUnitEquipment(int slot, CharacterObject character, ItemObject item, int set, bool isCivilian = false)
		{
			var civilians = character.AllEquipments.Where(x => x.IsCivilian).ToList();
			var standard = character.AllEquipments.Where(x => !x.IsCivilian).ToList();
			var elementFromSlot = (item == null) ? new EquipmentElement() : new EquipmentElement(item, null, null);

            // Update always passes false, so from the code shown only the battle branch runs.
            if (isCivilian) civilians[set][slot] = elementFromSlot;
            else standard[set][slot] = elementFromSlot;

            // Civilian sets go after the battle sets, whatever their order in AllEquipments was.
            standard.AddRange(civilians);

            this.UpdateSelectedUnitEquipment(character, standard);
        }

		/// <summary>
		/// Builds a new roster, writes the list into its private _equipments field, and assigns
		/// that roster to the character's _equipmentRoster field. It then calls
		/// InitializeEquipmentsOnLoad with the character as its own argument.
		/// </summary>
		private void UpdateSelectedUnitEquipment(CharacterObject character, List<Equipment> equipments)
		{
			var roster = new MBEquipmentRoster();
			GetInstanceField<MBEquipmentRoster>(roster, "_equipments").SetValue(roster, equipments);
			GetInstanceField<BasicCharacterObject>(character, "_equipmentRoster").SetValue(character, roster);
			character.InitializeEquipmentsOnLoad(character);
		}

        /// <summary>
        /// Looks up the field on the static type T, not on the instance's runtime type. That is why
        /// the caller names BasicCharacterObject explicitly when it looks up _equipmentRoster. The
        /// method returns null when no field of that name is declared on T.
        /// </summary>
        internal static FieldInfo GetInstanceField<T>(T instance, string fieldName)
        {
            BindingFlags bindFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return typeof(T).GetField(fieldName, bindFlags);
        }

    }
}
